/*
 * Hosts the video view and keeps the separate control window laid over it. On load the control
 * window is positioned, shown and made owned, and every move or resize places it again. Its bounds
 * are the main window's rectangle minus the caption and a border margin; the margin is dropped
 * when the window is maximized, and the screen's working area is used, converted to
 * device-independent units.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;

using Drawing = System.Drawing;

namespace elvirio
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        ControlWindow controlWindow;
        
        public MainWindow()
        {
            InitializeComponent();
            
            // The control window is given this window's video view, so the player it creates draws
            // here.
            controlWindow = new ControlWindow(videoView);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The control window is placed before Show so that it appears at the correct place.
            UpdateControlPosition();
            controlWindow.Show();

            // an owned Window is always above its owner:
            controlWindow.Owner = this;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            UpdateControlPosition();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateControlPosition();
        }
        
        private void UpdateControlPosition()
        {
            var rectangle = GetWindowRectangle();
            
            double left = rectangle.Left;
            double top = rectangle.Top;
            double width = rectangle.Width;
            double height = rectangle.Height;
            
            double captionHeight = SystemParameters.CaptionHeight;
            // The 7-unit margin keeps the overlay inside the window border; a maximized window
            // uses 0.
            double margin = 7;
            if (WindowState == WindowState.Maximized)
            {
                margin = 0;
            }
            
            // For a window at 100,100 sized 800 by 600, with a caption height of 23, the overlay
            // sits at 107,130 and is 786 by 563.
            controlWindow.Left = left + margin;
            controlWindow.Top = top + captionHeight + margin;
            controlWindow.Width = width - margin * 2;
            controlWindow.Height = height - captionHeight - margin * 2;
        }

        private Drawing.Rectangle GetWindowRectangle()
        {
            // When the window is maximized, Left and Top do not give its on-screen position, so
            // the working area of its screen is used, turned from pixels into DIPs.
            if (WindowState == WindowState.Maximized)
            {
                var area = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
                var fromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
                // At 150 % scaling M11 and M22 are 1/1.5, so a working area 1920 pixels wide
                // becomes 1280 units.
                return new Drawing.Rectangle((int)(area.Left * fromDevice.M11), (int)(area.Top * fromDevice.M22),
                    (int)(area.Width * fromDevice.M11), (int)(area.Height * fromDevice.M22));
            }
            else
            {
                // Values are truncated to whole numbers by the Rectangle casts.
                return new Drawing.Rectangle((int)Left, (int)Top, (int)ActualWidth, (int)ActualHeight);
            }
        }
    }
}

// Stand-in for the media SDK's video view. It draws no picture: it only marks where the video would
// be and gives the handle of the window it stands in.
using System;
using System.Windows;
using System.Windows.Interop;

namespace NeSTREAMSDK_WPF
{
    public class NESVideoView : FrameworkElement
    {
        /// <summary>
        /// This is IntPtr.Zero until the view stands in a window that has a handle.
        /// </summary>
        public IntPtr Hwnd
        {
            get {
                var window = Window.GetWindow(this);
                if (window == null)
                {
                    return IntPtr.Zero;
                }
                return new WindowInteropHelper(window).Handle;
            }
        }
    }
}

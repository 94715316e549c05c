/*
 * Shows the settings dialog for the stream URL and the debug output switch, listing earlier URLs
 * newest first. OK saves the typed URL as the current one, moves it to the newest end of a history
 * capped at ten, persists the settings and sets flags that the caller reads after ShowDialog
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace elvirio
{
    /// <summary>
    /// SettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingWindow : Window
    {
        private const int MAX_NUMBER_OF_URLS = 10;

        /// <summary>
        /// Read by the caller after ShowDialog; each is set only by the OK and Cancel buttons.
        /// </summary>
        public bool IsUrlChanged;
        public bool IsOk;
        
        public SettingWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StringCollection savedUrls = Properties.Settings.Default.Urls;
            // Saved URLs are stored oldest first, so walking backwards lists the newest at the
            // top.
            for (int i = savedUrls.Count - 1; i >= 0; i--)
            {
                urlListBox.Items.Add(savedUrls[i]);
            }
            
            debugCheckBox.IsChecked = Properties.Settings.Default.OutputDebugMessage;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsUrlChanged = false;
            IsOk = false;
            Close();
        }
        
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            String url = urlTextBox.Text;
            // An empty box leaves the current URL and history untouched, and IsUrlChanged stays
            // false.
            if (!(url == null || url == ""))
            {
                Properties.Settings.Default.Url = url;
                
                StringCollection savedUrls = Properties.Settings.Default.Urls;
                // Removing before adding moves a repeated URL to the newest end instead of storing
                // it twice.
                savedUrls.Remove(url);
                savedUrls.Add(url);
                // Adding an eleventh URL removes the oldest one at index 0.
                if (savedUrls.Count > MAX_NUMBER_OF_URLS)
                {
                    savedUrls.RemoveAt(0);
                }
                
                IsUrlChanged = true;
            }
            
            Properties.Settings.Default.OutputDebugMessage = (bool)debugCheckBox.IsChecked;
            
            // The settings are saved even when only the debug switch changed.
            Properties.Settings.Default.Save();

            IsOk = true;
            Close();
        }

        private void UrlListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a history entry copies it into the text box, where OK will save it.
            urlTextBox.Text = (String)urlListBox.SelectedItem;
        }
    }
}

/*
 * Runs the overlay window that holds the playback controls, time slider, media labels and debug
 * list shown above the video. The player wrapper is created on the first play press, and its
 * callbacks feed properties whose setters redraw the matching controls through the Dispatcher. A
 * three-second timer hides the controller and logo; each interaction restarts it and opening
 * settings or dragging the slider stops it. Settings are read from the saved application settings,
 * and a URL changed in the settings dialog is replayed at once when a player exists.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Timers;
using NeSTREAMSDK_WPF;

namespace elvirio
{
    /// <summary>
    /// ControlWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ControlWindow : Window
    {
        /// <summary>
        /// Time without interaction after which the controller and logo are hidden.
        /// </summary>
        private const int CONTROLLER_AUTO_HIDE_DURATION_MS = 3000;
        /// <summary>
        /// Upper bound on the entries kept in the debug list; older ones are removed first.
        /// </summary>
        private const int MAX_NUMBER_OF_LOGS = 20;
        
        private CaldevikPlayer caldevikPlayer;
        private NESVideoView videoView;
        
        /// <summary>
        /// Times are held in whole seconds, and a total of 0 stands for an unknown length.
        /// </summary>
        private int _currentTimeSeconds;
        private int _totalTimeSeconds;

        struct AudioInfo
        {
            public int samplingRate;
            public int bitDepth;
        }
        private AudioInfo _audioProperty;
        
        struct VideoInfo
        {
            public int width;
            public int height;
        }
        private VideoInfo _videoProperty;
        
        private bool _isLoading;
        /// <summary>
        /// Cursor saved when loading begins and put back when it ends.
        /// </summary>
        private Cursor _oldCursor;
        
        private bool _isPlaying;

        /// <summary>
        /// True while the user drags the time slider, so that position updates do not move the
        /// thumb under them.
        /// </summary>
        private bool _isTimeSliderDragging;

        /// <summary>
        /// Holds the current auto-hide timer; each restart disposes the old timer and creates a new
        /// one.
        /// </summary>
        private System.Timers.Timer timer;

        public ControlWindow(NESVideoView videoView)
        {
            InitializeComponent();
            this.videoView = videoView;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // At startup the controller and logo are shown, and the debug list follows the saved
            // setting.
            ShowControl(true);
            ShowLogo(true);
            ShowDebugMessage(Properties.Settings.Default.OutputDebugMessage);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            
        }
        
        int CurrentTimeSeconds
        {
            get {
                return _currentTimeSeconds;
            }
            set {
                _currentTimeSeconds = value;
                // The update runs through Dispatcher.Invoke so the setter can be called from any
                // thread, including player callbacks.
                Dispatcher.Invoke(() => {
                    if (TotalTimeSeconds > 0)
                    {
                        // A position of 3725 seconds is shown as 3725 / 3600 = 1, 125 / 60 = 2 and
                        // 3725 % 60 = 5, giving "01:02:05".
                        currentTimeLabel.Content = string.Format("{0:00}:{1:00}:{2:00}",
                            _currentTimeSeconds / 3600,
                            _currentTimeSeconds % 3600 / 60,
                            _currentTimeSeconds % 60
                        );
                        if (!_isTimeSliderDragging)
                        {
                            // The maximum is set again here because the total may have arrived
                            // before the slider was first updated.
                            timeSlider.Maximum = TotalTimeSeconds;
                            timeSlider.Value = _currentTimeSeconds;
                        }
                    }
                    else
                    {
                        currentTimeLabel.Content = "--:--:--";
                        timeSlider.Value = 0;
                    }
                });
            }
        }

        int TotalTimeSeconds
        {
            get {
                return _totalTimeSeconds;
            }
            set {
                _totalTimeSeconds = value;
                Dispatcher.Invoke(() => {
                    // With a known total the label is formatted the same way as the current time;
                    // otherwise it shows dashes and the slider resets to 0.
                    if (TotalTimeSeconds > 0)
                    {
                        totalTimeLabel.Content = string.Format("{0:00}:{1:00}:{2:00}",
                            _totalTimeSeconds / 3600,
                            _totalTimeSeconds % 3600 / 60,
                            _totalTimeSeconds % 60
                        );
                        if (!_isTimeSliderDragging)
                        {
                            timeSlider.Maximum = _totalTimeSeconds;
                            timeSlider.Value = CurrentTimeSeconds;
                        }
                    }
                    else
                    {
                        totalTimeLabel.Content = "--:--:--";
                        timeSlider.Value = 0;
                    }
                });
            }
        }
        
        AudioInfo AudioProperty
        {
            get {
                return _audioProperty;
            }
            set {
                _audioProperty = value;
                Dispatcher.Invoke(() => {
                    if (_audioProperty.samplingRate > 0)
                    {
                        audioLabel.Content = string.Format("音声: {0} Hz / {1} bit",
                            _audioProperty.samplingRate,
                            _audioProperty.bitDepth
                        );
                    }
                    else
                    {
                        audioLabel.Content = "音声: ---";
                    }
                });
            }
        }

        VideoInfo VideoProperty
        {
            get {
                return _videoProperty;
            }
            set {
                _videoProperty = value;
                Dispatcher.Invoke(() => {
                    if (_videoProperty.width > 0)
                    {
                        videoLabel.Content = string.Format("映像: {0} x {1}",
                            _videoProperty.width,
                            _videoProperty.height
                        );
                    }
                    else
                    {
                        videoLabel.Content = "映像: ---";
                    }
                });
            }
        }
        
        bool IsLoading
        {
            get { return _isLoading; }
            set {
                // The guard keeps a second true from saving the wait cursor as _oldCursor, which
                // would leave the wait cursor in place after loading ends.
                if (_isLoading == value)
                {
                    return;
                }
                _isLoading = value;
                Dispatcher.Invoke(() => {
                    // The first visual child of the window is its root element, and disabling it
                    // blocks every control during loading.
                    var rootGrid = (UIElement)VisualTreeHelper.GetChild(this, 0);
                    if (_isLoading)
                    {
                        _oldCursor = Cursor;
                        rootGrid.IsEnabled = false;
                        Cursor = Cursors.Wait;
                    }
                    else
                    {
                        rootGrid.IsEnabled = true;
                        Cursor = _oldCursor;
                    }
                });
            }
        }
        
        bool IsPlaying
        {
            get { return _isPlaying; }
            set {
                _isPlaying = value;
                Dispatcher.Invoke(() => {
                    if (_isPlaying)
                    {
                        // The button shows pause while playing and play while stopped.
                        playButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/pause.png"));
                    }
                    else
                    {
                        playButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/play.png"));
                    }
                });
            }
        }
        
        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (caldevikPlayer == null)
            {
                return;
            }
            // Stop acts only on a playing player and resets the icon to play before awaiting.
            if (caldevikPlayer.IsPlaying)
            {
                IsPlaying = false;
                await caldevikPlayer.Stop();
            }
            StartControllerAutoHideTimer();
        }
        
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // The icon is flipped at once; when a new player is created, it is corrected below
            // from the real state.
            IsPlaying = !IsPlaying;

            if (caldevikPlayer != null)
            {
                // A playing player is paused; a stopped, paused or finished one is resumed.
                if (caldevikPlayer.IsPlaying)
                {
                    await caldevikPlayer.Pause();
                }
                else
                {
                    await caldevikPlayer.Resume();
                }
            }
            else
            {
                await InitCaldevikPlayer();
                // With no URL, or one that fails to prepare, nothing plays.
                IsPlaying = caldevikPlayer.IsPlaying;
            }
            StartControllerAutoHideTimer();
        }

        private async void SettingButton_Click(object sender, RoutedEventArgs e)
        {
            StopControllerAutoHideTimer();
            
            SettingWindow setting = new SettingWindow();
            setting.Owner = Window.GetWindow(this);
            setting.ShowDialog();

            // When no player exists yet, nothing plays now, but the saved URL is used at the next
            // play press through InitCaldevikPlayer.
            if (setting.IsUrlChanged)
            {
                if (caldevikPlayer != null)
                {
                    Uri url;
                    // A URL that is not absolute is not played.
                    if (Uri.TryCreate(Properties.Settings.Default.Url, UriKind.Absolute, out url))
                    {
                        await caldevikPlayer.Play(url);
                    }
                }
            }
            // Pressing OK may have changed the debug setting, so its visibility is applied again.
            if (setting.IsOk)
            {
                ShowDebugMessage(Properties.Settings.Default.OutputDebugMessage);
            }
            
            StartControllerAutoHideTimer();
        }

        private void TimeSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isTimeSliderDragging = true;
            // The controller stays visible for the whole drag.
            StopControllerAutoHideTimer();
        }

        private async void TimeSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (caldevikPlayer == null)
            {
                _isTimeSliderDragging = false;
                StartControllerAutoHideTimer();
                return;
            }
            // The slider is in seconds and Seek takes milliseconds, so 90.5 becomes 90500.
            await caldevikPlayer.Seek((long)(timeSlider.Value * 1000));
            // The flag is cleared only after the seek is awaited, so position updates do not pull
            // the thumb back during it.
            _isTimeSliderDragging = false;
            StartControllerAutoHideTimer();
        }

        private void VideoView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the video shows or hides the controller and logo.
            ToggleControl();
        }

        private void Controller_MouseDown(object sender, MouseButtonEventArgs e)
        {
            StartControllerAutoHideTimer();
        }

        private async Task InitCaldevikPlayer()
        {
            // All four callbacks are set before Play, so the first loading and metadata reports
            // are received.
            caldevikPlayer = new CaldevikPlayer(videoView);
            
            caldevikPlayer.OnLoading = delegate(bool show) {
                IsLoading = show;
                // When loading ends, the total time, video size and audio format are read from the
                // player; they stay 0 while no metadata has arrived.
                if (!show)
                {
                    // Milliseconds are truncated to whole seconds, so 125500 becomes 125.
                    TotalTimeSeconds = (int)(caldevikPlayer.TotalTime / 1000);

                    VideoProperty = new VideoInfo {
                        width = caldevikPlayer.VideoWidth,
                        height = caldevikPlayer.VideoHeight
                    };
                    AudioProperty = new AudioInfo {
                        samplingRate = caldevikPlayer.AudioSamplingRate,
                        bitDepth = caldevikPlayer.AudioBitDepth
                    };
                }
            };
            
            caldevikPlayer.OnUpdatePosition = delegate(long time) {
                // Positions of 125999 and 125000 ms both display as 125 seconds.
                CurrentTimeSeconds = (int)(time / 1000);
            };
            
            caldevikPlayer.OnFinishPlaying = delegate {
                IsPlaying = false;
            };
            
            caldevikPlayer.OnDebugMessage = delegate(string message) {
                Dispatcher.Invoke(() => {
                    var items = debugListBox.Items;
                    var newItem = new ListBoxItem();
                    newItem.Content = message;
                    items.Add(newItem);
                    // Adding a 21st message removes the oldest, keeping 20.
                    if (items.Count > MAX_NUMBER_OF_LOGS)
                    {
                        items.RemoveAt(0);
                    }                    
                    // The list scrolls so the newest message is visible.
                    debugListBox.ScrollIntoView(items[items.Count - 1]);
                });
            };

            var urlStr = Properties.Settings.Default.Url;
            // With no saved URL, or one that is not absolute, the player is created but nothing is
            // played.
            if (!(urlStr == null || urlStr == ""))
            {
                Uri url;
                if (Uri.TryCreate(urlStr, UriKind.Absolute, out url))
                {
                    await caldevikPlayer.Play(url);
                }
            }
        }
        
        private void ToggleControl()
        {
            // The controller and the logo are each flipped from their own visibility.
            ShowControl(controller.Visibility != Visibility.Visible);
            ShowLogo(logo.Visibility != Visibility.Visible);
        }

        private void ShowControl(bool show)
        {
            Dispatcher.Invoke(() => {
                if (show)
                {
                    controller.Visibility = Visibility.Visible;
                    // Showing the controller starts its countdown, and hiding it cancels the
                    // countdown.
                    StartControllerAutoHideTimer();
                }
                else
                {
                    StopControllerAutoHideTimer();
                    controller.Visibility = Visibility.Hidden;
                }
            });
        }
        
        private void ShowLogo(bool show)
        {
            Dispatcher.Invoke(() => {
                if (show)
                {
                    logo.Visibility = Visibility.Visible;
                }
                else
                {
                    logo.Visibility = Visibility.Hidden;
                }
            });
        }

        private void ShowDebugMessage(bool show)
        {
            Dispatcher.Invoke(() => {
                if (show)
                {
                    debugMessage.Visibility = Visibility.Visible;
                }
                else
                {
                    debugMessage.Visibility = Visibility.Hidden;
                }
            });
        }
        
        private void StartControllerAutoHideTimer()
        {
            // Stopping first ensures that only one timer runs at a time.
            StopControllerAutoHideTimer();

            timer = new System.Timers.Timer(CONTROLLER_AUTO_HIDE_DURATION_MS);
            // Elapsed runs on a thread-pool thread, which is why ShowControl and ShowLogo use
            // Dispatcher.Invoke.
            timer.Elapsed += (object s, ElapsedEventArgs e) => {
                ShowControl(false);
                ShowLogo(false);
                // The timer that fired is stopped, not a newer one that the field may hold now.
                ((System.Timers.Timer)s).Stop();
            };
            // AutoReset defaults to true, so without the Stop in the handler this timer would fire
            // every three seconds.
            timer.Start();
        }
        
        private void StopControllerAutoHideTimer()
        {
            if (timer != null)
            {
                timer.Stop();
                // Disposing releases the timer, and setting the field to null makes a repeated
                // stop do nothing.
                timer.Dispose();
                timer = null;
            }
        }
    }
}

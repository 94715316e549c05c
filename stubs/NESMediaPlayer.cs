// Stand-in for the media SDK's player (NeStreamSDK.Media). It decodes nothing, draws no picture and
// plays no sound, and it opens local media files only: it reads a file's properties with TagLibSharp
// and keeps a play clock over the file's duration.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NeStreamSDK.Media
{
    /// <summary>
    /// This stand-in reports no states.
    /// </summary>
    public enum NESMediaPlayerState
    {
    }

    public class NESSegment
    {
    }

    /// <summary>
    /// The options are kept and have no other effect here.
    /// </summary>
    public class NESOptions
    {
        private bool _hardwareDecode;
        private int _fileCachingMilliSeconds;
        private int _networkCachingMilliSeconds;

        public void SetHardwareDecode(bool hardwareDecode)
        {
            _hardwareDecode = hardwareDecode;
        }

        public void SetFileCachingMilliSeconds(int milliSeconds)
        {
            _fileCachingMilliSeconds = milliSeconds;
        }

        public void SetNetworkCachingMilliSeconds(int milliSeconds)
        {
            _networkCachingMilliSeconds = milliSeconds;
        }
    }

    public class NESMediaMetaData
    {
        public long DurationMilliSeconds { get; internal set; }
        public int VideoWidth { get; internal set; }
        public int VideoHeight { get; internal set; }
        public int InputSamplingrate { get; internal set; }
        public int InputBitCount { get; internal set; }
        public bool IsLiveStreaming { get; internal set; }
    }

    public class NESPrepareResult
    {
        public bool result;
    }

    public interface INESMediaPlayer
    {
        event Action<INESMediaPlayer, int> UpdateBufferingProgressEvent;
        event Action<INESMediaPlayer, NESMediaPlayerState> ChangeStateEvent;
        event Action<INESMediaPlayer> StopNotEnoughBufferEvent;
        event Action<INESMediaPlayer, float[], int, int> WillPlaybackAudioDataEvent;
        event Action<INESMediaPlayer, NESMediaMetaData> UpdateMetaDataEvent;
        event Action<INESMediaPlayer, long> UpdatePositionEvent;
        event Action<INESMediaPlayer> FinishPlayingEvent;
        event Action<INESMediaPlayer, int> UpdateTrackCountChangedEvent;
        event Action<INESMediaPlayer, IList<NESSegment>, int> UpdateSegmentListEvent;

        bool IsPlaying { get; }
        bool IsSeeking { get; }
        long PositionMs { get; }
        long AudioLatencyMicroSeconds { get; set; }

        void SetHWND(IntPtr hwnd);
        Task<NESPrepareResult> PrepareAsync();
        Task PlayAsync();
        Task PauseAsync();
        Task StopAsync();
        Task SeekToAsync(long positionMs);
    }

    public static class NESMediaPlayerFactory
    {
        public static INESMediaPlayer Create(Uri url, object context, NESOptions options)
        {
            return new NESMediaPlayer(url);
        }
    }

    /// <summary>
    /// The position runs on with real time while playing and stops at the duration. Position and
    /// finish events come from a thread-pool thread.
    /// </summary>
    class NESMediaPlayer : INESMediaPlayer
    {
        private const int POSITION_INTERVAL_MS = 500;

        public event Action<INESMediaPlayer, int> UpdateBufferingProgressEvent;
        public event Action<INESMediaPlayer, NESMediaMetaData> UpdateMetaDataEvent;
        public event Action<INESMediaPlayer, long> UpdatePositionEvent;
        public event Action<INESMediaPlayer> FinishPlayingEvent;
#pragma warning disable 0067
        // Nothing is decoded, so these are never raised.
        public event Action<INESMediaPlayer, NESMediaPlayerState> ChangeStateEvent;
        public event Action<INESMediaPlayer> StopNotEnoughBufferEvent;
        public event Action<INESMediaPlayer, float[], int, int> WillPlaybackAudioDataEvent;
        public event Action<INESMediaPlayer, int> UpdateTrackCountChangedEvent;
        public event Action<INESMediaPlayer, IList<NESSegment>, int> UpdateSegmentListEvent;
#pragma warning restore 0067

        private readonly Uri _url;
        private readonly object _lock = new object();
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly Timer _timer;
        private NESMediaMetaData _meta;
        private long _startPositionMs;

        public NESMediaPlayer(Uri url)
        {
            _url = url;
            _timer = new Timer(Tick);
        }

        public bool IsPlaying
        {
            get { lock (_lock) { return _clock.IsRunning; } }
        }

        /// <summary>
        /// A seek takes no time here.
        /// </summary>
        public bool IsSeeking
        {
            get { return false; }
        }

        public long PositionMs
        {
            get {
                lock (_lock)
                {
                    if (_meta == null)
                    {
                        return 0;
                    }
                    return Math.Min(_startPositionMs + _clock.ElapsedMilliseconds, _meta.DurationMilliSeconds);
                }
            }
        }

        public long AudioLatencyMicroSeconds { get; set; }

        public void SetHWND(IntPtr hwnd)
        {
        }

        /// <summary>
        /// The result is true only for a file URL naming a media file whose properties can be read.
        /// </summary>
        public Task<NESPrepareResult> PrepareAsync()
        {
            return Task.Run(() => {
                var meta = ReadMetaData(_url);
                lock (_lock)
                {
                    _meta = meta;
                }
                return new NESPrepareResult { result = meta != null };
            });
        }

        public Task PlayAsync()
        {
            UpdateBufferingProgressEvent?.Invoke(this, 0);
            UpdateMetaDataEvent?.Invoke(this, _meta);
            UpdateBufferingProgressEvent?.Invoke(this, 100);
            lock (_lock)
            {
                _clock.Start();
                _timer.Change(POSITION_INTERVAL_MS, POSITION_INTERVAL_MS);
            }
            return Task.CompletedTask;
        }

        public Task PauseAsync()
        {
            lock (_lock)
            {
                _startPositionMs = PositionMs;
                HaltClock();
            }
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            lock (_lock)
            {
                _startPositionMs = 0;
                HaltClock();
            }
            return Task.CompletedTask;
        }

        public Task SeekToAsync(long positionMs)
        {
            lock (_lock)
            {
                _startPositionMs = positionMs;
                if (_clock.IsRunning)
                {
                    _clock.Restart();
                }
            }
            return Task.CompletedTask;
        }

        private void HaltClock()
        {
            _clock.Reset();
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Events are raised outside the lock, since their handlers may wait for the UI thread.
        /// </summary>
        private void Tick(object state)
        {
            long position;
            bool finished;
            lock (_lock)
            {
                if (!_clock.IsRunning)
                {
                    return;
                }
                position = PositionMs;
                finished = position >= _meta.DurationMilliSeconds;
                if (finished)
                {
                    _startPositionMs = position;
                    HaltClock();
                }
            }
            UpdatePositionEvent?.Invoke(this, position);
            if (finished)
            {
                FinishPlayingEvent?.Invoke(this);
            }
        }

        private static NESMediaMetaData ReadMetaData(Uri url)
        {
            if (url == null || !url.IsFile)
            {
                return null;
            }
            try
            {
                using (var file = TagLib.File.Create(url.LocalPath))
                {
                    var properties = file.Properties;
                    if (properties == null)
                    {
                        return null;
                    }
                    return new NESMediaMetaData {
                        DurationMilliSeconds = (long)properties.Duration.TotalMilliseconds,
                        VideoWidth = properties.VideoWidth,
                        VideoHeight = properties.VideoHeight,
                        InputSamplingrate = properties.AudioSampleRate,
                        InputBitCount = properties.BitsPerSample,
                        IsLiveStreaming = false
                    };
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is TagLib.UnsupportedFormatException || e is TagLib.CorruptFileException)
            {
                return null;
            }
        }
    }
}

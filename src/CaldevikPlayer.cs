/*
 * Wraps a single NeStream media player behind play, pause, resume, stop, seek and latency calls,
 * and republishes its events through four delegate fields that the owning window sets. Each Play
 * detaches and stops any previous player, then builds a new one from the URL, binds it to the
 * video view's window handle, subscribes to its events and starts it once preparation succeeds.
 * Player events update shared state: metadata is cached in meta, finishing sets isFinished, and
 * buffering or metadata reports end the loading state. Every control call returns without acting
 * while mediaPlayer is null, which holds until a Play has prepared successfully.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using NeStreamSDK.Media;
using NeSTREAMSDK_WPF;

namespace elvirio
{
    class CaldevikPlayer
    {
        /// <summary>
        /// Callbacks are plain delegate fields rather than events, so the owner assigns them, and
        /// each is invoked with ?. so an unset one is skipped.
        /// </summary>
        public delegate void OnDebugMessageDelegate(string message);
        public OnDebugMessageDelegate OnDebugMessage;
        
        public delegate void OnUpdatePositionDelegate(long time);
        public OnUpdatePositionDelegate OnUpdatePosition;
        
        public delegate void OnLoadingDelegate(bool show);
        public OnLoadingDelegate OnLoading;
        
        public delegate void OnFinishPlayingDelegate();
        public OnFinishPlayingDelegate OnFinishPlaying;
        
        NESVideoView videoView;
        INESMediaPlayer mediaPlayer;
        /// <summary>
        /// Last metadata reported by the current player; it is null from the start of each Play
        /// until the first UpdateMetaData, and until then the metadata properties return 0 and
        /// IsLive is false.
        /// </summary>
        NESMediaMetaData meta;
        Uri url;
        /// <summary>
        /// True only while PauseAsync is being awaited, so a Resume arriving during that time
        /// returns without acting.
        /// </summary>
        bool isPausing;
        /// <summary>
        /// Set by FinishPlaying and cleared by Play; it tells Resume to rebuild the player from the
        /// saved URL instead of continuing the finished one.
        /// </summary>
        bool isFinished;

        public CaldevikPlayer(NESVideoView videoView)
        {
            this.videoView = videoView;
        }

        public async Task Play(Uri url)
        {
            this.url = url;
            // The new media has not finished, and its metadata is not known yet.
            isFinished = false;
            meta = null;
            
            if (mediaPlayer != null)
            {
                var preMediaPlayer = mediaPlayer;
                // The old player's events must no longer reach this wrapper.
                preMediaPlayer.UpdateBufferingProgressEvent -= UpdateBufferingProgress;
                preMediaPlayer.ChangeStateEvent -= ChangeState;
                preMediaPlayer.StopNotEnoughBufferEvent -= StopNotEnoughBuffer;
                preMediaPlayer.WillPlaybackAudioDataEvent -= WillPlaybackAudioData;
                preMediaPlayer.UpdateMetaDataEvent -= UpdateMetaData;
                preMediaPlayer.UpdatePositionEvent -= UpdatePosition;
                preMediaPlayer.FinishPlayingEvent -= FinishPlaying;
                preMediaPlayer.UpdateTrackCountChangedEvent -= UpdateTrackCountChanged;
                preMediaPlayer.UpdateSegmentListEvent -= UpdateSegmentList;
                // The old player is stopped, whether it is playing, paused or finished, and the new
                // one is built below.
                await preMediaPlayer.StopAsync();
                mediaPlayer = null;
            }
            
            var option = CreateOption();
            
            var player = NESMediaPlayerFactory.Create(url, null, option);
            // Video is drawn into the native window handle of the view passed to the constructor.
            player.SetHWND(videoView.Hwnd);

            // Handlers are attached before PrepareAsync so that metadata and buffering reports
            // raised during preparation are already received.
            player.UpdateBufferingProgressEvent += UpdateBufferingProgress;
            player.ChangeStateEvent += ChangeState;
            player.StopNotEnoughBufferEvent += StopNotEnoughBuffer;
            player.WillPlaybackAudioDataEvent += WillPlaybackAudioData;
            player.UpdateMetaDataEvent += UpdateMetaData;
            player.UpdatePositionEvent += UpdatePosition;
            player.FinishPlayingEvent += FinishPlaying;
            player.UpdateTrackCountChangedEvent += UpdateTrackCountChanged;
            player.UpdateSegmentListEvent += UpdateSegmentList;
            
            var r = await player.PrepareAsync();
            // mediaPlayer is assigned only when preparation succeeds; on failure it stays null, so
            // Stop, Pause, Seek, Resume and SetLatency do nothing.
            if (r.result)
            {
                // The loading state raised here is cleared by buffering reaching 100 % or by
                // metadata with a sampling rate above zero.
                OnLoading?.Invoke(true);
                mediaPlayer = player;
                await player.PlayAsync();
            }
        }
        
        private NESOptions CreateOption()
        {
            var result = new NESOptions();
            // Hardware decoding is enabled, with a 300 ms cache for file input and 1000 ms for
            // network input.
            result.SetHardwareDecode(true);
            result.SetFileCachingMilliSeconds(300);
            result.SetNetworkCachingMilliSeconds(1000);
            return result;
        }

        public async Task Stop()
        {
            // 準備前に処理されるとエラーが発生するので
            if (mediaPlayer == null)
            {
                return;
            }

            await mediaPlayer.StopAsync();
        }

        public async Task Resume()
        {
            // A Resume that overlaps a pause in progress is dropped.
            if (isPausing)
            {
                return;
            }
            
            // 準備前に処理されるとエラーが発生するので
            if (mediaPlayer == null)
            {
                return;
            }

            if (!mediaPlayer.IsPlaying)
            {
                // A finished player is not restarted with PlayAsync; Play builds a fresh player
                // for the same URL.
                if (isFinished)
                {
                    if (url != null) {
                        await Play(url);
                    }
                    isFinished = false;
                }
                else
                {
                    // For an ordinary resume the loading state is raised and cleared around the
                    // await, so its length matches PlayAsync.
                    OnLoading?.Invoke(true);
                    await mediaPlayer.PlayAsync();
                    OnLoading?.Invoke(false);
                }
            }
        }

        public async Task Pause()
        {
            // 準備前に処理されるとエラーが発生するので
            if (mediaPlayer == null)
            {
                return;
            }

            // 再生中のみポーズ可能
            if (mediaPlayer.IsPlaying && !IsLive )
            {
                // isPausing brackets the await so that Resume ignores calls until PauseAsync
                // completes; live streams are excluded by the check above.
                isPausing = true;
                await mediaPlayer.PauseAsync();
                isPausing = false;
            }
        }

        public async Task Seek(long time)
        {
            // 準備前に処理されるとエラーが発生するので
            if (mediaPlayer == null)
            {
                return;
            }

            // A seek is skipped while another is still running and on live streams; time is in
            // milliseconds, matching PositionMs.
            if (!mediaPlayer.IsSeeking && !IsLive)
            {
                await mediaPlayer.SeekToAsync(time);
            }
        }
        
        public bool IsPlaying
        {
            get { return mediaPlayer != null && mediaPlayer.IsPlaying; }
        }

        public long TotalTime
        {
            get    {
                // TotalTime is 0 until metadata arrives, and ControlWindow treats 0 as an unknown
                // length.
                if (meta == null)
                {
                    return 0;
                }
                return meta.DurationMilliSeconds;
            }
        }

        public long CurrentTime
        {
            get    {
                if (mediaPlayer == null)
                {
                    return 0;
                }
                return mediaPlayer.PositionMs;
            }
        }
        
        public int VideoWidth
        {
            get    {
                if (meta == null)
                {
                    return 0;
                }
                return meta.VideoWidth;
            }
        }
        
        public int VideoHeight
        {
            get    {
                if (meta == null)
                {
                    return 0;
                }
                return meta.VideoHeight;
            }
        }

        public int AudioSamplingRate
        {
            get    {
                if (meta == null)
                {
                    return 0;
                }
                return meta.InputSamplingrate;
            }
        }
        
        public int AudioBitDepth
        {
            get    {
                if (meta == null)
                {
                    return 0;
                }
                return meta.InputBitCount;
            }
        }

        public bool IsLive
        {
            get    {
                return meta != null && meta.IsLiveStreaming;
            }
        }

        public void SetLatency(long latency)
        {
            if (mediaPlayer == null)
            {
                return;
            }
            // The argument is multiplied by 1000 into the player's microsecond property, so 50
            // becomes 50000.
            mediaPlayer.AudioLatencyMicroSeconds = latency * 1000;
        }
        
        void DebugMessage(string message)
        {
            // Messages are prefixed with the runtime class name, so a report reads "CaldevikPlayer
            // buffering 0 %".
            string className = this.GetType().Name;
            OnDebugMessage?.Invoke(className + " " + message);
        }
        
        void UpdateBufferingProgress(INESMediaPlayer sender, int percent)
        {
            // Only the start and end of buffering are logged, so progress steps between them do
            // not flood the debug list.
            if (percent == 0 || percent == 100)
            {
                DebugMessage(string.Format("buffering {0} %", percent));
            }
            
            // Full buffering ends the loading state, which makes ControlWindow refresh its time
            // and media labels.
            if (percent == 100)
            {
                OnLoading?.Invoke(false);
            }
        }

        void ChangeState(INESMediaPlayer sender, NESMediaPlayerState state)
        {
        }

        void StopNotEnoughBuffer(INESMediaPlayer sender)
        {
            DebugMessage("StopNotEnoughBuffer");
        }

        void WillPlaybackAudioData(INESMediaPlayer sender, float[] data, int offset, int length)
        {
        }

        void UpdateMetaData(INESMediaPlayer sender, NESMediaMetaData metaData)
        {
            // meta is stored before OnLoading is invoked, because that callback reads TotalTime
            // and the size and audio properties from it.
            meta = metaData;
            
            DebugMessage(string.Format(
                "meta width:{0} height:{1} sampling_rate:{2} bit_depth:{3} live:{4}",
                metaData.VideoWidth, metaData.VideoHeight,
                metaData.InputSamplingrate, metaData.InputBitCount,
                metaData.IsLiveStreaming
            ));
            
            // Metadata with a sampling rate above zero, such as 48000, ends loading; a report of 0
            // leaves the loading state on.
            if (metaData.InputSamplingrate > 0)
            {
                OnLoading?.Invoke(false);
            }
        }

        void UpdatePosition(INESMediaPlayer sender, long positionMs)
        {
            OnUpdatePosition?.Invoke(positionMs);
        }
        
        void FinishPlaying(INESMediaPlayer sender)
        {
            // isFinished is set before the callback so that a Resume started from OnFinishPlaying
            // replays the media.
            isFinished = true;
            
            OnFinishPlaying?.Invoke();
        }
        
        void UpdateTrackCountChanged(INESMediaPlayer sender, int trackCount)
        {
        }

        void UpdateSegmentList(INESMediaPlayer sender, IList<NESSegment> segmentList, int segmentType)
        {
        }
    }
}

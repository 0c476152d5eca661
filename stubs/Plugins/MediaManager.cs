// Stand-in for Plugin.MediaManager, which no registry here serves. No sound device is here, so nothing
// is heard; the rest is done: Play loads the media in the background and reads its length with
// TagLibSharp, the position advances with the clock while it plays, PositionChanged comes about once a
// second, and the end of the media stops it. Events are raised on the caller's SynchronizationContext.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MediaManager.Playback;

namespace MediaManager
{
    public static class CrossMediaManager
    {
        public static MediaManagerImplementation Current { get; } = new MediaManagerImplementation();
    }

    public class MediaManagerImplementation
    {
        readonly object gate = new object();
        readonly Stopwatch clock = new Stopwatch();
        readonly Timer timer;
        TimeSpan offset;
        MediaPlayerState state = MediaPlayerState.Stopped;
        SynchronizationContext context;
        int media;

        public MediaManagerImplementation()
        {
            timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        public event EventHandler<PositionChangedEventArgs> PositionChanged;
        public event EventHandler<StateChangedEventArgs> StateChanged;

        public TimeSpan Duration { get; private set; }

        TimeSpan Position => offset + clock.Elapsed > Duration ? Duration : offset + clock.Elapsed;

        public bool IsPlaying() => state == MediaPlayerState.Playing;

        public Task Play(string url)
        {
            int id;
            lock (gate)
            {
                context = SynchronizationContext.Current;
                id = ++media;
                Duration = offset = TimeSpan.Zero;
                clock.Reset();
                state = MediaPlayerState.Loading;
            }
            Task.Run(() =>
            {
                TimeSpan length;
                try
                {
                    // Only local files play here: an http url, which the library would stream, has
                    // just its path tried as a local file, and any url that is not absolute or
                    // that TagLib cannot open ends in Failed.
                    using (var file = TagLib.File.Create(new Uri(url).LocalPath))
                    {
                        length = file.Properties.Duration;
                    }
                }
                catch (Exception)
                {
                    lock (gate) if (id == media) SetState(MediaPlayerState.Failed);
                    return;
                }
                lock (gate) if (id == media)
                {
                    Duration = length;
                    Resume();
                }
            });
            return Task.CompletedTask;
        }

        public Task PlayPause()
        {
            lock (gate)
            {
                if (state == MediaPlayerState.Playing)
                {
                    offset = Position;
                    clock.Reset();
                    SetState(MediaPlayerState.Paused);
                }
                else if (state == MediaPlayerState.Paused || state == MediaPlayerState.Stopped && Duration > TimeSpan.Zero)
                {
                    Resume();
                }
            }
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            lock (gate)
            {
                offset = TimeSpan.Zero;
                clock.Reset();
                SetState(MediaPlayerState.Stopped);
            }
            return Task.CompletedTask;
        }

        public Task SeekTo(TimeSpan position)
        {
            lock (gate)
            {
                offset = position < TimeSpan.Zero ? TimeSpan.Zero : position > Duration ? Duration : position;
                if (clock.IsRunning) clock.Restart();
                else clock.Reset();
            }
            return Task.CompletedTask;
        }

        public Task StepForward() => SeekTo(Position + TimeSpan.FromSeconds(10));

        public Task StepBackward() => SeekTo(Position - TimeSpan.FromSeconds(10));

        void Resume()
        {
            clock.Start();
            SetState(MediaPlayerState.Playing);
        }

        void Tick()
        {
            lock (gate)
            {
                if (state != MediaPlayerState.Playing) return;
                var position = Position;
                Raise(() => PositionChanged?.Invoke(this, new PositionChangedEventArgs(position)));
                if (position >= Duration)
                {
                    offset = TimeSpan.Zero;
                    clock.Reset();
                    SetState(MediaPlayerState.Stopped);
                }
            }
        }

        void SetState(MediaPlayerState newState)
        {
            state = newState;
            Raise(() => StateChanged?.Invoke(this, new StateChangedEventArgs(newState)));
        }

        void Raise(Action raise)
        {
            if (context == null) raise();
            else context.Post(_ => raise(), null);
        }
    }
}

namespace MediaManager.Playback
{
    public enum MediaPlayerState { Stopped, Loading, Playing, Paused, Failed }

    public class PositionChangedEventArgs : EventArgs
    {
        public PositionChangedEventArgs(TimeSpan position)
        {
            Position = position;
        }

        public TimeSpan Position { get; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(MediaPlayerState state)
        {
            State = state;
        }

        public MediaPlayerState State { get; }
    }
}

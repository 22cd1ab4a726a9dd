// Stand-in for the Xam.Plugin.Geolocator device plug-in (not served here): only the members App1 calls.
// It listens once started and raises PositionChanged with the positions the host (the phone's stand-in) gives it.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }
}

namespace Plugin.Geolocator
{
    public class Geolocator
    {
        Position last;
        TaskCompletionSource<Position> waiting = new TaskCompletionSource<Position>();

        public event EventHandler<PositionEventArgs> PositionChanged;

        public bool IsListening { get; private set; }

        public double DesiredAccuracy { get; set; }

        /// <summary>
        /// The minimum time and distance are ignored, and every reported position is raised, unlike
        /// the plug-in, which filters updates by them.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false)
        {
            IsListening = true;
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            var was = IsListening;
            IsListening = false;
            return Task.FromResult(was);
        }

        public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            // A position reported before is returned at once, where the plug-in asks the device
            // for a fresh fix.
            if (last != null)
                return last;
            var next = waiting.Task;
            if (await Task.WhenAny(next, Task.Delay(timeout ?? Timeout.InfiniteTimeSpan, token ?? CancellationToken.None)) != next)
                throw new TimeoutException();
            return await next;
        }

        /// <summary>The device reports a position.</summary>
        public void Report(Position position)
        {
            last = position;
            Interlocked.Exchange(ref waiting, new TaskCompletionSource<Position>()).TrySetResult(position);
            if (IsListening)
                PositionChanged?.Invoke(this, new PositionEventArgs(position));
        }
    }

    public static class CrossGeolocator
    {
        public static Geolocator Current { get; } = new Geolocator();
    }
}

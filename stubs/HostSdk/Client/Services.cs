// Stand-in for the host's client services that the calendar parts call.
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>A host service handed to the parts; they call none of its members.</summary>
    public interface IPE
    {
    }

    public class PE : IPE
    {
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Keeps saved timelines, by key.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        private readonly Dictionary<string, Timeline> savedTimelines = [];

        /// <summary>Keeps the timeline and returns it with a new timestamp.</summary>
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (savedTimelines)
            {
                timeline.Timestamp = ++lastTimestamp;
                savedTimelines[timeline.TimelineKey] = timeline;
            }
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Main
{
    /// <summary>
    /// The host's hidden constant table belongs to the published build and is not written here,
    /// so its callers stop at it.
    /// </summary>
    public static class Constants
    {
        public static int GetInt(int id) => throw new NotSupportedException("The hidden constant table is not available.");
    }
}

// Stand-in for the host program's services behind the calendar plug-ins: saving timelines, the
// protection of stored passwords, JSON settings and date formats.
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        /// <summary>Saves the timeline and answers it as stored, with a new timestamp.</summary>
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The protection of stored passwords; this stand-in's is plain Base64 of the UTF-8 text.</summary>
    public class IPE
    {
        public string Decrypt(string protectedText) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default { get; } = new() { DateTimeZoneHandling = DateTimeZoneHandling.Utc };
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }
}

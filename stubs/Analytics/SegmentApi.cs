// Stand-in for the analytics service (Segment): it only logs each event.
using System.Collections.Generic;
using System.Linq;
using Docker.Core;

namespace Docker.WPF.Tracking
{
    public class SegmentApi : IAnalytics
    {
        private readonly Logger _logger = new Logger(typeof(SegmentApi));

        public void Track(AnalyticEvents analyticEvent, IDictionary<string, object> additionalProperties = null)
        {
            var properties = additionalProperties == null ? "" : " " + string.Join(", ", additionalProperties.Select(p => $"{p.Key}={p.Value}"));
            _logger.Info($"{analyticEvent}{properties}");
        }
    }
}

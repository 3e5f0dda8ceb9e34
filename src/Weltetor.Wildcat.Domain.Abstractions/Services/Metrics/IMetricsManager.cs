using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.Metrics
{
    /// <summary>
    /// Hands out the application's metrics by name
    /// </summary>
    public interface IMetricsManager
    {
        /// <summary>
        /// Gets the gauge of the name
        /// </summary>
        /// <param name="name">The metric name.</param>
        IGauge GetGauge(string name);

        /// <summary>
        /// Gets the counter of the name
        /// </summary>
        /// <param name="name">The metric name.</param>
        ICounter GetCounter(string name);
    }
}

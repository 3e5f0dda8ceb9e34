namespace Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges
{
    /// <summary>
    /// A metric that goes up and down
    /// </summary>
    public interface IGauge
    {
        /// <summary>
        /// Increases the gauge by one
        /// </summary>
        void Increase();

        /// <summary>
        /// Decreases the gauge by one
        /// </summary>
        void Decrease();

        /// <summary>
        /// Sets the gauge to a value
        /// </summary>
        /// <param name="value">The value.</param>
        void Set(double value);
    }
}

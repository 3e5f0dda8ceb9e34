namespace Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters
{
    /// <summary>
    /// A metric that only goes up
    /// </summary>
    public interface ICounter
    {
        /// <summary>
        /// Increases the counter
        /// </summary>
        /// <param name="count">The count to add.</param>
        void Increase(double count);
    }
}

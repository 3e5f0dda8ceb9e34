/*
 * Stores one Metric per name in a concurrent dictionary, created on first request. The gauge
 * getter, the counter getter and the indexer all return that same object for a name, so tests read
 * back exactly what the code under test recorded.
 */
using System.Collections.Concurrent;

using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.Domain.Abstractions.Services.Metrics;

namespace Weltetor.Wildcat.Lockmanager.Sdk.Tests
{
    /// <summary>
    /// A metrics manager that keeps each metric's value, for the tests to read
    /// </summary>
    internal sealed class TestMetrics : IMetricsManager
    {
        private readonly ConcurrentDictionary<string, Metric> _metrics = new();

        /// <summary>
        /// Reading also creates the entry, so a name never recorded reads 0.
        /// </summary>
        public double this[string name] => _metrics.GetOrAdd(name, _ => new Metric()).Value;

        public IGauge GetGauge(string name) => _metrics.GetOrAdd(name, _ => new Metric());

        public ICounter GetCounter(string name) => _metrics.GetOrAdd(name, _ => new Metric());

        /// <summary>
        /// One class serves both interfaces, so a name used as gauge and counter shares one value.
        /// </summary>
        private sealed class Metric : IGauge, ICounter
        {
            public double Value { get; private set; }

            public void Increase() => Value++;

            public void Decrease() => Value--;

            public void Set(double value) => Value = value;

            /// <summary>
            /// Adds count, e.g. Set(2) then Increase(3) gives 5.
            /// </summary>
            public void Increase(double count) => Value += count;
        }
    }
}

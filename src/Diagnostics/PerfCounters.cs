using System.Diagnostics;

namespace WelneLia.Core.Diagnostics;

/// <summary>
/// Named timing counters: each <see cref="Scope"/> adds its elapsed time to its name's total, so
/// the cost of a frame's parts can be read off while the game runs.
/// </summary>
public static class PerfCounters
{
    static readonly Dictionary<string, (double Milliseconds, int Count)> Totals = new();

    /// <summary>Starts timing <paramref name="name"/>; disposing the scope records it.</summary>
    public static Timing Scope(string name) => new(name, Stopwatch.GetTimestamp());

    public readonly struct Timing : IDisposable
    {
        readonly string _name;
        readonly long _start;

        internal Timing(string name, long start) { _name = name; _start = start; }

        public void Dispose()
        {
            if (_name is null) return;
            double ms = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
            Totals.TryGetValue(_name, out var total);
            Totals[_name] = (total.Milliseconds + ms, total.Count + 1);
        }
    }
}

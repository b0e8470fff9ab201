using System;
using System.Threading;

namespace Zalvono.LabMap;

/// <summary>Handoff files that arrived since the projection last read them.</summary>
[Flags]
internal enum Arrival
{
    None = 0,
    View = 1,
    Ready = 2,
    Order = 4,
    Clock = 8
}

/// <summary>
/// Collects the file wakeups of <see cref="Zalvono.LocalIpc.FileArrival"/> and hands them to the frame
/// tick; once a second every file is read again, in case a wakeup was lost.
/// </summary>
internal sealed class ProjectionReads
{
    private const long SweepMs = 1000;
    private int arrived;
    private long nextSweep;

    internal void OnFile(string name)
    {
        var bit = name switch
        {
            "view.json" => Arrival.View,
            "ready.json" or "bridge-ended.json" => Arrival.Ready,
            "action-result.json" => Arrival.Order,
            "clock.json" => Arrival.Clock,
            _ => Arrival.None
        };
        if (bit != Arrival.None)
        {
            Interlocked.Or(ref arrived, (int)bit);
        }
    }

    internal Arrival Take(long nowMs, Arrival force)
    {
        var taken = (Arrival)Interlocked.Exchange(ref arrived, 0) | force;
        if (nowMs >= nextSweep)
        {
            nextSweep = nowMs + SweepMs;
            taken |= Arrival.View | Arrival.Ready | Arrival.Order | Arrival.Clock;
        }
        return taken;
    }
}

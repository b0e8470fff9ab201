using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;

namespace Zalvono.LabMap;

/// <summary>
/// Sea routes of a party under sail: steps of one map unit over water only, planned as the
/// shortest path to a clicked point or harbour.
/// </summary>
internal sealed class NativeSeaNavigation
{
    private const int Limit = 4096;
    private (int x, int y, int tx, int ty)? planned;

    /// <summary>True when the step ends on water.</summary>
    internal static bool CanStep(int x, int y, int dx, int dy)
    {
        if (dx is < -1 or > 1 || dy is < -1 or > 1 || (dx == 0 && dy == 0) || Campaign.Current is not { } campaign)
        {
            return false;
        }
        var face = new CampaignVec2(new Vec2(x + dx, y + dy), false).Face;
        return face.IsValid() && campaign.MapSceneWrapper.GetFaceTerrainType(face) == TerrainType.Water;
    }

    internal void Plan(int x, int y, int targetX, int targetY) => planned = (x, y, targetX, targetY);

    internal void Cancel() => planned = null;

    /// <summary>Hands over the planned route once, from the party's position; false when nothing was planned.</summary>
    internal bool Take(int x, int y, Queue<Vec2> route, out bool routeFound)
    {
        routeFound = false;
        if (planned is not { } plan || plan.x != x || plan.y != y)
        {
            return false;
        }
        planned = null;
        var from = new Dictionary<(int, int), (int, int)> { [(x, y)] = (x, y) };
        var open = new Queue<(int x, int y)>();
        open.Enqueue((x, y));
        while (open.Count > 0 && from.Count < Limit)
        {
            var at = open.Dequeue();
            if (at == (plan.tx, plan.ty))
            {
                var steps = new Stack<Vec2>();
                for (var cell = at; cell != (x, y); cell = from[cell])
                {
                    steps.Push(new Vec2(cell.x, cell.y));
                }
                route.Clear();
                foreach (var step in steps)
                {
                    route.Enqueue(step);
                }
                routeFound = true;
                return true;
            }
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dy = -1; dy <= 1; dy++)
                {
                    var next = (at.x + dx, at.y + dy);
                    if (!from.ContainsKey(next) && CanStep(at.x, at.y, dx, dy))
                    {
                        from[next] = at;
                        open.Enqueue(next);
                    }
                }
            }
        }
        return true;
    }
}

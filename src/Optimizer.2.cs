using System;
using System.Collections.Generic;
using System.Linq;

namespace HeroesGearSetter;

/// <summary>
/// Exact optimizer. Slots are combined one at a time; states are keyed by their crit/balance,
/// clamped to what the remaining slots can still need, and per key only the better state is kept.
/// </summary>
public static class Optimizer
{
    const double Scale = 10.0;
    const double Eps = 1e-6;

    public static OptimizeResult Run(StatBlock baseStats,
                                     IReadOnlyList<(string Slot, IReadOnlyList<ItemDef> Items)> slots,
                                     double balanceReq, double critCap)
    {
        // Slots with no items are dropped, so they add no stage and are never part of the result.
        var active = slots.Where(s => s.Items.Count > 0).ToList();

        // Least each remaining slot adds on each axis (sum of per-group mins).
        var mins = new StatBlock[active.Count + 1];
        mins[active.Count] = new StatBlock();
        // Suffix sums run from the last slot back, so mins[i] is the least crit and balance that
        // slots i onward can still add. Each slot takes the best of its items, with each item
        // counting its base plus the cheapest choice of every group.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            var opts = active[i].Items.Select(it => GroupsMin(it, 0) + it.Base).ToList();
            mins[i] = mins[i + 1] + new StatBlock
            {
                Crit = opts.Min(m => m.Crit),
                Balance = opts.Min(m => m.Balance),
            };
        }

        long visited = 0;

        var states = new Dictionary<(long, long), State>();
        Save(states, new State { Total = baseStats.Clone() }, mins[0]);

        for (int i = 0; i < active.Count; i++)
        {
            var (slot, items) = active[i];
            var remainMin = mins[i + 1];
            var next = new Dictionary<(long, long), State>();

            foreach (var item in items)
            {
                var groups = item.Options.Where(g => g.Choices.Count > 0).ToList();

                // No enchant: base stats straight in.
                var pool = new Dictionary<(long, long), State>();
                // Every item starts from every state of the previous slot. Items of one slot all
                // feed the same next map, so only one item per slot survives on each key.
                foreach (var cur in states.Values)
                    Save(pool, new State
                    {
                        Total = cur.Total + item.Base,
                        Path = new PickNode(slot, item, null, null, cur.Path),
                    }, GroupsMin(item, 0) + remainMin);

                // Enchants: each group in order, each choice.
                for (int g = 0; g < groups.Count; g++)
                {
                    var group = groups[g];
                    // Within an item, the cut also counts the cheapest choices of the groups not
                    // yet applied.
                    var groupRem = GroupsMin(item, g + 1) + remainMin;
                    var np = new Dictionary<(long, long), State>();
                    foreach (var cur in pool.Values)
                        foreach (var ch in group.Choices)
                            Save(np, new State
                            {
                                Total = cur.Total + ch.Stats,
                                Path = new PickNode(slot, item, group, ch, cur.Path),
                            }, groupRem);
                    // Groups are applied in order, so a finished state has exactly one choice from
                    // each group that has any choices.
                    pool = np;
                }

                foreach (var s in pool.Values)
                    Save(next, s, remainMin);
            }

            // If no slot is active, states keeps only the base state, and the result has no picks.
            states = next;
        }

        State? best = null;
        foreach (var s in states.Values)
            if (best == null || Preferred(s.Total, best.Total, balanceReq, critCap))
                best = s;

        // Deficit stays MaxValue only when no state exists, and Satisfied is then false.
        double deficit = best == null ? double.MaxValue : Deficit(best.Total, balanceReq, critCap);

        var picks = new List<PickNode>();
        // Path is a linked list built newest first, so it is walked back from the last slot and
        // then reversed.
        for (var n = best?.Path; n != null; n = n.Prev)
            picks.Add(n);
        picks.Reverse();

        return new OptimizeResult
        {
            Found = best != null,
            Satisfied = best != null && deficit <= Eps,
            Total = best?.Total ?? baseStats.Clone(),
            Picks = picks,
            StatesVisited = visited,
        };

        // Kept unless a state with the same key is at least as good.
        void Save(Dictionary<(long, long), State> map, State s, StatBlock remainMin)
        {
            visited++;
            // The key clamps crit and balance at requirement minus what later picks must still
            // add. Any total past that cut already meets the requirement once the rest is added,
            // so those totals merge into one key and only the Better one is kept.
            var key = Key(s.Total, balanceReq - remainMin.Balance, critCap - remainMin.Crit,
                          balanceReq > 0, critCap > 0);
            // On a key collision the newer state wins only if it is strictly Better. A tie within
            // Eps keeps the first one saved.
            if (!map.TryGetValue(key, out var old) || Better(s.Total, old.Total))
                map[key] = s;
        }
    }

    /// <summary>The smallest crit/balance an item's groups add, from the given group on.</summary>
    static StatBlock GroupsMin(ItemDef item, int from)
    {
        var opts = item.Options.Where(g => g.Choices.Count > 0).Skip(from);
        return new StatBlock
        {
            Crit = opts.Sum(g => g.Choices.Min(c => c.Stats.Crit)),
            Balance = opts.Sum(g => g.Choices.Min(c => c.Stats.Balance)),
        };
    }

    public static double BalanceShort(StatBlock t, double balanceReq) =>
        balanceReq > 0 ? Math.Max(0, balanceReq - t.Balance) : 0;

    public static double CritShort(StatBlock t, double critCap) =>
        critCap > 0 ? Math.Max(0, critCap - t.Crit) : 0;

    public static bool Preferred(StatBlock a, StatBlock b, double balanceReq, double critCap)
    {
        double ba = BalanceShort(a, balanceReq), bb = BalanceShort(b, balanceReq);
        // Balance shortfall is compared first, then crit shortfall, and only then the Better
        // order. A shortfall gap under Eps counts as a tie.
        if (ba < bb - Eps) return true;
        if (ba > bb + Eps) return false;

        double ca = CritShort(a, critCap), cb = CritShort(b, critCap);
        if (ca < cb - Eps) return true;
        if (ca > cb + Eps) return false;

        return Better(a, b);
    }

    /// <summary>How far the best result misses the requirements (0 = satisfied).</summary>
    public static double Deficit(StatBlock t, double balanceReq, double critCap) =>
        (critCap > 0 ? Math.Max(0, critCap - t.Crit) : 0)
        + (balanceReq > 0 ? Math.Max(0, balanceReq - t.Balance) : 0);

    /// <summary>Quantized projection onto the quantities that still matter downstream.</summary>
    static (long, long) Key(StatBlock t, double balanceCut, double critCut, bool useBalance, bool useCrit)
        => (useCrit ? (long)Math.Round(Math.Min(t.Crit, critCut) * Scale) : 0,
            useBalance ? (long)Math.Round(Math.Min(t.Balance, balanceCut) * Scale) : 0);

    /// <summary>Speed &gt; attack &gt; balance &gt; crit. A margin of Eps counts as equal.</summary>
    static bool Better(StatBlock a, StatBlock b)
    {
        foreach (var (x, y) in new[] { (a.AtkSpeed, b.AtkSpeed), (a.Atk, b.Atk), (a.Balance, b.Balance), (a.Crit, b.Crit) })
        {
            if (x > y + Eps) return true;
            if (x < y - Eps) return false;
        }
        // Equal within Eps on all four stats is not Better, so the state already kept stays.
        return false;
    }

    public static string Describe(IEnumerable<PickNode> picks)
    {
        var lines = new List<string>();
        // Picks are grouped by slot, and the item is taken from the first pick. Picks without a
        // group are the "no enchant" entries and add no option text.
        foreach (var g in picks.GroupBy(p => p.Slot))
        {
            var item = g.First().Item;
            var opts = g.Where(p => p.Group != null).Select(p => $"{p.Group!.Name}: {p.Choice!.Name}");
            var optText = string.Join(" / ", opts);
            lines.Add($"{g.Key,-6} {item.Name}{(optText.Length > 0 ? "  →  " + optText : "")}");
        }
        return string.Join(Environment.NewLine, lines);
    }

    class State
    {
        public required StatBlock Total;
        public PickNode? Path;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.School;

/// <summary>One Sort generator instance: items dealt in shuffled
/// order, placed one at a time into group piles. Wrong group = gentle shake,
/// the item stays to be placed again; the lesson's percent is the share placed
/// right on the first try.</summary>
public sealed class SortRun : ActivityRun
{
    private readonly List<int> _order;
    private bool _wrongThisItem;
    private int _firstTry;
    private readonly List<(int Item, int Group)> _placed = new();

    /// <summary>
    /// The deal order is a random permutation of item indices, so each item is shown exactly once;
    /// with no items the run has Count 0 and reports 100.
    /// </summary>
    public SortRun(ActivityDef def, Random rng)
        : base(def) => _order = def.Items.Select((_, i) => i).OrderBy(_ => rng.Next()).ToList();

    public override int Count => Def.Items.Count;
    public SortItemDef? Current => Finished ? null : Def.Items[_order[Index]];
    /// <summary>True right after a wrong-group drop, until the item is placed
    /// or the run advances — the shake's cue.</summary>
    public bool LastWrong { get; private set; }
    public int Mistakes { get; private set; }

    public override double Percent => Count == 0 ? 100 : 100.0 * _firstTry / Count;

    public bool Place(int group)
    {
        if (Finished || Resolved) return false;
        SortItemDef c = Current!;
        if (group != c.Group)
        {
            LastWrong = true;
            _wrongThisItem = true;
            Mistakes++;
            return false;
        }
        // An item that drew any wrong drop still gets placed, but never counts toward the
        // first-try share; e.g. 7 of 10 right first time gives 70.
        if (!_wrongThisItem) _firstTry++;
        // The stored index is the item's slot in Def.Items, not its dealt position, so PlacedIn
        // reads the text straight from the definition.
        _placed.Add((_order[Index], group));
        Resolved = true;
        LastWrong = false;
        return true;
    }

    public IEnumerable<string> PlacedIn(int group) =>
        _placed.Where(p => p.Group == group)
            .Select(p => Def.Items[p.Item].Text);

    protected override void OnAdvance()
    {
        // Cleared per item so an earlier miss never costs the next item its first-try credit.
        _wrongThisItem = false;
        LastWrong = false;
    }
}

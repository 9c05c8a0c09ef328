using WelneLia.Core.Finance;

namespace WelneLia.Core.State;

/// <summary>
/// Each command must be able to run Undo and Redo alternately any number of times. Each of these
/// pairs must move the wallet by equal and opposite amounts.
/// </summary>
public abstract class BuildCommand
{
    /// <summary>Short label for the UI, e.g. "placing Queen Bed" or "removing Trash Can".</summary>
    public abstract string Label { get; }

    /// <summary>Null if undo is allowed right now, otherwise a reason it isn't.</summary>
    public abstract string? CanUndo(SaveModel save);

    /// <summary>Null if redo is allowed right now, otherwise a reason it isn't.</summary>
    public abstract string? CanRedo(SaveModel save);

    public abstract void Undo(SaveModel save);
    public abstract void Redo(SaveModel save);
}

/// <summary>
/// One or more pieces placed together (a single click, or a full wall segment/floor tile which
/// is really several pieces stacked). Undo removes exactly the pieces this command added,
/// so anything the player had already placed there is left untouched.
/// </summary>
public sealed class PlaceItemsCommand : BuildCommand
{
    readonly IReadOnlyList<PlacedItem> _items;
    readonly double _cost;

    public PlaceItemsCommand(IReadOnlyList<PlacedItem> items, double totalCost)
    {
        _items = items;
        _cost = totalCost;
    }

    public override string Label => _items.Count == 1 ? $"placing {_items[0].Kind}" : $"placing {_items.Count} pieces";

    public override string? CanUndo(SaveModel save) => null;

    /// <summary>
    /// Redoing a placement charges the cost again, so it is refused when the player can no longer
    /// afford it.
    /// </summary>
    public override string? CanRedo(SaveModel save)
        => Payments.CanAfford(save, _cost) ? null : "Not enough money to redo that.";

    public override void Undo(SaveModel save)
    {
        // Remove drops the first instance that equals each item, so only the pieces this command
        // added are taken out. The full cost is then refunded.
        foreach (var item in _items) save.PlacedFurniture.Remove(item);
        save.Wallet += _cost;
    }

    public override void Redo(SaveModel save)
    {
        foreach (var item in _items) save.PlacedFurniture.Add(item);
        Payments.Settle(save, _cost, "Furniture", "Home");
    }
}

/// <summary>Removing one piece. Undo puts it back where it was in the paint order.</summary>
public sealed class RemoveItemCommand : BuildCommand
{
    readonly PlacedItem _item;
    readonly double _refund;
    readonly int _index;

    public RemoveItemCommand(PlacedItem item, double refund, int indexInList)
    {
        _item = item;
        _refund = refund;
        _index = indexInList;
    }

    public override string Label => "removing " + _item.Kind;

    public override string? CanUndo(SaveModel save)
        => Payments.CanAfford(save, _refund) ? null : "Not enough money to undo that.";

    public override string? CanRedo(SaveModel save) => null;

    public override void Undo(SaveModel save)
    {
        // The index is clamped because the list may have shrunk since the removal. Without the
        // clamp, Insert would throw.
        save.PlacedFurniture.Insert(Math.Clamp(_index, 0, save.PlacedFurniture.Count), _item);
        // Undoing a removal takes the refund back, which is why CanUndo checks that the player can
        // afford it.
        Payments.Settle(save, _refund, "Furniture", "Home");
    }

    public override void Redo(SaveModel save)
    {
        save.PlacedFurniture.Remove(_item);
        save.Wallet += _refund;
    }
}

public sealed class MoveItemCommand : BuildCommand
{
    readonly PlacedItem _item;
    readonly (int col, int row, int turns) _from;
    readonly (int col, int row, int turns) _to;

    public MoveItemCommand(PlacedItem item, (int col, int row, int turns) from, (int col, int row, int turns) to)
    {
        _item = item;
        _from = from;
        _to = to;
    }

    public override string Label => "moving " + _item.Kind;

    /// <summary>
    /// Moving an item that was removed later would change an object that is no longer on the lot,
    /// so both directions are refused.
    /// </summary>
    public override string? CanUndo(SaveModel save) => save.PlacedFurniture.Contains(_item) ? null : "That item is gone.";

    public override string? CanRedo(SaveModel save) => save.PlacedFurniture.Contains(_item) ? null : "That item is gone.";

    public override void Undo(SaveModel save) => Set(_from);

    public override void Redo(SaveModel save) => Set(_to);

    void Set((int col, int row, int turns) p)
    {
        _item.Col = p.col;
        _item.Row = p.row;
        _item.RotationTurns = p.turns;
    }
}

/// <summary>
/// A load of the same layout into the other grid shape. Undo restores the whole layout
/// that was there before rather than trying to invert what the conversion did.
/// </summary>
public sealed class ReplaceLayoutCommand : BuildCommand
{
    readonly List<PlacedItem> _before;
    readonly List<PlacedItem> _after;
    readonly double _net;

    public ReplaceLayoutCommand(IEnumerable<PlacedItem> before, IEnumerable<PlacedItem> after, double net)
    {
        // The layouts are copied so that later edits to the caller's collections can't change what
        // undo restores.
        _before = before.ToList();
        _after = after.ToList();
        _net = net;
    }

    public override string Label => "switching layout";

    /// <summary>
    /// A non-negative net means undo pays the player back, so only a negative net needs an
    /// affordability check. For example, a net of -50 requires 50 in hand to undo.
    /// </summary>
    public override string? CanUndo(SaveModel save)
        => !(_net >= 0) && !Payments.CanAfford(save, -_net) ? "Not enough money to undo that." : null;

    /// <summary>
    /// This mirrors CanUndo: redo only costs money when net is positive.
    /// </summary>
    public override string? CanRedo(SaveModel save)
        => !(_net <= 0) && !Payments.CanAfford(save, _net) ? "Not enough money to redo that." : null;

    public override void Undo(SaveModel save)
    {
        save.PlacedFurniture.Clear();
        save.PlacedFurniture.AddRange(_before);
        Payments.Settle(save, -_net, "Layout change", "Home");
    }

    public override void Redo(SaveModel save)
    {
        save.PlacedFurniture.Clear();
        save.PlacedFurniture.AddRange(_after);
        Payments.Settle(save, _net, "Layout change", "Home");
    }
}

/// <summary>
/// The most recent build edits, so the player can undo mistakes.
/// Held in memory for the session and not written to the save file.
/// </summary>
public sealed class BuildHistory
{
    public const int MaxDepth = 100;

    public static BuildHistory Session { get; } = new();

    readonly List<BuildCommand> _undo = new();
    readonly List<BuildCommand> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public string? NextUndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? NextRedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;

    /// <summary>
    /// Recording a new edit discards the redo stack, because those edits branched from a state that
    /// no longer exists. The oldest entry is dropped beyond MaxDepth.
    /// </summary>
    public void Record(BuildCommand command)
    {
        _undo.Add(command);
        if (_undo.Count > MaxDepth) _undo.RemoveAt(0);
        _redo.Clear();
    }

    public void Clear() { _undo.Clear(); _redo.Clear(); }

    /// <summary>Undoes the most recent edit. Returns a message for the UI either way.</summary>
    public string Undo(SaveModel save)
    {
        if (_undo.Count == 0) return "Nothing to undo.";
        var cmd = _undo[^1];
        // A blocked undo leaves the command on top, so the player can retry once they can afford
        // it.
        string? blocked = cmd.CanUndo(save);
        if (blocked != null) return blocked;

        // The command runs first and is only moved between stacks after it has run. If it throws,
        // the stacks stay as they were.
        cmd.Undo(save);
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(cmd);
        return "Undid " + cmd.Label + ".";
    }

    /// <summary>Redoes the most recently undone edit.</summary>
    public string Redo(SaveModel save)
    {
        if (_redo.Count == 0) return "Nothing to redo.";
        var cmd = _redo[^1];
        // A blocked redo likewise stays on the redo stack.
        string? blocked = cmd.CanRedo(save);
        if (blocked != null) return blocked;

        cmd.Redo(save);
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(cmd);
        return "Redid " + cmd.Label + ".";
    }
}

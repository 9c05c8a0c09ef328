/*
 * Runs a drag-and-drop ordering task: the player moves a sequence task's items from a tray, or off
 * a moving belt, into a bag, onto a plate, into a cup, onto shelf slots or into display rows. The
 * view lays itself out lazily on the first Tick, where the Play rectangle is read, and Draw paints
 * nothing until then. Each Tick advances belt pieces. HandleDrag then turns pointer presses and
 * releases into pickups and inserts in the _placed list, and RecomputeCrush keeps the bag's crush
 * count in step with every change. Finish turns the placed order, lost and unplaced counts and
 * crushes into a score and notes.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Jobs;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.Jobs;

public sealed class StackView : WorkView
{
    /// <summary>
    /// One per task item. Index points into the task's Items, Sprites and Ranks arrays, and Home is
    /// its tray spot. BeltX, SpawnAt and Lost only matter on a conveyor.
    /// </summary>
    private sealed class Piece
    {
        public int Index;
        public Rectangle Home;
        public bool Lost;
        public double SpawnAt;
        public float BeltX;
        public bool Crushed;
    }

    private readonly List<Piece> _pieces = [];
    /// <summary>
    /// Placed pieces in stacking order: bottom first for bag, burger and cup, and slot order for
    /// shelf and display. Position k here is what PlacedRect and DrawPlaced lay out, and the Index
    /// sequence is what Finish scores.
    /// </summary>
    private readonly List<Piece> _placed = [];
    private readonly SequenceTask _t;
    /// <summary>
    /// The piece under the pointer. It stays out of _placed while held, so a piece lifted off a
    /// stack leaves the stack redrawn without it.
    /// </summary>
    private Piece? _drag;
    private bool _dragFromPlaced;
    /// <summary>
    /// Where a lifted placed piece sat, so a drop outside the container can put it back there.
    /// </summary>
    private int _dragOldIndex;
    /// <summary>
    /// Pointer offset inside the grabbed rectangle, which keeps the same spot of the piece under
    /// the pointer while dragging.
    /// </summary>
    private Point _grab;
    /// <summary>
    /// Drop zone: a release inside it places the held piece.
    /// </summary>
    private Rectangle _container;
    private Rectangle _bagRect, _plateRect, _cupRect, _beltRect;
    private Rectangle[] _slots = [];
    private bool _laidOut;
    private bool _books;
    /// <summary>
    /// Count of bag pieces resting above a higher-ranked piece, kept by RecomputeCrush.
    /// </summary>
    private int _crushed;
    private Button? _done;
    private Point _boxSize;

    public StackView(SpriteFont font, SequenceTask task) : base(font, task)
    {
        _t = task;
        for (int i = 0; i < task.Items.Length; i++)
            _pieces.Add(new Piece { Index = i, SpawnAt = 0.5 + i * 2.2 });
        // Book mode needs every sprite key to start with "book_". It switches to tall narrow boxes
        // and vertical spine labels.
        _books = task.Sprites is { } s && s.All(x => x.StartsWith("book_"));
    }

    string SpriteOf(Piece p) => _t.Sprites?[p.Index] ?? "";

    /// <summary>
    /// Sets, once, every rectangle the other methods read, all derived from the Play area. Which
    /// ones are set depends on the style: the bag and belt rectangles are only laid out in the Bag
    /// case, and the slot array only for Shelf and Display.
    /// </summary>
    void Layout()
    {
        _laidOut = true;
        var p = Play;
        _done = new Button(new Rectangle(p.Right - 190, p.Bottom - 50, 190, 46), "Done", ButtonStyle.Primary);
        _boxSize = _books ? new Point(56, 150) : new Point(100, 92);
        switch (_t.Style)
        {
            case SequenceStyle.Bag:
                _boxSize = new Point(104, 104);
                _bagRect = new Rectangle(p.Right - 250, p.Y + 6, 190, 224);
                _container = Grow(_bagRect, 24, 10);
                _beltRect = new Rectangle(p.X, p.Bottom - 56, p.Width, 26);
                // Pieces start 120 px left of the play area and slide in along the belt once they
                // spawn.
                foreach (var q in _pieces) q.BeltX = p.X - 120;
                break;
            case SequenceStyle.Burger:
                TrayGrid(new Rectangle(p.X, p.Y + 4, (int)(p.Width * 0.5), p.Height - 60), 3, new Point(150, 110));
                _plateRect = new Rectangle(p.X + (int)(p.Width * 0.76) - 120, p.Bottom - 70, 240, 44);
                _container = new Rectangle(p.X + (int)(p.Width * 0.52), p.Y, (int)(p.Width * 0.48), p.Height);
                break;
            case SequenceStyle.Cup:
                TrayGrid(new Rectangle(p.X, p.Y + 4, (int)(p.Width * 0.55), p.Height - 20), 3, new Point(150, 118));
                _cupRect = new Rectangle(p.X + (int)(p.Width * 0.78) - 80, p.Bottom - 236, 160, 208);
                _container = Grow(_cupRect, 50, 20);
                break;
            case SequenceStyle.Shelf:
            {
                int n = _pieces.Count;
                // Slots share the width less 30 px, capped at 86 px for books or 160 px otherwise,
                // and the row is centred. With a 1000 px width and 5 items, slots are 160 px wide
                // and start 100 px in.
                int slotW = _books ? Math.Min(86, (p.Width - 30) / n) : Math.Min(160, (p.Width - 30) / n);
                int slotH = _books ? 160 : 130;
                int widthUsed = slotW * n, sx = p.X + (p.Width - widthUsed) / 2;
                _slots = Enumerable.Range(0, n).Select(i => new Rectangle(sx + i * slotW, p.Bottom - slotH - 16, slotW, slotH)).ToArray();
                // The drop zone runs the full width from 24 px above the slots, so a drop anywhere
                // along the shelf counts and DropIndex picks the slot.
                _container = new Rectangle(p.X, _slots[0].Y - 24, p.Width, slotH + 60);
                // The tray row sits between the top of the play area and 40 px above the shelf
                // slots.
                TrayRow(new Rectangle(p.X, p.Y + 4, p.Width, _slots[0].Y - 40 - p.Y));
                break;
            }
            case SequenceStyle.Display:
            {
                TrayGrid(new Rectangle(p.X, p.Y + 4, (int)(p.Width * 0.42), p.Height - 10), 2, new Point(150, 110));
                int n = _pieces.Count;
                // Rows shrink to fit the height, at most 84 px each, with 6 px gaps.
                int rowH = Math.Min(84, (p.Height - 20) / n);
                int x0 = p.Right - 420;
                _slots = Enumerable.Range(0, n).Select(i => new Rectangle(x0 + 120, p.Y + 8 + i * (rowH + 6), 300, rowH)).ToArray();
                _container = new Rectangle(x0 - 10, p.Y, 440, p.Height);
                break;
            }
        }
    }

    /// <summary>
    /// Lays pieces out left to right, then down, in cols columns with 8 px gaps. Each home is 22 px
    /// shorter than its cell, which leaves room for the name drawn below it.
    /// </summary>
    void TrayGrid(Rectangle area, int cols, Point cell)
    {
        for (int i = 0; i < _pieces.Count; i++)
        {
            int cx = area.X + (i % cols) * (cell.X + 8), cy = area.Y + (i / cols) * (cell.Y + 8);
            _pieces[i].Home = new Rectangle(cx, cy, cell.X, cell.Y - 22);
        }
    }

    /// <summary>
    /// Centres one row of boxes 24 px apart, with box height capped to fit 20 px inside the area.
    /// </summary>
    void TrayRow(Rectangle area)
    {
        int n = _pieces.Count, cell = _boxSize.X + 24, w = cell * n, x0 = area.X + (area.Width - w) / 2;
        for (int i = 0; i < n; i++)
            _pieces[i].Home = new Rectangle(x0 + i * cell + 12, area.Y + 4, _boxSize.X, Math.Min(_boxSize.Y, area.Height - 20));
    }

    /// <summary>
    /// Where an unplaced piece is drawn and hit-tested. On a conveyor it rides the belt at BeltX,
    /// sunk 6 px into the belt top; otherwise it sits at Home.
    /// </summary>
    Rectangle CurrentRect(Piece p)
    {
        if (_t.Conveyor && !_placed.Contains(p))
            return new Rectangle((int)p.BeltX, _beltRect.Y - _boxSize.Y + 6, _boxSize.X, _boxSize.Y);
        return p.Home;
    }

    /// <summary>
    /// Without a conveyor every piece is available at once.
    /// </summary>
    bool Spawned(Piece p) => !_t.Conveyor || Elapsed >= p.SpawnAt;

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        if (_t.Conveyor)
        {
            // Belt speed is a ninth of the play width per second, so a piece crosses the play area
            // in about nine seconds. DrawBelt uses the same rate for its stripes.
            float speed = (float)(Play.Width / 9.0 * dt);
            // A held piece is skipped, so it keeps its belt position and returns there if released
            // outside the container.
            foreach (var p in _pieces.Where(p => !p.Lost && !_placed.Contains(p) && Spawned(p) && p != _drag))
            {
                p.BeltX += speed;
                // Passing 30 px short of the right edge loses the piece for good, and Finish
                // counts it as fallen off.
                if (p.BeltX > Play.Right - 30)
                {
                    p.Lost = true;
                    AudioService.PlaySfx("fail", 0.4f);
                }
            }
        }
        HandleDrag();
        // The Done button only appears and responds when nothing is left to place, and only
        // without a conveyor.
        if (_done != null && _placed.Count == _pieces.Count && !_t.Conveyor && _done.UpdateAndCheckClicked())
            Finish();
        // On a conveyor the task ends by itself once every piece is either placed or lost.
        if (_placed.Count + _pieces.Count(p => p.Lost) == _pieces.Count && _t.Conveyor)
            FinishSoon(0.6);
    }

    void HandleDrag()
    {
        if (Pressed && _drag == null)
        {
            // Walked backwards because Draw paints pieces in list order, so the piece drawn on top
            // is grabbed first. The rectangle is grown 6 px for slack.
            foreach (var p in _pieces.Where(p => !p.Lost && !_placed.Contains(p) && Spawned(p)).Reverse())
            {
                var r = CurrentRect(p);
                if (Grow(r, 6, 6).Contains(Pointer)) { _drag = p; _dragFromPlaced = false; _grab = new(Pointer.X - r.X, Pointer.Y - r.Y); AudioService.PlaySfx("ui_click", 0.35f); return; }
            }
            // Only reached when no tray or belt piece was hit.
            for (int i = _placed.Count - 1; i >= 0; i--)
            {
                if (_t.Style is SequenceStyle.Bag or SequenceStyle.Burger or SequenceStyle.Cup && i != _placed.Count - 1) continue; // only the top layer comes off
                var r = PlacedRect(i);
                if (r.Contains(Pointer))
                {
                    _drag = _placed[i]; _dragFromPlaced = true; _dragOldIndex = i; _grab = new(Pointer.X - r.X, Pointer.Y - r.Y);
                    // Removing the piece right away takes it out of the stack and out of the crush
                    // count while it is held.
                    _placed.RemoveAt(i); RecomputeCrush(); return;
                }
            }
        }

        if (Released && _drag != null)
        {
            var p = _drag; _drag = null;
            if (_container.Contains(Pointer))
            {
                // A release inside the drop zone inserts at DropIndex, and the clamp keeps Insert
                // within the list.
                int at = DropIndex();
                _placed.Insert(Math.Clamp(at, 0, _placed.Count), p);
                RecomputeCrush();
                AudioService.PlaySfx("place", 0.5f);
            }
            else if (_dragFromPlaced)
            {
                // A lifted placed piece dropped elsewhere goes back to its old place, clamped
                // because the list may now be shorter. A tray or belt piece dropped elsewhere is
                // just released and is drawn again at Home or its belt spot.
                _placed.Insert(Math.Clamp(_dragOldIndex, 0, _placed.Count), p);
                RecomputeCrush();
            }
        }
    }

    /// <summary>
    /// Shelf and display drops go to the slot under the pointer, allowing 14 px above and below it,
    /// but never past the end of _placed, so no gaps form. With two pieces placed, a drop on slot 4
    /// becomes index 2. Other styles, and misses, stack on top.
    /// </summary>
    int DropIndex()
    {
        if (_t.Style is SequenceStyle.Shelf or SequenceStyle.Display)
        {
            for (int i = 0; i < _slots.Length; i++)
                if (Grow(_slots[i], 0, 14).Contains(Pointer)) return Math.Min(i, _placed.Count);
            return _placed.Count;
        }
        return _placed.Count;
    }

    /// <summary>
    /// Walks the stack bottom-up, keeping the highest rank seen so far; in the Bag style a piece
    /// ranked below that is crushed. Ranks 2, 0, 3 give a floor of 2 after the first piece, so the
    /// 0 is crushed and the 3 is not, for one crush. Other styles never mark a crush.
    /// </summary>
    void RecomputeCrush()
    {
        _crushed = 0;
        int floor = int.MinValue;
        foreach (var p in _placed)
        {
            p.Crushed = _t.Style == SequenceStyle.Bag && _t.Ranks[p.Index] < floor;
            if (p.Crushed) _crushed++;
            floor = Math.Max(floor, _t.Ranks[p.Index]);
        }
    }

    /// <summary>
    /// Rectangle of placed piece k, used both to draw it and to hit-test pickups.
    /// </summary>
    Rectangle PlacedRect(int k)
    {
        switch (_t.Style)
        {
            case SequenceStyle.Bag:
            {
                // Shifts each bag item sideways so the pile looks loose: k = 0, 1 and 2 give
                // offsets −14, −5 and 4. Each item also sits 30 px higher than the one before.
                int dx = (k * 37) % 28 - 14;
                return new Rectangle(_bagRect.Center.X - 40 + dx, _bagRect.Bottom - 34 - 80 - k * 30, 80, 80);
            }
            case SequenceStyle.Burger:
            {
                int top = _plateRect.Y + 8;
                // Each lower layer raises the top by its step, 60% of its height, so neighbouring
                // layers overlap by 40%.
                for (int i = 0; i < k; i++) top -= LayerStep(_placed[i]);
                return new Rectangle(_plateRect.Center.X - 80, top - LayerHeight(_placed[k]) + LayerStep(_placed[k]), 160, LayerHeight(_placed[k]));
            }
            case SequenceStyle.Cup:
                // Every cup layer hit-tests as the whole cup. Since only the top layer can be
                // lifted, a press on the cup takes the last one added.
                return _cupRect;
            default:
                // Pieces beyond the last slot map to the whole container.
                return k < _slots.Length ? Grow(_slots[k], -6, -6) : _container;
        }
    }

    int LayerHeight(Piece p)
    {
        // Height of a burger layer when its texture is scaled to 160 px wide, or 24 px if no
        // texture is returned.
        var tex = JobSprites.Get(SpriteOf(p));
        return tex != null ? (int)(tex.Height * (160f / tex.Width)) : 24;
    }

    int LayerStep(Piece p) => (int)(LayerHeight(p) * 0.6f);

    protected override void TimeUp() => Finish();

    /// <summary>
    /// Scores once: the Done guard covers repeat calls from the button, time-up and FinishSoon.
    /// Unplaced pieces that were not lost, including one still held, count as forgotten.
    /// </summary>
    protected override void Finish()
    {
        if (Done) return;
        var order = _placed.Select(p => p.Index).ToList();
        int missing = _pieces.Count(p => p.Lost);
        int forgotten = _pieces.Count - order.Count - missing;
        double s = _t.ScoreWithMissing(order);
        // Each crush costs 12%, with the multiplier floored at 0.4. Two crushes multiply the score
        // by 0.76; five or more by 0.4.
        if (_crushed > 0) s *= Math.Max(0.4, 1 - 0.12 * _crushed);
        var notes = new List<string>();
        if (s >= 0.99) notes.Add("Perfect.");
        else
        {
            if (missing > 0) notes.Add($"{missing} item{(missing == 1 ? "" : "s")} fell off the belt.");
            if (forgotten > 0) notes.Add($"{forgotten} item{(forgotten == 1 ? " was" : "s were")} not placed in time.");
            if (_crushed > 0) notes.Add($"{_crushed} item{(_crushed == 1 ? " was" : "s were")} crushed under something heavier.");
            // The best order lists items by ascending rank, the same order the scripted run in
            // DebugScript follows.
            if (order.Count > 1 && _t.Score(order) < 0.99)
                notes.Add("Some items were in the wrong order. Best order: " +
                    string.Join(", ", Enumerable.Range(0, _t.Items.Length).OrderBy(i => _t.Ranks[i]).Select(i => _t.Items[i])) + ".");
        }
        Complete(s, string.Join(" ", notes));
    }

    /// <summary>
    /// Yields pairs of a point and a flag, built by the DragStates and TapStates helpers, for
    /// scripted play. Nothing is read before the first yield, and rectangles such as _slots and
    /// _bagRect are only set by Layout on the first Tick.
    /// </summary>
    public override IEnumerable<(Point, bool)> DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        if (_t.Conveyor)
        {
            while (!Done)
            {
                // On a conveyor the script takes the lowest-ranked piece that is at least 10 px
                // into the belt and more than 260 px from the right edge. It drops that piece at
                // the bag's centre.
                var item = _pieces.Where(q => !q.Lost && !_placed.Contains(q) && Spawned(q) && q != _drag && q.BeltX >= Play.X + 10 && q.BeltX < Play.Right - 260)
                    .OrderBy(q => _t.Ranks[q.Index]).FirstOrDefault();
                if (item == null) { yield return (Point.Zero, false); continue; }   // wait for a catchable spawn
                foreach (var st in DragStates(CurrentRect(item).Center, _bagRect.Center)) yield return st;
            }
        }
        else
        {
            var order = Enumerable.Range(0, _pieces.Count).OrderBy(i => _t.Ranks[i]).ToList();
            // With mistakes the order is reversed, so the run places ranks backwards.
            if (mistakes) order.Reverse();
            for (int i = 0; i < order.Count; i++)
            {
                // Shelf and display pieces go to slot i, so slot order matches the sorted order.
                // Other styles drop on the container centre and stack.
                var target = _t.Style is SequenceStyle.Shelf or SequenceStyle.Display ? _slots[i].Center : _container.Center;
                foreach (var st in DragStates(CurrentRect(_pieces[order[i]]).Center, target)) yield return st;
            }
            if (_done != null) foreach (var st in TapStates(_done.Bounds.Center)) yield return st;
        }
    }

    /// <summary>
    /// Draw order sets the layering: container back, belt, tray pieces, the stack, then the bag
    /// front over the stack, and the held piece with its shadow last.
    /// </summary>
    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        DrawContainerBack(sb);
        if (_t.Conveyor) DrawBelt(sb);

        foreach (var p in _pieces)
            if (!p.Lost && !_placed.Contains(p) && p != _drag && Spawned(p)) DrawPiece(sb, p, CurrentRect(p), true);

        DrawPlaced(sb);
        DrawContainerFront(sb);

        if (_drag != null)
        {
            var r = new Rectangle(Pointer.X - _grab.X, Pointer.Y - _grab.Y, _boxSize.X, _boxSize.Y);
            // In the bag style the held piece is drawn at 104 px centred on the pointer, ignoring
            // the grab offset.
            if (_t.Style == SequenceStyle.Bag) r = new Rectangle(Pointer.X - 52, Pointer.Y - 52, 104, 104);
            Shadow(sb, r, 8);
            DrawPiece(sb, _drag, r, false);
        }

        if (_done != null && _placed.Count == _pieces.Count && !_t.Conveyor) _done.Draw(sb, Font);
        if (_t.Style == SequenceStyle.Bag && _crushed > 0)
            sb.DrawString(Font, $"Crushed: {_crushed}", new Vector2(_bagRect.X - 10, _bagRect.Bottom + 4), Theme.Danger);
    }

    void DrawPiece(SpriteBatch sb, Piece p, Rectangle r, bool label)
    {
        var sprite = SpriteOf(p);
        if (sprite.Length > 0) Sprite(sb, sprite, r);
        else Fill(sb, r, Theme.SurfaceRaised);
        string name = _t.Items[p.Index];
        if (_books && sprite.StartsWith("book_"))
        {
            // spine sprite: label vertically
            var sr = SpriteBounds(sprite, r);
            var size = Font.MeasureString(name);
            // The text is turned a quarter turn, so its measured width has to fit the spine height
            // less 12 px, and scale is capped at 0.62. The black copy 1 px off, drawn first, acts
            // as a drop shadow.
            float scale = Math.Min(0.62f, (sr.Height - 12) / size.X);
            sb.DrawString(Font, name, new Vector2(sr.Center.X + 1, sr.Center.Y + 1), Color.Black * 0.6f, -MathF.PI / 2, size / 2, scale, SpriteEffects.None, 0);
            sb.DrawString(Font, name, sr.Center.ToVector2(), Color.White, -MathF.PI / 2, size / 2, scale, SpriteEffects.None, 0);
        }
        else if (label && (_t.Style != SequenceStyle.Burger || label))
            SmallText(sb, name, new Rectangle(r.X - 14, r.Bottom + 1, r.Width + 28, 40), Theme.Text, 0.7f, true);
    }

    void DrawBelt(SpriteBatch sb)
    {
        Fill(sb, _beltRect, new Color(60, 66, 82));
        Fill(sb, new Rectangle(_beltRect.X, _beltRect.Y, _beltRect.Width, 5), new Color(110, 118, 140));
        // Stripes move at the belt speed used in Tick, and the offset wraps every 32 px. A 900 px
        // play area moves 100 px/s, so after 1.5 s the phase is 150 mod 32 = 22.
        int phase = (int)(Elapsed * Play.Width / 9) % 32;
        for (int x = _beltRect.X - 32 + phase; x < _beltRect.Right; x += 32)
            Fill(sb, new Rectangle(Math.Max(_beltRect.X, x), _beltRect.Y + 10, Math.Min(10, _beltRect.Right - x), 6), new Color(36, 40, 52));
        sb.DrawString(Font, "Belt >", new Vector2(_beltRect.X + 4, _beltRect.Bottom + 4), Theme.TextMuted, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 0);
    }

    void DrawContainerBack(SpriteBatch sb)
    {
        // True while a held piece is over the drop zone. It lights the slot under the pointer or,
        // for bag, plate and cup, outlines the whole zone.
        bool over = _drag != null && _container.Contains(Pointer);
        switch (_t.Style)
        {
            case SequenceStyle.Bag:
                Sprite(sb, "bag_back", _bagRect, null, false);
                break;
            case SequenceStyle.Burger:
                Sprite(sb, "plate", _plateRect, null, false);
                break;
            case SequenceStyle.Cup:
                Sprite(sb, "cup", _cupRect);
                break;
            case SequenceStyle.Shelf:
            {
                int top = _slots[0].Bottom;
                // The plank spans all slots plus 8 px on each side, just under the slots' bottom
                // edge.
                Fill(sb, new Rectangle(_slots[0].X - 8, top, _slots.Sum(s => s.Width) + 16, 12), new Color(150, 106, 62));
                Fill(sb, new Rectangle(_slots[0].X - 8, top + 12, _slots.Sum(s => s.Width) + 16, 4), new Color(100, 68, 38));
                for (int i = 0; i < _slots.Length; i++)
                {
                    Outline(sb, Grow(_slots[i], -3, 0), (over && _slots[i].Contains(Pointer) ? Theme.Accent : Theme.TextMuted) * 0.55f);
                    if (_t.SlotLabels is { } lbls && i < lbls.Length && lbls[i].Length > 0)
                        SmallText(sb, lbls[i], new Rectangle(_slots[i].X, _slots[i].Y - 22, _slots[i].Width, 20), Theme.Accent, 0.8f, true);
                }
                break;
            }
            case SequenceStyle.Display:
                for (int i = 0; i < _slots.Length; i++)
                {
                    Fill(sb, _slots[i], Color.Black * 0.25f);
                    Outline(sb, _slots[i], (over && _slots[i].Contains(Pointer) ? Theme.Accent : Theme.TextMuted) * 0.6f);
                    // Display rows fall back to 1-based numbers when no label is given.
                    string label = _t.SlotLabels is { } l && i < l.Length ? l[i] : $"{i + 1}";
                    SmallText(sb, label, new Rectangle(_slots[i].X - 126, _slots[i].Center.Y - 10, 120, 24), Theme.Accent, 0.85f);
                }
                break;
        }
        if (over && _t.Style is SequenceStyle.Bag or SequenceStyle.Burger or SequenceStyle.Cup)
            Outline(sb, _container, Theme.Accent * 0.7f, 2);
    }

    /// <summary>
    /// Liquid colours for cup layers, keyed by sprite key. Apart from the lid, keys not listed here
    /// are drawn as small brown specks.
    /// </summary>
    static readonly Dictionary<string, Color> CupFill = new() {
        ["shot"] = new(90, 45, 25), ["steam_milk"] = new(250, 246, 238), ["pour_milk"] = new(250, 246, 238),
        ["hot_water"] = new(205, 176, 138), ["foam"] = new(255, 242, 220), ["ice"] = new(200, 230, 250)
    };

    void DrawPlaced(SpriteBatch sb)
    {
        for (int k = 0; k < _placed.Count; k++)
        {
            var p = _placed[k];
            switch (_t.Style)
            {
                case SequenceStyle.Bag:
                {
                    var r = PlacedRect(k);
                    if (p.Crushed)
                    {
                        // A crushed item is drawn squashed: 22 px shorter, 8 px wider and tinted
                        // red.
                        Sprite(sb, SpriteOf(p), new Rectangle(r.X - 4, r.Y + 22, r.Width + 8, r.Height - 22), new Color(255, 170, 160), false);
                    }
                    else Sprite(sb, SpriteOf(p), r);
                    break;
                }
                case SequenceStyle.Burger:
                    Sprite(sb, SpriteOf(p), PlacedRect(k), null, false);
                    break;
                case SequenceStyle.Cup:
                    DrawCupLayer(sb, k, SpriteOf(p));
                    break;
                case SequenceStyle.Shelf:
                {
                    if (k >= _slots.Length) break;
                    var s = Grow(_slots[k], -6, -4);
                    // Book spines keep their vertical label; other shelf items get their name
                    // under the box.
                    DrawPiece(sb, p, new Rectangle(s.X, s.Bottom - (_books ? 150 : 96), s.Width, _books ? 150 : 96), !_books);
                    break;
                }
                case SequenceStyle.Display:
                    if (k < _slots.Length)
                    {
                        var s = Grow(_slots[k], -6, -6);
                        Sprite(sb, SpriteOf(p), new Rectangle(s.X, s.Y, 70, s.Height));
                        SmallText(sb, _t.Items[p.Index], new Rectangle(s.X + 76, s.Center.Y - 12, s.Width - 80, 40), Theme.Text, 0.8f);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Draws placed cup piece k from its sprite key. The lid goes over the rim, a listed liquid
    /// becomes a 26 px band, and anything else becomes six fixed specks near the bottom.
    /// </summary>
    void DrawCupLayer(SpriteBatch sb, int k, string key)
    {
        if (key == "cup_lid") { Sprite(sb, key, new Rectangle(_cupRect.X + 4, _cupRect.Y - 12, _cupRect.Width - 8, 54)); return; }
        if (!CupFill.TryGetValue(key, out var color))
        {
            for (int i = 0; i < 6; i++)
                Fill(sb, new Rectangle(_cupRect.X + 50 + (i * 17) % 60, _cupRect.Bottom - 22 - (i * 7) % 10, 8, 6), new Color(80, 44, 24));
            return;
        }

        // Only earlier liquid layers raise this band, so a lid or specks take no height; the third
        // liquid sits 52 px above the first.
        int layers = _placed.Take(k).Count(q => CupFill.ContainsKey(SpriteOf(q)));
        int top = _cupRect.Bottom - 22 - layers * step;
        // The band is painted as 2 px lines going up from top, so each line can get its own width.
        for (int h = 0; h < step; h += 2)
        {
            int y = top - h;
            // The inset grows from 16% of the cup width at the rim to 26% near the bottom, so
            // bands narrow downward with the cup's taper. On a 160 px cup that is 29 px per side
            // at the top and 45 px near the bottom, counting the extra 4 px.
            float width = 0.16f + 0.1f * Math.Clamp((float)(y - _cupRect.Y) / (_cupRect.Height - 10), 0, 1);
            int x1 = _cupRect.X + (int)(_cupRect.Width * width) + 4, x2 = _cupRect.Right - (int)(_cupRect.Width * width) - 4;
            Fill(sb, new Rectangle(x1, y, x2 - x1, 2), color);
        }
    }
    /// <summary>
    /// Height of each liquid band in pixels.
    /// </summary>
    const int step = 26;

    void DrawContainerFront(SpriteBatch sb)
    {
        // The bag front sprite is drawn over the stack, so items look as if they sit inside the
        // bag.
        if (_t.Style == SequenceStyle.Bag)
            Sprite(sb, "bag_front", _bagRect, fit: false);
    }
}

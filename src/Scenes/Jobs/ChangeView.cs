/*
 * Runs a make-change job: the player drags bills and coins from a tray onto a counter, and the
 * total on the counter is scored against the task's expected change. The first Tick lays out the
 * tray, the counter and the buttons. After that, a press over a tray slot starts a drag, and a
 * release over the counter appends that slot's index to _given. Draw reads the same rectangles and
 * list, and draws nothing until Layout has run. Handing over, by button or at time-up with pieces
 * given, scores the built total and completes the job.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Jobs;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.Jobs;

/// <summary>Drag bills and coins into the till until the change is given.</summary>
public sealed class ChangeView : WorkView
{
    /// <summary>
    /// Ordered largest first, which the greedy loop in DebugScript depends on. Indices 0 to 3 are
    /// bills and 4 to 7 are coins, and Layout and Draw hard-code that split with the test i &lt; 4.
    /// Values are in cents.
    /// </summary>
    private static readonly (string Sprite, int Cents, string Label)[] Denoms =
    {
        ("bill_20", 2000, "$20"), ("bill_10", 1000, "$10"), ("bill_5", 500, "$5"), ("bill_1", 100, "$1"),
        ("coin_25", 25, "25c"), ("coin_10", 10, "10c"), ("coin_5", 5, "5c"), ("coin_1", 1, "1c"),
    };

    private readonly ChangeTask _t;
    private Rectangle _counter;
    private bool _laidOut;
    private readonly Rectangle[] _tray = new Rectangle[Denoms.Length];
    /// <summary>
    /// One Denoms index per piece dropped, in drop order. Duplicates are expected, since the same
    /// bill can be given several times.
    /// </summary>
    private readonly List<int> _given = new();
    /// <summary>
    /// Index of the held Denoms entry, or -1 when nothing is being dragged.
    /// </summary>
    private int _drag = -1;
    private Button _clear = null!;
    private Button _give = null!;

    public ChangeView(SpriteFont font, ChangeTask task)
        : base(font, task) => _t = task;

    /// <summary>
    /// Recomputed on each read. For example, pieces [2, 5, 5] give 500 + 10 + 10 = 520 cents.
    /// </summary>
    private int Built => _given.Sum(i => Denoms[i].Cents);

    /// <summary>
    /// Sets _laidOut and creates both buttons, so _clear and _give are null until the first Tick
    /// calls this.
    /// </summary>
    private void Layout()
    {
        _laidOut = true;
        Rectangle p = Play;

        // Customer at the left, counter to their right, tray along the bottom.
        _counter = new Rectangle(p.X + 250, p.Y + 6, p.Width - 250, 150);
        int ty = p.Bottom - 108;
        // Tight with small gaps, so the whole till (eight pieces) still fits the card.
        int tx = p.X + 10;
        // A bill slot takes 104 + 14 = 118 px and a coin slot 54 + 14 = 68 px, so the eight slots
        // span 730 px from the left edge. Bills start 6 px lower, so every slot ends at ty + 54.
        for (int i = 0; i < Denoms.Length; i++)
        {
            bool bill = i < 4;
            int tw = bill ? 104 : 54;
            int th = bill ? 48 : 54;
            _tray[i] = new Rectangle(tx, ty + (bill ? 6 : 0), tw, th);
            tx += tw + 14;
        }

        _clear = new Button(new Rectangle(p.Right - 380, p.Bottom - 52, 150, 46), "Clear", ButtonStyle.Secondary);
        _give = new Button(new Rectangle(p.Right - 220, p.Bottom - 52, 220, 46), "Hand over change", ButtonStyle.Primary);
    }

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();

        // A new drag starts only when nothing is held, and the first slot whose grown box holds
        // the pointer wins.
        if (Pressed && _drag < 0)
        {
            for (int i = 0; i < _tray.Length; i++)
            {
                if (!Grow(_tray[i], 4, 4).Contains(Pointer)) continue;
                _drag = i;
                AudioService.PlaySfx("ui_click", 0.35f, 0f, 0f);
                break;
            }
        }
        // Releasing off the counter drops the held piece without touching _given.
        if (Released && _drag >= 0)
        {
            // Dropping anywhere on the counter puts the piece in the change.
            if (_counter.Contains(Pointer)) { _given.Add(_drag); AudioService.PlaySfx("cash", 0.45f, 0f, 0f); }
            _drag = -1;
        }

        if (_clear.UpdateAndCheckClicked()) _given.Clear();
        // Hand is not called with an empty counter. Only TimeUp completes a job where nothing was
        // given.
        if (_give.UpdateAndCheckClicked() && _given.Count > 0) Hand();
    }

    public override System.Collections.Generic.IEnumerable<(Point position, bool isDown)> DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        // Greedy big pieces first; a wrong run adds five cents so the review shows a miss.
        int left = _t.ChangeCents + (mistakes ? 5 : 0);
        for (int i = 0; i < Denoms.Length; i++)
        {
            while (left >= Denoms[i].Cents)
            {
                foreach (var s in DragStates(_tray[i].Center, _counter.Center)) yield return s;
                left -= Denoms[i].Cents;
            }
        }
        // Ends with a tap on the hand-over button. The script reads the tray, counter and button
        // positions that Layout sets.
        foreach (var s in TapStates(_give.Bounds.Center)) yield return s;
    }

    private void Hand()
    {
        // An answer counts as exact when Score returns 1 or more for the built total.
        bool exact = _t.Score(Built) >= 1;
        Complete(_t.Score(Built), exact
            ? "Exactly right."
            : $"You gave {Money(Built)}. The correct change was {Money(_t.ChangeCents)}.");
    }

    protected override void TimeUp()
    {
        // Pieces already on the counter are scored as a hand-over. Only an empty counter gets the
        // zero score.
        if (_given.Count > 0) Hand();
        else Complete(0, "Time ran out. The correct change was " + Money(_t.ChangeCents) + ".");
    }

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        Rectangle p = Play;

        // Falls back to "customer_a" when the task names no customer.
        Sprite(sb, _t.Customer ?? "customer_a", new Rectangle(p.X + 4, p.Y + 4, 90, 100));

        // Owed/paid on their own column so 28 dollars never collides with the till below.
        Rectangle ledger = new(p.X + 100, p.Y + 6, 140, 100);
        Fill(sb, ledger, Theme.SurfaceRaised);
        Outline(sb, ledger, Theme.TextMuted * 0.7f, 1);
        SmallText(sb, "Total", new Rectangle(ledger.X + 8, ledger.Y + 6, 124, 20), Theme.TextMuted, 0.8f);
        SmallText(sb, Money(_t.OwedCents), new Rectangle(ledger.X + 8, ledger.Y + 24, 124, 24), Theme.Text, 1f);
        SmallText(sb, "Paid", new Rectangle(ledger.X + 8, ledger.Y + 52, 124, 20), Theme.TextMuted, 0.8f);
        SmallText(sb, Money(_t.PaidCents), new Rectangle(ledger.X + 8, ledger.Y + 70, 124, 24), Theme.Text, 1f);

        // Counter with the built change laid on it.
        bool hover = _drag >= 0 && _counter.Contains(Pointer);
        Fill(sb, _counter, new Color(86, 66, 48));
        Fill(sb, new Rectangle(_counter.X, _counter.Y, _counter.Width, 8), new Color(120, 92, 66));
        Outline(sb, _counter, hover ? Theme.Accent : Theme.TextMuted * 0.5f, hover ? 3 : 1);
        SmallText(sb, "Change given: " + Money(Built), new Rectangle(_counter.X + 12, _counter.Bottom - 30, 300, 24), Theme.Text, 0.95f);

        // Given pieces flow left to right from 14 px inside the counter. They wrap to a new row 40
        // px down when the next piece would pass 8 px short of the right edge. A bill advances the
        // row by 86 px and a coin by 42 px.
        int lx = _counter.X + 14;
        int ly = _counter.Y + 16;
        foreach (int idx in _given)
        {
            Point sz = idx < 4 ? new Point(80, 36) : new Point(36, 36);
            if (lx + sz.X > _counter.Right - 8) { lx = _counter.X + 14; ly += 40; }
            Sprite(sb, Denoms[idx].Sprite, new Rectangle(lx, ly, sz.X, sz.Y));
            lx += sz.X + 6;
        }

        // Tray of denominations to drag.
        for (int i = 0; i < _tray.Length; i++)
        {
            Sprite(sb, Denoms[i].Sprite, _tray[i]);
            // Label in dark text, so it reads over both the pink note and the gold coin.
            SmallText(sb, Denoms[i].Label, new Rectangle(_tray[i].X, _tray[i].Center.Y - 9,
                _tray[i].Width, 20), Color.Black * 0.75f, 0.85f, center: true);
        }
        SmallText(sb, "Drag bills and coins from here", new Rectangle(p.X + 10, p.Bottom - 126, 300, 18),
            Theme.TextMuted, 0.7f);

        // The held piece is drawn centred on the pointer, at the same size as its tray slot.
        if (_drag >= 0)
        {
            bool isBill = _drag < 4;
            Point sz = isBill ? new Point(104, 48) : new Point(54, 54);
            Rectangle held = new(Pointer.X - sz.X / 2, Pointer.Y - sz.Y / 2, sz.X, sz.Y);
            Shadow(sb, held, 6);
            Sprite(sb, Denoms[_drag].Sprite, held);
        }

        _clear.Draw(sb, Font);
        // Enabled is set here in Draw, so the button's look follows the current contents of
        // _given.
        _give.Enabled = _given.Count > 0;
        _give.Draw(sb, Font);
    }
}

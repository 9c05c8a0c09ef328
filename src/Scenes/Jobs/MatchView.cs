/*
 * Runs a sorting job where each item is dragged from a top row onto the rack it belongs on. The
 * constructor sizes the per-item and per-rack arrays from the task, and Layout fills in their
 * rectangles on the first Tick. Tick turns a press and release into a drag that either racks the
 * item or counts a wrong drop. Once every item is matched, FinishSoon is called. Finish, also
 * reached at time-up, scores correct drops against mistakes.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Jobs;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.Jobs;

/// <summary>Drag each item to the rack it belongs on.</summary>
public sealed class MatchView : WorkView
{
    private readonly MatchTask _t;
    /// <summary>
    /// Set once item i lands on its correct rack. Matched items can no longer be picked up and are
    /// drawn only on their rack.
    /// </summary>
    private readonly bool[] _matched;
    private readonly Rectangle[] _homes;
    private readonly Rectangle[] _racks;
    private readonly int[] _rackCount;
    /// <summary>
    /// Item indices per rack, in drop order. Draw lays each rack's pile out from this list.
    /// </summary>
    private readonly List<int>[] _rackItems;
    private int _drag = -1;
    /// <summary>
    /// Offset from the item's top-left corner to the pointer at grab time, so the piece does not
    /// jump under the cursor.
    /// </summary>
    private Point _grab;
    private int _correct;
    private int _mistakes;
    /// <summary>
    /// The rack to tint red and the seconds left for that tint, set to 0.5 s after each wrong drop.
    /// </summary>
    private int _wrongRack = -1;
    private float _wrongFlash;
    private bool _laidOut;

    public MatchView(SpriteFont font, MatchTask task)
        : base(font, task)
    {
        _t = task;
        _matched = new bool[task.Items.Length];
        _homes = new Rectangle[task.Items.Length];
        _racks = new Rectangle[task.Targets.Length];
        _rackCount = new int[task.Targets.Length];
        _rackItems = Enumerable.Range(0, task.Targets.Length).Select(_ => new List<int>()).ToArray();
    }

    private void Layout()
    {
        _laidOut = true;
        Rectangle p = Play;

        // Items along the top in one row.
        int n = _t.Items.Length;
        // Worked example: 800 px of width with 5 items gives slots of min(190, 156) = 156 px,
        // centred as a row. Each item is 40 px narrower than its slot and inset 20 px.
        int w = System.Math.Min(190, (p.Width - 20) / n);
        int x0 = p.X + (p.Width - w * n) / 2;
        for (int i = 0; i < n; i++)
            _homes[i] = new Rectangle(x0 + i * w + 20, p.Y + 6, w - 40, 100);

        // Racks along the bottom.
        int k = _t.Targets.Length;
        // Racks share the width with 14 px gaps. For example, 800 px with 3 racks gives (800 − 28)
        // / 3 = 257 px each.
        int rw = (p.Width - (k - 1) * 14) / k;
        for (int i = 0; i < k; i++)
            _racks[i] = new Rectangle(p.X + i * (rw + 14), p.Bottom - 150, rw, 140);
    }

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        if (_wrongFlash > 0) _wrongFlash -= (float)dt;

        if (Pressed && _drag < 0)
        {
            // Scans from the last item back, matching Draw, where later items are painted over
            // earlier ones, so the topmost piece is grabbed.
            for (int i = _homes.Length - 1; i >= 0; i--)
            {
                if (_matched[i]) continue;
                if (Grow(_homes[i], 6, 6).Contains(Pointer))
                {
                    _drag = i;
                    _grab = new Point(Pointer.X - _homes[i].X, Pointer.Y - _homes[i].Y);
                    AudioService.PlaySfx("ui_click", 0.35f, 0f, 0f);
                    break;
                }
            }
        }

        if (Released && _drag >= 0)
        {
            int item = _drag;
            // The drag is cleared before the rack test, so a drop outside every rack just returns
            // the item home with no penalty.
            _drag = -1;
            for (int r = 0; r < _racks.Length; r++)
            {
                if (!_racks[r].Contains(Pointer)) continue;
                // A wrong rack counts a mistake and leaves the item unmatched, so it can be
                // dropped again.
                if (_t.TargetOf[item] == r)
                {
                    _matched[item] = true;
                    _correct++;
                    _rackCount[r]++;
                    _rackItems[r].Add(item);
                    AudioService.PlaySfx("place", 0.5f, 0f, 0f);
                }
                else
                {
                    _mistakes++;
                    _wrongRack = r;
                    _wrongFlash = 0.5f;
                    AudioService.PlaySfx("fail", 0.4f, 0f, 0f);
                }
                break;
            }
        }

        // Called on every tick once all items are matched. An empty item list counts as all
        // matched.
        if (_matched.All(m => m)) FinishSoon(0.6);
    }

    public override System.Collections.Generic.IEnumerable<(Point position, bool isDown)> DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        for (int i = 0; i < _homes.Length; i++)
        {
            // A mistake run drops each item on the next rack, wrapping around, so every drop is
            // wrong and every item stays unmatched.
            int r = mistakes ? (_t.TargetOf[i] + 1) % _racks.Length : _t.TargetOf[i];
            foreach (var s in DragStates(_homes[i].Center, _racks[r].Center)) yield return s;
        }
    }

    protected override void Finish()
    {
        double score = _t.Score(_correct, _mistakes);
        // For example: "3 of 5 racked correctly, 1 wrong drop."
        string read = _correct == _t.Items.Length && _mistakes == 0
            ? "Every item on the right rack."
            : $"{_correct} of {_t.Items.Length} racked correctly, {_mistakes} wrong drop{(_mistakes == 1 ? "" : "s")}.";
        Complete(score, read);
    }

    protected override void TimeUp() => Finish();

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;

        for (int r = 0; r < _racks.Length; r++)
        {
            Rectangle rr = _racks[r];
            bool hover = _drag >= 0 && rr.Contains(Pointer);
            Fill(sb, rr, (_wrongFlash > 0 && _wrongRack == r ? Theme.Danger : Theme.SurfaceRaised) * 0.5f);
            Outline(sb, rr, hover ? Theme.Accent : Theme.TextMuted * 0.6f, hover ? 3 : 1);
            // A simple bar, so the sorted pile has somewhere to sit.
            Fill(sb, new Rectangle(rr.X + 10, rr.Y + 22, rr.Width - 20, 5), new Color(170, 176, 190));
            // Five hooks are spaced evenly along the bar.
            for (int i = 0; i < 5; i++)
                Fill(sb, new Rectangle(rr.X + 22 + i * (rr.Width - 44) / 5, rr.Y + 22, 3, 14), new Color(170, 176, 190));
            SmallText(sb, _t.Targets[r], new Rectangle(rr.X, rr.Bottom - 34, rr.Width, 26), Theme.Text, 0.95f, center: true);

            for (int i = 0; i < _rackItems[r].Count; i++)
            {
                int it = _rackItems[r][i];
                Color tintC = _t.Tints is { } tt ? new Color(tt[it].Item1, tt[it].Item2, tt[it].Item3) : Color.White;
                // Racked items step 46 px but are 56 px wide, so each overlaps the previous one by
                // 10 px.
                Sprite(sb, _t.Sprites[it], new Rectangle(rr.X + 14 + i * 46, rr.Y + 36, 56, 64), tintC);
            }
        }

        for (int i = 0; i < _homes.Length; i++)
        {
            // Matched items stay sorted, so the rack is the only trace: no double draw.
            if (_matched[i]) continue;
            // The dragged item follows the pointer minus the grab offset and keeps its home size.
            Rectangle r = i == _drag
                ? new Rectangle(Pointer.X - _grab.X, Pointer.Y - _grab.Y, _homes[i].Width, _homes[i].Height)
                : _homes[i];
            if (i == _drag) Shadow(sb, r, 8);
            Color tintC = _t.Tints is { } tt ? new Color(tt[i].Item1, tt[i].Item2, tt[i].Item3) : Color.White;
            Sprite(sb, _t.Sprites[i], r, tintC);
            // Name under each piece, so "match the most to the least" is readable at a glance.
            SmallText(sb, _t.Items[i], new Rectangle(r.X - 20, r.Bottom + 2, r.Width + 40, 40),
                Theme.Text, 0.75f, center: true);
        }
    }
}

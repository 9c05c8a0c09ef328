/*
 * Runs a multiple-choice job: each option becomes a full-width row, and a press on a row completes
 * the job with the task's score for that index. The first Tick builds the rows, sizing each from
 * its wrapped text and an optional sprite. Tick and Draw then share _rects and the hover index
 * that Tick computes. Rows stack below an optional money display and to the right of an optional
 * customer sprite.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Jobs;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.Jobs;

/// <summary>Answer by picking one of the options.</summary>
public sealed class ChoiceView : WorkView
{
    private readonly ChoiceTask _t;
    /// <summary>
    /// Empty until Layout runs, so hover checks and Draw find nothing before the first Tick.
    /// </summary>
    private Rectangle[] _rects = Array.Empty<Rectangle>();
    private int _hover = -1;
    private bool _laidOut;

    public ChoiceView(SpriteFont font, ChoiceTask task) : base(font, task) => _t = task;

    /// <summary>
    /// Reserves 110 px at the top for the money display when the task has one.
    /// </summary>
    private int OptionsTop => Play.Y + (_t.Show != null ? 110 : 0);

    private void Layout()
    {
        _laidOut = true;
        Rectangle p = Play;
        // Rows are indented 130 px when a customer sprite is drawn at the left.
        int x = p.X + (_t.Customer != null ? 130 : 0);
        int w = p.Right - x;
        var list = new List<Rectangle>();
        int y = OptionsTop + 4;
        for (int i = 0; i < _t.Options.Length; i++)
        {
            int textW = w - 40 - (_t.OptionSprites?[i] != null ? 60 : 0);
            // Height follows the wrapped text, so a long outcome is never cut off.
            int lines = Font == null ? 1 : TextWrap.Lines(Font, _t.Options[i], textW).Count;
            int lineH = (Font?.LineSpacing ?? 20) + 4;
            // Worked example: three wrapped lines at a line spacing of 20 give 3 × 24 + 16 = 88
            // px. A single-line option with a sprite gets max(60, 40) = 60 px. With no font, a
            // line height of 24 is used.
            int h = System.Math.Max(_t.OptionSprites?[i] != null ? 60 : 46, lines * lineH + 16);
            list.Add(new Rectangle(x, y, w, h));
            y += h + 8;
        }
        _rects = list.ToArray();
    }

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        // Reset every tick, so moving off all rows clears the highlight.
        _hover = -1;
        for (int i = 0; i < _rects.Length; i++)
            if (_rects[i].Contains(Pointer)) _hover = i;

        // A single press picks and completes at once; there is no confirm step.
        if (Pressed && _hover >= 0)
        {
            bool ok = _hover == _t.Correct;
            Complete(_t.Score(_hover), ok ? "Correct." : "Not quite. Best answer: " + _t.Options[_t.Correct]);
        }
    }

    public override System.Collections.Generic.IEnumerable<(Point position, bool isDown)> DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        // A mistake run picks the next option, wrapping from the last to the first. With only one
        // option the pick wraps back to the correct answer.
        int pick = mistakes ? (_t.Correct + 1) % _rects.Length : _t.Correct;
        foreach (var s in TapStates(_rects[pick].Center)) yield return s;
    }

    protected override void TimeUp() =>
        Complete(0, "Time ran out. Best answer: " + _t.Options[_t.Correct]);

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        Rectangle p = Play;

        if (_t.Customer is { } cust)
            Sprite(sb, cust, new Rectangle(p.X + 8, p.Y + 6, 108, 120));

        // Each Show entry pairs a sprite name with a count. At most six copies are drawn, each 4
        // px right and 3 px up from the last, but the label shows the full count. Entries whose
        // name starts with "bill" take 130 px of width and all others 90 px.
        if (_t.Show is { } show)
        {
            int ox = p.X + (_t.Customer != null ? 140 : 8);
            // Show the money drawn, the notes fanned and the coins stacked.
            foreach (var (prefix, amt) in show)
            {
                bool bill = prefix.StartsWith("bill");
                int shown = Math.Min(amt, 6);
                for (int i = 0; i < shown; i++)
                    Sprite(sb, prefix, new Rectangle(ox + i * 4, p.Y + 14 - i * 3 + 12,
                        bill ? 100 : 60, bill ? 46 : 60));
                SmallText(sb, "x " + amt, new Rectangle(ox, p.Y + 72, bill ? 110 : 70, 22), Theme.Text, 0.95f, center: true);
                ox += bill ? 130 : 90;
            }
        }

        for (int i = 0; i < _rects.Length; i++)
        {
            Rectangle r = _rects[i];
            // The hovered row is brightened by a factor of 1.5.
            Color fill = i == _hover ? Theme.Multiply(Theme.SurfaceRaised, 1.5f) : Theme.SurfaceRaised;
            // Painted buttons, so an answer reads as the same button you can press.
            if (!UiSkin.DrawSliced(sb, "btn_small", r, fill))
                Fill(sb, r, fill);
            int tx = r.X + 18;
            var sprite = _t.OptionSprites?[i];
            if (sprite != null)
            {
                // Cash as cash, a cheque as a cheque, the answer looking like itself.
                Sprite(sb, sprite, new Rectangle(r.X + 8, r.Y + 4, 50, r.Height - 8));
                // Text shifts right by a further 56 px to clear the option's sprite.
                tx += 56;
            }
            // The label wraps and grows the card rather than running off it.
            TextWrap.Draw(sb, Font, _t.Options[i], tx, r.Y + 10, r.Right - tx - 12, Theme.Text, 4);
        }
    }
}

using WelneLia.Core.Finance;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

/// <summary>
/// A few short, safe scam-awareness cards, no stakes: read the message, pick what you would do,
/// then see whether that was the wise move and why.
///
/// This is text and judgement only - nobody collects details, and there is no deceptive UI of any
/// kind. The wrong answers are mistakes that look reasonable, each followed by the plain reason
/// they are risky.
/// </summary>
public class ScamScenarioScreen : GameScreen
{
    /// <summary>
    /// RoundSize is an upper bound; the display uses _round.Count, so a round can hold fewer cards
    /// than this.
    /// </summary>
    private const int RoundSize = 3;

    private SpriteFont _font = null!;
    /// <summary>
    /// Buttons are kept by id across frames so each one keeps its own state even though it is
    /// rebuilt every Update.
    /// </summary>
    private readonly Dictionary<string, Button> _buttons = new();
    /// <summary>Recorded during Update so it can be shown during Draw.</summary>
    private readonly List<Action<SpriteBatch>> _draw = new();

    private List<ScamScenario> _round = new();
    private int _index;
    private ScamChoice? _picked;
    private int _correct;
    private bool _finished;

    private static Rectangle PanelBounds => Layout.Panel(1000, 620, 50, 40);

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        // The finance area theme is set for this screen and put back to the default on unload.
        Theme.Area = UiArea.Finance;
        _round = ScamScenarios.Pick(GameState.Instance.Save.Finance, RoundSize, new Random());
    }

    public override void UnloadContent() => Theme.Area = UiArea.Default;

    /// <summary>
    /// Updates the button now and queues its drawing for <see cref="Draw"/>, so everything is
    /// painted in the order it was laid out.
    /// </summary>
    private bool Btn(string id, string text, Rectangle r,
        ButtonStyle style = ButtonStyle.Primary)
    {
        if (!_buttons.TryGetValue(id, out var b)) _buttons[id] = b = new Button(r, text);
        b.Bounds = r;
        b.Text = text;
        b.Style = style;
        var clicked = b.UpdateAndCheckClicked();
        _draw.Add(sb => b.Draw(sb, _font));
        return clicked;
    }

    private int Wrapped(string text, int x, int y, int width, Color color)
    {
        var lines = TextWrap.Lines(_font, text, width);
        _draw.Add(sb => TextWrap.Draw(sb, _font, text, x, y, width, color, lineSpacing: 4));
        // This returns the height the text will take, so the caller can move its cursor before the
        // queued draw actually runs.
        return lines.Count * (_font.LineSpacing + 4);
    }

    public override void Update(GameTime gameTime)
    {
        var save = GameState.Instance.Save;
        // Draw only replays what the last Update queued, so the list is cleared first to keep the
        // previous frame's items out.
        _draw.Clear();
        // Re-laid out every frame, top-down from a running cursor.
        var panel = PanelBounds;
        var x = panel.X + 36;
        var width = panel.Width - 72;

        _draw.Add(sb => sb.DrawString(_font, "Fraud awareness desk",
            new Vector2(x, panel.Y + 26), Theme.Text));
        if (Btn("close", _finished ? "Done" : "Leave",
                new Rectangle(panel.Right - 36 - 130, panel.Y + 20, 130, 40), ButtonStyle.Secondary))
        { GameState.Instance.SaveToDisk(); Screens.Pop(); return; }

        if (_finished)
        {
            var score = $"You made the safe choice {_correct} out of {_round.Count} times.\n\n" +
                        "Remember: slow down, check with the real person or company using a number you already " +
                        "trust, never pay to receive money, and never send a PIN, a password or gift card codes.";
            Wrapped(score, x, panel.Y + 100, width, Theme.Text);
            return;
        }

        // This assumes Pick returned at least one scenario; an empty round would make this index
        // fail.
        var scenario = _round[_index];
        _draw.Add(sb => sb.DrawString(_font, $"Message {_index + 1} of {_round.Count}",
            new Vector2(x, panel.Y + 26 + _font.LineSpacing + 6), Theme.TextMuted));

        var card = new Rectangle(x, panel.Y + 96, width, 150);
        _draw.Add(sb =>
        {
            sb.Draw(Pixel.Get(sb.GraphicsDevice), card, Theme.SurfaceRaised);
            sb.DrawString(_font, scenario.Channel + " from " + scenario.From,
                new Vector2(card.X + 16, card.Y + 12), Theme.TextMuted);
        });
        Wrapped(scenario.Message, card.X + 16, card.Y + 14 + _font.LineSpacing + 8, card.Width - 32, Theme.Text);

        var y = card.Bottom + 18;
        if (_picked is null)
        {
            // The lambda captures a copy of y, because y keeps changing after the draw is queued.
            var askY = y;
            _draw.Add(sb => sb.DrawString(_font, "What do you do?",
                new Vector2(x, askY), Theme.Text));
            y += _font.LineSpacing + 10;

            for (var i = 0; i < scenario.Choices.Length; i++)
            {
                var choice = scenario.Choices[i];
                // Sized to the wrapped text plus its padding, so a longer answer fits without
                // spilling under the next button or out of the card.
                var answerLines = TextWrap.Lines(_font, choice.Text, width - 40);
                var rowHeight = Math.Max(46, answerLines.Count * (_font.LineSpacing + 4) + 16);
                var r = new Rectangle(x, y, width, rowHeight);
                // The button has no label of its own; the wrapped answer text is queued after it
                // so it is painted on top.
                var clicked = Btn("c" + i, "", r, ButtonStyle.Secondary);
                Wrapped(choice.Text, r.X + 18, r.Y + 10, r.Width - 36, Theme.Text);
                // Each answer is recorded and scored once, because after a pick the choice buttons
                // are no longer laid out.
                if (clicked) { _picked = choice; ScamScenarios.Record(save.Finance, scenario, choice); if (choice.Safe) _correct++; }
                y += rowHeight + 8;
            }
        }
        else
        {
            var good = _picked.Safe;
            var verdictY = y;
            _draw.Add(sb => sb.DrawString(_font, good ? "Safe choice" : "That was risky",
                new Vector2(x, verdictY), good ? Theme.Success : Theme.Danger));
            y += _font.LineSpacing + 8;
            Wrapped("You chose: " + _picked.Text, x, y, width, Theme.TextMuted);
            // This re-measures the same text Wrapped already measured, adding the same line pitch
            // plus an 8-pixel gap.
            y += TextWrap.Lines(_font, "You chose: " + _picked.Text, width).Count * (_font.LineSpacing + 4) + 8;
            Wrapped(_picked.Explanation, x, y, width, Theme.Text);

            var lastOne = _index == _round.Count - 1;
            if (Btn("next", lastOne ? "Finish" : "Next message",
                    new Rectangle(panel.Right - 36 - 200, panel.Bottom - 70, 200, 44)))
            {
                // Game time moves on by 30 minutes only once, when the whole round is finished.
                if (lastOne) { _finished = true; GameState.Instance.Clock.AdvanceGameMinutes(30); }
                else { _index++; _picked = null; }
            }
        }
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();
        UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
        foreach (var action in _draw) action(spriteBatch);
        spriteBatch.End();
    }
}

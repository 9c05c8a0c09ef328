/*
 * Base for immediate-mode panels whose widgets are described again on every frame. A subclass
 * calls BeginFrame and then the layout helpers; each helper queues a drawing closure, and Btn also
 * checks for a click right away and returns the result. Draw clears the screen, draws the panel
 * background and replays the queue in order, so later items draw on top. Buttons are kept by id
 * between frames, so each one keeps its own state while its bounds and text are refreshed on every
 * call.
 */
using System.Collections.Generic;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.Finance;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// Shared plumbing for the app-shell surfaces (Home tiles, Subsidies, the bank),
    /// which are panels of widgets laid out once each frame.
    /// </summary>
    public abstract class ImmediateScreen : GameScreen
    {
        /// <summary>
        /// Keyed by id, so a given id always maps to the same Button, and two widgets sharing an id
        /// would share one Button.
        /// </summary>
        private readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>();
        /// <summary>
        /// Only BeginFrame empties this list, so skipping it makes the queued items pile up and
        /// draw again every frame.
        /// </summary>
        private readonly List<System.Action<SpriteBatch>> _draw = new List<System.Action<SpriteBatch>>();
        protected SpriteFont Font;
        protected string Message = "";
        protected bool MessageGood = true;

        /// <summary>The shell surface this screen belongs to; its environment tint loads
        /// for the screen's lifetime.</summary>
        protected abstract UiArea Area { get; }

        protected static Rectangle PanelBounds => Layout.Panel(1040, 640);

        protected void BeginFrame() => _draw.Clear();

        protected void AddDraw(System.Action<SpriteBatch> draw) => _draw.Add(draw);

        protected virtual void OnLoaded() { }

        public override void LoadContent()
        {
            Font = Content.Load<SpriteFont>("Fonts/DebugFont");
            // Sets the shared theme area for as long as this screen is loaded, and UnloadContent
            // puts it back to Default.
            Theme.Area = Area;
            OnLoaded();
        }

        public override void UnloadContent() => Theme.Area = UiArea.Default;

        protected bool Btn(string id, string text, Rectangle r,
            ButtonStyle style = ButtonStyle.Primary, bool enabled = true)
        {
            if (!_buttons.TryGetValue(id, out Button button))
            {
                button = _buttons[id] = new Button(r, text);
            }
            button.Bounds = r;
            button.Text = text;
            button.Style = style;
            button.Enabled = enabled;
            // The click is tested while laying out, before anything is drawn, using the current
            // input state.
            bool clicked = button.UpdateAndCheckClicked();
            _draw.Add(sb => button.Draw(sb, Font));
            return clicked;
        }

        /// <summary>Shows a set of promotional links as a left-to-right row of buttons
        /// starting at (x, y). <paramref name="width"/> is the row's total span; the buttons
        /// split it evenly. Opens in the browser (PlatformBridge).</summary>
        protected void PromoRow(string idPrefix, IReadOnlyList<Promo> promos, int x, int y, int width, int height = 48,
            ButtonStyle style = ButtonStyle.Secondary)
        {
            if (promos.Count == 0) return;
            // Each slot is the even share of the width after 10-pixel gaps, capped at 340. For
            // example, 3 promos across 700 pixels give (700 - 20) / 3 = 226 pixels each, placed at
            // x, x + 236 and x + 472.
            int slot = System.Math.Min(340, (width - 10 * (promos.Count - 1)) / promos.Count);
            for (int i = 0; i < promos.Count; i++)
            {
                if (Btn(idPrefix + promos[i].Id, promos[i].Button,
                        new Rectangle(x + i * (slot + 10), y, slot, height), style))
                {
                    PlatformBridge.OpenUrl(promos[i].Url);
                }
            }
        }

        protected void Text(string text, int x, int y, Color? color = null)
        {
            _draw.Add(sb =>
            {
                sb.DrawString(Font, text, new Vector2(x, y), color ?? Theme.Text);
                LayoutAudit.Text(Font, text, x, y);
            });
        }

        protected void TextItalic(string text, int x, int y, Color color)
        {
            _draw.Add(sb =>
            {
                int bottom = y + Font.LineSpacing;
                Matrix italic = Matrix.Identity;
                // This shear moves each point right by 0.2 times its distance above the text's
                // bottom edge. The bottom edge stays in place and the top of the glyphs leans
                // right by 0.2 times LineSpacing.
                italic.M21 = -0.2f;
                italic.M41 = 0.2f * bottom;
                // The running batch is ended so that a new one can start with the shear transform.
                // A plain Begin afterwards keeps the later queued items and the End in Draw
                // paired.
                sb.End();
                sb.Begin(SpriteSortMode.Deferred, null, null, null, null, null, italic);
                sb.DrawString(Font, text, new Vector2(x, y), color);
                sb.End();
                sb.Begin();
            });
        }

        protected void TextRight(string text, int right, int y, Color color)
            => Text(text, right - (int)Font.MeasureString(text).X, y, color);

        protected int Wrapped(string text, int x, int y, int width, Color? color = null)
        {
            const int gap = 4;
            var lines = TextWrap.Lines(Font, text, width);
            _draw.Add(sb => TextWrap.Draw(sb, Font, text, x, y, width, color ?? Theme.Text, gap));
            // The returned height is the line count times (LineSpacing + 4). For example, 3 lines
            // with a spacing of 20 give 72 pixels.
            return lines.Count * (Font.LineSpacing + gap);
        }

        protected void Card(Rectangle r, bool highlight = false, bool danger = false)
        {
            // If both flags are set, danger wins over highlight.
            Color tint = danger ? Theme.Multiply(Theme.Danger, 0.55f)
                       : highlight ? Theme.Accent : Theme.SurfaceRaised;
            _draw.Add(sb =>
            {
                // Falls back to a flat rectangle whenever the sliced skin is not drawn.
                if (!UiSkin.DrawSliced(sb, "btn_small", r, tint))
                {
                    sb.Draw(Pixel.Get(sb.GraphicsDevice), r, tint);
                }
            });
        }

        protected void Bar(Rectangle r, float fraction, Color fill)
        {
            // The fraction is clamped once, when the bar is queued, so the closure only ever sees
            // values from 0 to 1.
            fraction = MathHelper.Clamp(fraction, 0f, 1f);
            _draw.Add(sb =>
            {
                var px = Pixel.Get(sb.GraphicsDevice);
                sb.Draw(px, r, Theme.Background);
                if (fraction > 0)
                {
                    // Any nonzero fill is at least 2 pixels wide. For example, a width of 300 at
                    // 0.004 gives 1 pixel, which is raised to 2.
                    sb.Draw(px, new Rectangle(r.X, r.Y, System.Math.Max(2, (int)(r.Width * fraction)), r.Height), fill);
                }
            });
        }

        protected void Say(BankResult r) { Message = r.Message; MessageGood = r.Ok; }

        protected void Say(string text, bool positive = true) { Message = text; MessageGood = positive; }

        /// <summary>Standard screen chrome on <see cref="PanelBounds"/>: title, subtitle and a
        /// Back button that saves and returns to the previous screen.</summary>
        protected bool Frame(string title, string subtitle)
        {
            Rectangle panel = PanelBounds;
            Text(title, panel.X + 30, panel.Y + 24, Theme.Text);
            Text(subtitle, panel.X + 30, panel.Y + 24 + Font.LineSpacing + 4, Theme.TextMuted);

            if (Btn("back", "Back", new Rectangle(panel.Right - 30 - 130, panel.Y + 20, 130, 40), ButtonStyle.Secondary))
            {
                // The save is written before the pop. Returning false tells the caller that this
                // screen has just left, so it can stop laying out.
                GameState.Instance.SaveToDisk();
                Screens.Pop();
                return false;
            }
            return true;
        }

        protected void MessageLine()
        {
            Rectangle panel = PanelBounds;
            if (Message.Length > 0)
            {
                // The message is wrapped to the panel's inner width and starts 50 pixels above the
                // panel's bottom edge.
                Wrapped(Message, panel.X + 30, panel.Bottom - 50, panel.Width - 60,
                    MessageGood ? Theme.Success : Theme.Warning);
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            GraphicsDevice.Clear(Theme.Background);

            spriteBatch.Begin();
            UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
            foreach (var draw in _draw)
            {
                draw(spriteBatch);
            }
            spriteBatch.End();
        }
    }
}

/*
 * Tracks hover and press state of a clickable rectangle from the shared pointer each frame,
 * reports a click only when a press both started and ended over the button, plays a click sound on
 * that click, and draws a style-coloured background with centred text. Draw shows the hover and
 * pressed state left by the most recent UpdateAndCheckClicked call, so that call has to run first
 * in a frame for the visuals to be current.
 */
using System;
using WelneLia.Core.Audio;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.UI
{
    /// <summary>
    /// Clickable button rectangle on the shared logical canvas.
    /// Reusable for menus, victory, defeat, and pause overlays.
    /// </summary>
    public class Button
    {
        public Rectangle Bounds;
        public string Text;
        public ButtonStyle Style;

        private bool _wasPressed;
        private bool _pressStartedInside;
        private bool _hovered;
        private bool _pressed;

        /// <summary>Disabled buttons do not click and render greyed out.</summary>
        public bool Enabled = true;

        public Button(Rectangle bounds, string text)
        {
            Bounds = bounds;
            Text = text;
        }

        public Button(Rectangle bounds, string text, ButtonStyle style) : this(bounds, text)
        {
            Style = style;
        }

        /// <summary>Interactive target: at least 44px preserved across responsive scaling.</summary>
        private Rectangle HitBounds
        {
            get
            {
                // Each axis is grown only when the button is smaller than Theme.MinTouchTarget, by
                // half the shortfall per side. With a target of 44, a 110x38 button gets extra (0,
                // 3), and Inflate makes the hit area 110x44. An odd shortfall such as 7 rounds
                // down to 3 per side, which gives 43.
                Point extra = new Point(Math.Max(0, Theme.MinTouchTarget - Bounds.Width) / 2, Math.Max(0, Theme.MinTouchTarget - Bounds.Height) / 2);
                Rectangle hit = Bounds;
                hit.Inflate(extra.X, extra.Y);
                return hit;
            }
        }

        /// <summary>Updates hover/press state from logical mouse input and reports a completed click.</summary>
        public bool UpdateAndCheckClicked()
        {
            MouseState mouse = PointerInput.GetState();
            bool leftDown = mouse.LeftButton == ButtonState.Pressed;

            if (!Enabled)
            {
                // The held state is still recorded while disabled, so a press that began while
                // disabled is not treated as a fresh press edge once the button is enabled.
                _wasPressed = leftDown;
                _hovered = false;
                _pressed = false;
                return false;
            }

            Rectangle hit = HitBounds;
            bool overButton = hit.Contains(mouse.Position);
            // In touch mode there is no resting pointer, so hover is never shown.
            _hovered = overButton && !PointerInput.IsTouchMode;

            // Inside-ness is captured only on the frame the press begins, so sliding onto the
            // button while already holding cannot start a click.
            if (leftDown && !_wasPressed)
            {
                _pressStartedInside = overButton;
            }

            // Dragging off the button while holding clears the pressed look, and dragging back
            // restores it, because the press origin is remembered.
            _pressed = leftDown && _pressStartedInside && overButton;

            // A click fires only on the release frame, and only if the press began inside and the
            // pointer is still inside. Releasing elsewhere cancels the click.
            bool clicked = !leftDown && _wasPressed && _pressStartedInside && overButton;

            if (!leftDown)
            {
                _pressStartedInside = false;
            }

            _wasPressed = leftDown;

            if (clicked)
            {
                AudioService.PlaySfx("ui_click", 0.8f, 0f, 0f);
            }

            return clicked;
        }

        public void Draw(SpriteBatch spriteBatch, SpriteFont font)
        {
            Color baseColor = Style switch
            {
                ButtonStyle.Secondary => Theme.SurfaceRaised,
                ButtonStyle.Danger => Theme.Danger,
                _ => Theme.Accent,
            };

            // Disabled takes precedence over pressed, and pressed takes precedence over hovered.
            // Pressed darkens the base colour to 78% and hover brightens it by 15%.
            Color backColor = !Enabled ? Theme.Disabled
                : _pressed ? Theme.Multiply(baseColor, 0.78f)
                : _hovered ? Theme.Multiply(baseColor, 1.15f) : baseColor;

            // A flat one-pixel fill over Bounds is used whenever the sliced skin draw reports
            // false.
            if (!UiSkin.DrawSliced(spriteBatch, Bounds.Height >= 44 ? "btn_round" : "btn_small", Bounds, backColor))
            {
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), Bounds, backColor);
            }

            LayoutAudit.Button(Bounds, Text);

            Color textColor = Enabled ? Theme.Text : Theme.TextMuted;
            Vector2 textSize = font.MeasureString(Text);
            // The label is centred in Bounds, not in the enlarged hit area, and drops 1px while
            // pressed.
            Vector2 textPos = new Vector2(
                Bounds.X + (Bounds.Width - textSize.X) / 2f,
                Bounds.Y + (Bounds.Height - textSize.Y) / 2f + (_pressed ? 1 : 0));

            spriteBatch.DrawString(font, Text, textPos, textColor);
        }
    }
}

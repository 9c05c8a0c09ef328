using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.Input;
namespace WelneLia.Core.UI;

/// <summary>Horizontal drag slider for a 0..1 value.</summary>
public class Slider
{
    public Slider(Rectangle bounds, float value)
    {
        Bounds = bounds;
        Value = MathHelper.Clamp(value, 0f, 1f);
    }

    public Rectangle Bounds;
    public float Value;
    private bool _dragging;
    private bool _previousPressed;

    /// <summary>Updates drag state; returns true if Value changed. `released` is true on the
    /// tick the pointer is let go after dragging, so the caller can persist the final value.</summary>
    public bool Update(out bool released)
    {
        released = false;
        MouseState mouse = PointerInput.GetState();
        bool pressed = mouse.LeftButton == ButtonState.Pressed;

        // The slider track is thin and is drawn vertically centered in Bounds, so a finger has to be
        // able to grab the slider above or below its visible track, not only its exact row.
        Rectangle grippableBounds = Bounds;
        // With the 44px minimum touch target, a 28px-high slider grows by 8px above and below; a
        // slider already taller gets no vertical growth.
        int verticalSpare = Math.Max(0, (Theme.MinTouchTarget - Bounds.Height) / 2);
        grippableBounds.Inflate(10, verticalSpare);
        // Grabbing only starts on the press edge, so a press that began elsewhere and slides onto
        // the slider never starts a drag.
        if (pressed && !_previousPressed && grippableBounds.Contains(mouse.Position))
        {
            _dragging = true;
        }

        bool changed = false;
        if (_dragging && pressed)
        {
            // The value follows the pointer's x even outside the grip area once dragging, clamped
            // so 0 and 1 are reachable by overshooting either end.
            float newValue = MathHelper.Clamp((float)(mouse.Position.X - Bounds.X) / Bounds.Width, 0f, 1f);
            // Sub-pixel jitter below this threshold is ignored so callers are not told of a change
            // every tick while the finger rests.
            if (Math.Abs(newValue - Value) > 0.0005f)
            {
                Value = newValue;
                changed = true;
            }
        }

        // Release is reported once, on the first tick the button is up after a drag, even if the
        // value never changed.
        if (_dragging && !pressed)
        {
            _dragging = false;
            released = true;
        }

        _previousPressed = pressed;
        return changed;
    }

    public void Draw(SpriteBatch spriteBatch)
    {
        Rectangle track = new Rectangle(Bounds.X, Bounds.Center.Y - 7, Bounds.Width, 14);
        if (!UiSkin.DrawSliced(spriteBatch, "bar1_track", track, Theme.Multiply(Theme.Background, 1.4f)))
        {
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), track, Theme.Background);
        }

        int fillWidth = (int)(Bounds.Width * Value);
        // Fills of 12px or less are drawn as a plain rectangle, below which the sliced fill art is
        // not used.
        if (fillWidth > 12)
        {
            UiSkin.DrawSliced(spriteBatch, "bar1_fill",
                new Rectangle(track.X, track.Y, fillWidth, track.Height), Theme.Accent);
        }
        else if (fillWidth > 0)
        {
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(track.X, track.Y, fillWidth, track.Height), Theme.Accent);
        }

        // The knob is centred on the fill's end, so at 0 or 1 it overhangs the bounds by 10px on
        // that side.
        Rectangle knob = new Rectangle(Bounds.X + fillWidth - 10,
            Bounds.Center.Y - 14, 20, 28);
        Color knobColor = _dragging ? Theme.Multiply(Theme.Accent, 1.25f) : Theme.Text;
        if (!UiSkin.DrawSliced(spriteBatch, "btn_small", knob, knobColor))
        {
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), knob, knobColor);
        }
    }
}

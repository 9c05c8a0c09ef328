using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace WelneLia.Core.UI
{
    /// <summary>
    /// A reusable color picker widget: a 2D hue wheel + a brightness slider.
    ///
    /// At startup a 128x128 wheel texture is baked pixel-by-pixel by converting the
    /// polar position (angle = hue, distance from center = saturation) into RGB via HSV.
    /// Pixels outside the circle are left fully transparent.
    ///
    /// Color = HsvToRgb(hue, saturation, value). Hue is stored as a 0..1 fraction (not degrees)
    /// to avoid redundant degree/radian conversions during conversion and rendering.
    /// </summary>
    public class ColorWheel
    {
        private const int WheelDiameter = 128;
        private const int SliderWidth = 24;
        private const int SliderGap = 12;
        private readonly Texture2D _wheelTexture;
        private readonly Rectangle _wheelBounds;
        private readonly Rectangle _sliderBounds;

        // Internal state (hue/saturation from the wheel; value = brightness from the slider)
        private float _hue;
        private float _saturation;
        private float _value = 1f;

        private bool _draggingWheel;
        private bool _draggingSlider;

        /// <summary>The current resolved color (hue + saturation from wheel, value from slider).</summary>
        public Color SelectedColor => ToColor(HsvToRgb(_hue, _saturation, _value));

        /// <param name="initialColor">Seeds hue/saturation/value from a known RGB color (e.g., decoded hex).</param>
        public ColorWheel(GraphicsDevice graphicsDevice, Point topLeft, Color initialColor)
        {
            _wheelBounds = new Rectangle(topLeft.X, topLeft.Y, WheelDiameter, WheelDiameter);
            _sliderBounds = new Rectangle(topLeft.X + WheelDiameter + SliderGap, topLeft.Y, SliderWidth, WheelDiameter);
            _wheelTexture = BuildWheelTexture(graphicsDevice);
            RgbToHsv(initialColor, out _hue, out _saturation, out _value);
        }

        /// <summary>
        /// Bakes the hue/saturation wheel texture (value is fixed at 1.0; brightness is the
        /// vertical slider's job). Transparent outside the circle.
        /// </summary>
        private static Texture2D BuildWheelTexture(GraphicsDevice graphicsDevice)
        {
            Texture2D texture = new Texture2D(graphicsDevice, WheelDiameter, WheelDiameter);
            Color[] pixels = new Color[WheelDiameter * WheelDiameter];

            // The centre sits between pixels: 63.5 for 128 px, so the wheel is symmetric. The
            // radius of 64 reaches the outer pixel edges.
            float center = (WheelDiameter - 1) / 2f;
            float radius = WheelDiameter / 2f;

            for (int y = 0; y < WheelDiameter; y++)
            {
                for (int x = 0; x < WheelDiameter; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float distance = MathF.Sqrt(dx * dx + dy * dy);

                    if (distance > radius)
                    {
                        pixels[y * WheelDiameter + x] = Color.Transparent;
                        continue;
                    }

                    // Hue: 0 at the left side, increasing clockwise on screen. Normalize atan2's
                    // -pi..pi range into 0..1, then convert to RGB at full brightness.
                    float hue = (MathF.Atan2(dy, dx) + MathF.PI) / (2f * MathF.PI);
                    // The clamp holds saturation at 1 for edge pixels whose distance is only just
                    // within the radius.
                    float saturation = MathHelper.Clamp(distance / radius, 0f, 1f);
                    pixels[y * WheelDiameter + x] = ToColor(HsvToRgb(hue, saturation, 1f));
                }
            }

            texture.SetData(pixels);
            return texture;
        }
        
        /// <summary>
        /// Call every frame. Returns true on the frame the color value actually changed.
        /// Drag state is captured on press and released on button-up, so dragging off the
        /// widget's edge keeps tracking until release (standard color-picker feel).
        /// </summary>
        public bool Update()
        {
            MouseState mouse = PointerInput.GetState();
            bool leftDown = mouse.LeftButton == ButtonState.Pressed;

            // Releasing the button always ends both drags. Returns false, so no change is reported
            // on release.
            if (!leftDown)
            {
                _draggingWheel = false;
                _draggingSlider = false;
                return false;
            }

            // The target is chosen only when a press begins. A press that starts outside both
            // areas does nothing until release, even if it moves onto the widget.
            if (!_draggingWheel && !_draggingSlider)
            {
                if (_wheelBounds.Contains(mouse.Position)) _draggingWheel = true;
                else if (_sliderBounds.Contains(mouse.Position)) _draggingSlider = true;
                else return false;
            }

            if (_draggingWheel)
            {
                // Uses the geometric centre (64 from the edge), not the texture's 63.5 pixel
                // centre, so picks can be half a pixel off the baked colours.
                Vector2 center = new Vector2(_wheelBounds.X + WheelDiameter / 2f, _wheelBounds.Y + WheelDiameter / 2f);
                Vector2 offset = mouse.Position.ToVector2() - center;
                float maxDistance = WheelDiameter / 2f;
                // Clamping the distance lets a drag past the rim keep changing the hue at full
                // saturation.
                float distance = MathHelper.Clamp(offset.Length(), 0f, maxDistance);
                _hue = (MathF.Atan2(offset.Y, offset.X) + MathF.PI) / (2f * MathF.PI);
                _saturation = distance / maxDistance;
                // Reports a change on every frame of a drag, even when the pointer has not moved.
                return true;
            }

            if (_draggingSlider)
            {
                float relative = (float)(mouse.Position.Y - _sliderBounds.Y) / _sliderBounds.Height;
                // The top of the slider is full brightness (1) and the bottom is 0. A pointer
                // above or below the slider clamps to those ends.
                _value = 1f - MathHelper.Clamp(relative, 0f, 1f);
                return true;
            }

            return false;
        }
        
        /// <summary>Draws the wheel, its selection marker and the brightness slider.</summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_wheelTexture, _wheelBounds, Color.White);

            // Marker at the selected hue/saturation point on the wheel.
            Vector2 center = new Vector2(_wheelBounds.X + WheelDiameter / 2f, _wheelBounds.Y + WheelDiameter / 2f);
            // Inverts the hue formula: hue 0 maps to angle -pi, which is the left side of the
            // wheel.
            float angle = _hue * 2f * MathF.PI - MathF.PI;
            Vector2 markerPos = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (_saturation * (WheelDiameter / 2f));
            DrawMarker(spriteBatch, markerPos);

            // Brightness slider: one 1px row per line, shaded at the currently selected hue/saturation.
            for (int yOffset = 0; yOffset < _sliderBounds.Height; yOffset++)
            {
                // Value falls linearly from 1 in the top row to 1/Height in the bottom row, so a
                // value of exactly 0 is never drawn.
                float rowValue = 1f - (float)yOffset / _sliderBounds.Height;
                Color rowColor = ToColor(HsvToRgb(_hue, _saturation, rowValue));
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(_sliderBounds.X, _sliderBounds.Y + yOffset, _sliderBounds.Width, 1), rowColor);
            }

            // The 3 px thumb is centred on the row for the current value, and reaches 2 px past
            // each side of the slider.
            int thumbY = _sliderBounds.Y + (int)((1f - _value) * _sliderBounds.Height);
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(_sliderBounds.X - 2, thumbY - 1, _sliderBounds.Width + 4, 3), Color.White);
        }

        private static void DrawMarker(SpriteBatch spriteBatch, Vector2 position)
        {
            // Small filled square marker; orientation-agnostic and quick to draw.
            Rectangle markerRect = new Rectangle((int)position.X - 3, (int)position.Y - 3, 6, 6);
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), markerRect, Color.White);
        }

        private static Color ToColor(Vector3 rgb)
        {
            return new Color(
                MathHelper.Clamp(rgb.X, 0f, 1f),
                MathHelper.Clamp(rgb.Y, 0f, 1f),
                MathHelper.Clamp(rgb.Z, 0f, 1f));
        }

        /// <summary>
        /// Classic HSV→RGB (all components 0..1). Hue splits into six 60-degree sectors; within
        /// each sector one channel ramps between the floor m and value, while saturation controls
        /// how far below value that floor dips.
        /// </summary>
        private static Vector3 HsvToRgb(float hue, float saturation, float value)
        {
            float h = hue * 6f;                            // 0..6 sector coordinate
            // The % 6 folds hue 1.0, where h = 6, back into sector 0, so red appears at both ends
            // of the range.
            int sector = (int)MathF.Floor(h) % 6;
            float f = h - MathF.Floor(h);                   // fractional position inside the sector
            // m is the lowest channel. n falls and k rises across a sector, which blends smoothly
            // into the next sector.
            float m = value * (1f - saturation);
            float n = value * (1f - f * saturation);
            float k = value * (1f - (1f - f) * saturation);

            switch (sector)
            {
                case 0: return new Vector3(value, k, m);
                case 1: return new Vector3(n, value, m);
                case 2: return new Vector3(m, value, k);
                case 3: return new Vector3(m, n, value);
                case 4: return new Vector3(k, m, value);
                default: return new Vector3(value, m, n);
            }
        }

        /// <summary>Inverse of HsvToRgb — used once at construction to seed the picker from an RGB color.</summary>
        private static void RgbToHsv(Color color, out float hue, out float saturation, out float value)
        {
            float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
            float max = MathF.Max(r, MathF.Max(g, b));
            float min = MathF.Min(r, MathF.Min(g, b));
            float delta = max - min;

            value = max;
            // Pure black gives max 0, so saturation is set to 0 instead of dividing by zero.
            saturation = max > 0f ? delta / max : 0f;   // zero-division protection for pure black

            // Greys have no hue. It is set to 0, and the wheel marker sits at the centre because
            // saturation is also 0.
            if (delta <= 0f)
            {
                hue = 0f;
                return;
            }

            // In the red sector a negative result can come out, for example g < b. It is wrapped
            // into 0..1 after dividing by 6.
            if (max == r) hue = ((g - b) / delta) % 6f;
            else if (max == g) hue = ((b - r) / delta) + 2f;
            else hue = ((r - g) / delta) + 4f;

            hue /= 6f;
            if (hue < 0f) hue += 1f;
        }
    }
}

/*
 * Draws a small robot character from tinted rectangles, a rotated bar and a cached soft disc
 * texture, using no images. Draw maps local units to the screen through one origin, shared by its
 * local helpers, that also carries the bob. Pose and time choose the animation: sway and a moving
 * mouth for Talk, bounce and raised arms for Cheer, and an aimed right arm for Point. PointingHand
 * gives the aimed hand in screen space, and Draw converts that back into local units.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.UI;

namespace WelneLia.Core.UI.Tour
{
    /// <summary>
    /// Vector drawing of Bolt from rects and discs. The local point (0,72)
    /// is placed at the given centre; scale is pixels per unit.
    /// </summary>
    public static class BoltRenderer
    {
        private const float BodyCentreY = 72f;

        private static readonly Color Shell = new(205, 220, 245);
        private static readonly Color Dark = new(40, 60, 110);
        private static readonly Color Cyan = new(90, 210, 255);

        /// <summary>
        /// Rebuilt by Circle when it has been disposed or was created on another GraphicsDevice.
        /// </summary>
        private static Texture2D _circle;

        /// <summary>
        /// Builds a 64x64 white disc whose alpha fades to 0 over its outer pixel, so edges stay
        /// soft when stretched; the tint passed to Draw supplies the colour.
        /// </summary>
        private static Texture2D Circle(GraphicsDevice device)
        {
            if (_circle != null && !_circle.IsDisposed && _circle.GraphicsDevice == device) return _circle;
            const int n = 64;
            _circle = new Texture2D(device, n, n);
            var d = new Color[n * n];
            float c = n / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                    d[y * n + x] = Color.White * MathHelper.Clamp(c - dist, 0f, 1f);
                }
            _circle.SetData(d);
            return _circle;
        }

        /// <summary>Where Bolt's right hand is on screen when pointing at
        /// <paramref name="target"/>: one arm length from the right shoulder
        /// towards the target.</summary>
        public static Vector2 PointingHand(Vector2 centre, float scale, Vector2 target)
        {
            // Right shoulder on screen, without the bob; e.g. centre (100,200) and scale 1 give
            // (140,227).
            Vector2 hand = centre + (RightShoulder - new Vector2(0, BodyCentreY)) * scale;
            Vector2 dir = target - hand;
            // A target within a pixel gives no usable direction, so the arm points right rather
            // than normalising a zero vector.
            if (dir.LengthSquared() < 1f) dir = Vector2.UnitX;
            dir.Normalize();
            // Arm length is 34 units; with the example above and target (140,327) the direction is
            // (0,1), so the hand is at (140,261).
            return hand + dir * 34f * scale;
        }

        /// <summary>Draw Bolt with the local point (0,72) at <paramref name="centre"/>.</summary>
        public static void Draw(SpriteBatch sb, GraphicsDevice device,
            Vector2 centre, float scale, BoltPose pose, float time, Vector2? pointAt = null)
        {
            Texture2D px = Pixel.Get(device);
            Texture2D circle = Circle(device);
            // Idle bob is 0.8 Hz, 5 units each way; Cheer uses a 1.6 Hz bounce that only rises
            // (negative y), by up to 12 units.
            float bob = MathF.Sin(time * MathF.PI * 2f * 0.8f) * 5f;
            if (pose == BoltPose.Cheer)
                bob = -MathF.Abs(MathF.Sin(time * MathF.PI * 2f * 1.6f)) * 12f;

            // local point -> screen (local (0,72) sits at `centre`)
            Vector2 origin = new(centre.X, centre.Y + (bob - BodyCentreY) * scale);

            void Rect(float x, float y, float w, float h, Color c) =>
                sb.Draw(px, new Rectangle(
                    (int)MathF.Round(origin.X + x * scale), (int)MathF.Round(origin.Y + y * scale),
                    Math.Max(1, (int)MathF.Round(w * scale)), Math.Max(1, (int)MathF.Round(h * scale))), c);

            void Disc(float x, float y, float radius, Color c)
            {
                int d = Math.Max(1, (int)MathF.Round(radius * 2f * scale));
                var centre = (origin + new Vector2(x, y) * scale);
                sb.Draw(circle, new Rectangle(
                    (int)MathF.Round(centre.X - d / 2f), (int)MathF.Round(centre.Y - d / 2f), d, d), c);
            }

            // rounded rects = 3 rects + 4 discs (MonoGame has no primitives)
            void RoundedRect(float x, float y, float w, float h, float r, Color c)
            {
                // The radius is capped at half the shorter side so the bars never get negative
                // sizes; a zero radius falls back to a plain rectangle.
                r = Math.Min(r, Math.Min(w, h) / 2f);
                if (r <= 0) { Rect(x, y, w, h, c); return; }
                // E.g. the head (72x58, r 14) gets a 44-wide full-height bar, 30-tall side strips
                // and a disc in each corner.
                Rect(x + r, y, w - 2 * r, h, c);
                Rect(x, y + r, r, h - 2 * r, c);
                Rect(x + w - r, y + r, r, h - 2 * r, c);
                Disc(x + r, y + r, r, c);
                Disc(x + w - r, y + r, r, c);
                Disc(x + r, y + h - r, r, c);
                Disc(x + w - r, y + h - r, r, c);
            }

            void RoundedPanel(float x, float y, float w, float h, float r, Color fill, Color border, float t)
            {
                // Border first, then the fill inset by t with its radius reduced by t so the
                // corners stay concentric.
                RoundedRect(x, y, w, h, r, border);
                RoundedRect(x + t, y + t, w - 2 * t, h - 2 * t, Math.Max(0, r - t), fill);
            }

            // arm: dark bar from shoulder to hand, round hand at the end
            void Arm(Vector2 shoulder, Vector2 hand)
            {
                Vector2 from = origin + shoulder * scale;
                Vector2 to = origin + hand * scale;
                Vector2 d = to - from;
                // The 1x1 pixel is rotated to the arm angle and scaled to its length by 6 units;
                // origin (0, 0.5) centres it on the line. Bars under a pixel are skipped, but the
                // hand is still drawn.
                if (d.LengthSquared() > 1f)
                    sb.Draw(px, from, null, Dark,
                            MathF.Atan2(d.Y, d.X), new Vector2(0f, 0.5f),
                            new Vector2(d.Length(), 6f * scale), SpriteEffects.None, 0f);
                Disc(hand.X, hand.Y, 6f, Shell);
            }

            // antenna: stem + glowing bulb
            float sway = pose == BoltPose.Talk ? (float)Math.Sin(time * 8.0) * 4f : 0f;
            Rect(-2f + sway * 0.4f, 0f, 4f, 16f, Dark);
            Disc(sway, 0f, 6f, Cyan);

            // head + eyes (closed for a brief blink near the end of each cycle)
            RoundedPanel(-36f, 16f, 72f, 58f, 14f, Shell, Cyan, 3f);
            // Two-second cycle; the eyes close for its last 7 percent, about 0.14 s.
            bool blink = (((time * 0.5) % 1.0) > 0.93);
            if (blink)
            {
                Rect(-20f, 44f, 14f, 3f, Dark);
                Rect(6f, 44f, 14f, 3f, Dark);
            }
            else
            {
                Disc(-13f, 44f, 8f, Dark);
                Disc(13f, 44f, 8f, Dark);
                Disc(-11f, 42f, 3f, Color.White);
                Disc(15f, 42f, 3f, Color.White);
            }

            // mouth (animated while talking)
            if (pose == BoltPose.Talk)
            {
                // Opening ranges from 0.3 to 1.0, so the mouth is 5.7 to 12 units tall.
                float amp = 0.3f + 0.7f * MathF.Abs(MathF.Sin(time * 9f));
                RoundedRect(-8f, 58f, 16f, 3f + 9f * amp, 3f, Dark);
            }
            else
            {
                Rect(-12f, 60f, 24f, 3f, Dark);
                Rect(-15f, 57f, 3f, 3f, Dark);
                Rect(12f, 57f, 3f, 3f, Dark);
            }

            // neck, torso, chest light
            Rect(-8f, 74f, 16f, 8f, Dark);
            RoundedPanel(-40f, 82f, 80f, 60f, 12f, Shell, Cyan, 3f);
            Disc(0f, 108f, 10f, Cyan * (0.6f + 0.4f * MathF.Sin(time * MathF.PI * 2f * 2f)));

            // arms
            Vector2 lShoulder = new(-40f, 99f);
            if (pose == BoltPose.Cheer)
            {
                // Hands rise above the shoulder line (y 62 vs 99) and wiggle 3 units, a radian out
                // of phase.
                Arm(lShoulder, new Vector2(-62f, 62f + MathF.Sin(time * 12f) * 3f));
                Arm(RightShoulder, new Vector2(62f, 62f + MathF.Sin(time * 12f + 1f) * 3f));
            }
            else
            {
                Arm(lShoulder, new Vector2(-56f, 99f));
                // Without a target, Point keeps the resting arm; otherwise the screen hand is
                // turned back into local units by undoing centre, scale and the 72 offset.
                if (pose == BoltPose.Point && pointAt.HasValue)
                    Arm(RightShoulder,
                        (PointingHand(centre, scale, pointAt.GetValueOrDefault()) - centre) / scale
                        + new Vector2(0, BodyCentreY));
                else
                    Arm(RightShoulder, new Vector2(56f, 99f));
            }
        }

        private static readonly Vector2 RightShoulder = new(40f, 99f);
    }
}

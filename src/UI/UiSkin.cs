/*
 * Draws UI artwork loaded through a MonoGame ContentManager into screen rectangles. Initialize
 * must run first: it stores the content manager, empties the texture cache and reads per-texture
 * nine-patch insets from a JSON atlas. Get loads each texture once and caches the result,
 * including failures. The draw methods return false when no texture is found so callers can fall
 * back, as DrawPanel does with a solid rectangle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.UI
{
    /// <summary>
    /// UI skin loader: draws a named MonoGame texture (Textures/UI/&lt;name&gt;)
    /// into a rectangle; missing textures are drawn as nothing (null return).
    /// Nine-patch insets come from ui_atlas.json; textures without insets
    /// are stretched. Full-bleed backgrounds draw with center-fit.
    /// </summary>
    public static class UiSkin
    {
        private static readonly Dictionary<string, Texture2D> Textures = new();
        private static Dictionary<string, AtlasEntry> _atlas = new();
        private static ContentManager _content;
        /// <summary>
        /// True once Initialize has been given a non-null ContentManager; before that, Get returns
        /// null.
        /// </summary>
        public static bool IsReady => _content != null;

        public static void Initialize(ContentManager content)
        {
            _content = content;
            Textures.Clear();
            try
            {
                using Stream s = TitleContainer.OpenStream("Content/Textures/UI/ui_atlas.json");
                // Keys are texture names, and property matching ignores case. A missing or
                // malformed atlas leaves an empty map, so every texture is simply stretched.
                _atlas = JsonSerializer.Deserialize<Dictionary<string, AtlasEntry>>(s,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new Dictionary<string, AtlasEntry>();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                _atlas = new Dictionary<string, AtlasEntry>();
            }
        }

        public static Texture2D Get(string name)
        {
            if (_content == null) return null;
            if (Textures.TryGetValue(name, out var t)) return t;
            try { t = _content.Load<Texture2D>("Textures/UI/" + name); }
            catch (ContentLoadException) { t = null; }    // missing texture -> placeholder
            // Null is cached too, so a missing texture is not looked up again until Initialize
            // clears the cache.
            Textures[name] = t;
            return t;
        }

        /// <summary>Draw as a 3x3 nine-patch using the atlas insets
        /// (left, top, right, bottom); stretched when there are none.</summary>
        public static bool DrawSliced(SpriteBatch sb, string name, Rectangle bounds, Color tint)
        {
            Texture2D tex = Get(name);
            if (tex == null) return false;
            int[] s = _atlas.TryGetValue(name, out var e) ? e.Slice : null;
            // Without exactly four insets, the whole texture is stretched over the bounds.
            if (s == null || s.Length != 4) { sb.Draw(tex, bounds, tint); return true; }

            // Destination insets are capped at half the bounds and source insets at half the
            // texture; e.g. insets of 16 each into 100x20 give columns at +0, +16, +84, +100 and
            // rows at +0, +10, +10, +20.
            int l = Math.Min(s[0], bounds.Width / 2), t = Math.Min(s[1], bounds.Height / 2),
                r = Math.Min(s[2], bounds.Width / 2), b = Math.Min(s[3], bounds.Height / 2);
            int sl = Math.Min(s[0], tex.Width / 2), st = Math.Min(s[1], tex.Height / 2),
                sr = Math.Min(s[2], tex.Width / 2), sb2 = Math.Min(s[3], tex.Height / 2);
            int[] dx = { bounds.X, bounds.X + l, bounds.Right - r, bounds.Right };
            int[] dy = { bounds.Y, bounds.Y + t, bounds.Bottom - b, bounds.Bottom };
            int[] sx = { 0, sl, tex.Width - sr, tex.Width };
            int[] sy = { 0, st, tex.Height - sb2, tex.Height };
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    var dst = new Rectangle(dx[col], dy[row], dx[col + 1] - dx[col], dy[row + 1] - dy[row]);
                    var src = new Rectangle(sx[col], sy[row], sx[col + 1] - sx[col], sy[row + 1] - sy[row]);
                    // Zero-size cells, such as the middle row in that example, are skipped.
                    if (dst.Width > 0 && dst.Height > 0 && src.Width > 0 && src.Height > 0)
                        sb.Draw(tex, dst, src, tint);
                }
            return true;
        }

        /// <summary>Draw a full-bleed background, center-fit / aspect-preserved.</summary>
        public static bool DrawFit(SpriteBatch sb, string name, Rectangle bounds, Color tint)
        {
            Texture2D tex = Get(name);
            if (tex == null) return false;
            // The smaller ratio keeps the whole image inside the bounds; e.g. 1920x1080 into
            // 800x600 gives scale 0.4167, size 800x450, centred 75 pixels down.
            float scale = Math.Min(bounds.Width / (float)tex.Width, bounds.Height / (float)tex.Height);
            int w = (int)(tex.Width * scale), h = (int)(tex.Height * scale);
            sb.Draw(tex, new Rectangle(bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h), tint);
            return true;
        }

        /// <summary>Nine-sliced panel background (tinted rect when the texture is missing).</summary>
        public static void DrawPanel(SpriteBatch sb, Rectangle bounds, string style = "panel_soft",
            Color? tint = null)
        {
            // Theme.Surface is the default tint, used for both the textured panel and the fallback
            // rectangle.
            Color c = tint ?? Theme.Surface;
            if (!DrawSliced(sb, style, bounds, c))
                sb.Draw(Pixel.Get(sb.GraphicsDevice), bounds, c);
        }

        private sealed class AtlasEntry
        {
            public int W { get; set; }
            public int H { get; set; }
            /// <summary>
            /// Four insets in the order left, top, right, bottom.
            /// </summary>
            public int[] Slice { get; set; }
        }
    }
}

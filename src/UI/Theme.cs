using System;
using Microsoft.Xna.Framework;
namespace WelneLia.Core.UI;

/// <summary>
/// The shared UI palette, kept here as the single source of truth: one base palette whose
/// accent hue is shifted per area.
/// </summary>
public static class Theme
{
    public const int SpaceS = 8;
    public const int SpaceM = 16;
    public const int SpaceL = 24;
    public const int MinTouchTarget = 44;

    /// <summary>
    /// Switches Success/Warning/Danger to a colour-blind-safe palette.
    /// </summary>
    public static bool ColorBlindMode { get; set; }

    public static Color Success => ColorBlindMode ? new Color(0, 158, 115) : new Color(72, 187, 120);
    public static Color Warning => ColorBlindMode ? new Color(240, 228, 66) : new Color(236, 180, 60);
    public static Color Danger => ColorBlindMode ? new Color(213, 94, 0) : new Color(224, 82, 82);

    /// <summary>Hue rotation in degrees applied to Primary for each area's accent.</summary>
    private static float AreaHueShift(UiArea area) => area switch
    {
        UiArea.Home => 0f,
        UiArea.Town => 28f,
        UiArea.School => -30f,
        UiArea.Finance => -80f,
        UiArea.Health => 120f,
        UiArea.Jobs => 190f,
        _ => 0f,
    };

    /// <summary>Accent colour for the current <see cref="Area"/>.</summary>
    public static Color Accent => AccentFor(Area);

    /// <summary>Primary hue-shifted for the given area; Primary itself where the area has no shift.</summary>
    public static Color AccentFor(UiArea area)
    {
        float shift = AreaHueShift(area);
        // A zero shift skips the HSV round-trip, whose byte truncation could otherwise nudge
        // Primary's channels.
        return shift != 0f ? ShiftHue(Primary, shift) : Primary;
    }

    /// <summary>Scales `color`'s r/g/b by `factor` (clamped to 0..255) at the existing alpha.</summary>
    public static Color Multiply(Color color, float factor) => new Color(
        (byte)Math.Clamp((int)(color.R * factor), 0, 255),
        (byte)Math.Clamp((int)(color.G * factor), 0, 255),
        (byte)Math.Clamp((int)(color.B * factor), 0, 255),
        color.A);

    /// <summary>Returns `color` with its r/g/b and alpha scaled together by `alpha`
    /// (premultiplied alpha).</summary>
    public static Color WithAlpha(Color color, float alpha) =>
        new Color((int)(color.R * alpha), (int)(color.G * alpha), (int)(color.B * alpha), (int)(255 * alpha));

    /// <summary>Returns `c` with its RGB hue rotated by `degrees` (HSV round-trip).</summary>
    public static Color ShiftHue(Color c, float degrees)
    {
        RgbToHsv(c, out float h, out float s, out float v);
        // C# remainder keeps the sign, so -30 on hue 10 gives -20, folded back to 340 below.
        h = (h + degrees) % 360f;
        if (h < 0f)
        {
            h += 360f;
        }
        return HsvToRgb(h, s, v, c.A);
    }

    private static void RgbToHsv(Color c, out float h, out float s, out float v)
    {
        float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
        float max = Math.Max(r, Math.Max(g, b));
        float min = Math.Min(r, Math.Min(g, b));
        float delta = max - min;

        v = max;
        // Black has zero saturation, avoiding a divide by zero.
        s = max <= 0f ? 0f : delta / max;

        // Greys have no hue; they come back unchanged from any rotation.
        if (delta <= 0f)
        {
            h = 0f;
            return;
        }

        if (max == r)
        {
            // The red sector can yield a negative hue, corrected after the branches.
            h = 60f * (((g - b) / delta) % 6f);
        }
        else if (max == g)
        {
            h = 60f * (((b - r) / delta) + 2f);
        }
        else
        {
            h = 60f * (((r - g) / delta) + 4f);
        }

        if (h < 0f)
        {
            h += 360f;
        }
    }

    private static Color HsvToRgb(float h, float s, float v, byte a)
    {
        float c = v * s;
        float x = c * (1f - Math.Abs((h / 60f) % 2f - 1f));
        float m = v - c;

        float r, g, b;
        if (h < 60f) { r = c; g = x; b = 0f; }
        else if (h < 120f) { r = x; g = c; b = 0f; }
        else if (h < 180f) { r = 0f; g = c; b = x; }
        else if (h < 240f) { r = 0f; g = x; b = c; }
        else if (h < 300f) { r = x; g = 0f; b = c; }
        else { r = c; g = 0f; b = x; }

        // Channels are truncated, so a round-trip can lose up to one step per channel.
        return new Color(
            (byte)((r + m) * 255f),
            (byte)((g + m) * 255f),
            (byte)((b + m) * 255f),
            a);
    }

    public static Color Background { get; } = new Color(14, 20, 33);

    public static Color Surface { get; } = new Color(30, 42, 66);

    public static Color SurfaceRaised { get; } = new Color(44, 60, 92);

    public static Color Primary { get; } = new Color(46, 134, 222);

    public static Color Text { get; } = new Color(240, 244, 250);
    public static Color TextMuted { get; } = new Color(160, 174, 196);
    public static Color Disabled { get; } = new Color(88, 96, 112);

    /// <summary>
    /// The area currently shown; <see cref="Accent"/> follows it.
    /// Defaults to <see cref="UiArea.Default"/> so any consumer that never sets it
    /// keeps the base-palette render.
    /// </summary>
    public static UiArea Area { get; set; } = UiArea.Default;
}

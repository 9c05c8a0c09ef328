/*
 * Turns elapsed game time into an hour of day and blends a fixed, hour-keyed lighting palette into
 * a DayNightState. HourOfDay wraps seconds into the 0–24 hour range. Evaluate finds the two
 * palette keys around an hour, eases the fraction between them and interpolates direction, light,
 * ambient, sky colour and night factor. SurfaceTint scales ambient plus 0.7 of the light colour
 * and clamps each channel.
 */
namespace WelneLia.Core.World;

using Microsoft.Xna.Framework;

public static class DayNightCycle
{
    /// <summary>Length of one full in-game day, in seconds.</summary>
    public const double SecondsPerDay = 86400;

    private readonly record struct Key(
        double Hour,
        Vector3 Dir,
        Vector3 Light,
        Vector3 Ambient,
        Color   Sky,
        float   Night);

    // Lighting palette keyed by hour. Hours wrap: content covers 0..24 with 24
    // equal to 0 so the seam lerps cleanly.
    private static readonly Key[] Keys = new[]
    {
        new Key(0,    new Vector3(-0.30f, -0.80f, -0.50f), new Vector3(0.20f, 0.26f, 0.46f), new Vector3(0.15f, 0.17f, 0.27f), new Color( 14,  20,  40), 1.00f),
        new Key(5,    new Vector3(-0.30f, -0.80f, -0.50f), new Vector3(0.20f, 0.26f, 0.46f), new Vector3(0.15f, 0.17f, 0.27f), new Color( 14,  20,  40), 1.00f),
        new Key(6.5,  new Vector3( 0.90f, -0.35f,  0.20f), new Vector3(0.78f, 0.47f, 0.32f), new Vector3(0.32f, 0.26f, 0.30f), new Color(110,  78,  66), 0.45f),
        new Key(8.5,  new Vector3( 0.60f, -0.65f,  0.40f), new Vector3(0.80f, 0.76f, 0.70f), new Vector3(0.38f, 0.38f, 0.40f), new Color( 66, 106,  74), 0.05f),
        new Key(12.0, new Vector3( 0.50f, -0.70f,  0.50f), new Vector3(0.75f, 0.75f, 0.75f), new Vector3(0.40f, 0.40f, 0.40f), new Color( 60, 100,  70), 0.00f),
        new Key(16.5, new Vector3( 0.30f, -0.60f,  0.75f), new Vector3(0.78f, 0.72f, 0.62f), new Vector3(0.39f, 0.38f, 0.38f), new Color( 62,  98,  68), 0.05f),
        new Key(18.5, new Vector3(-0.90f, -0.30f,  0.30f), new Vector3(0.72f, 0.40f, 0.23f), new Vector3(0.30f, 0.22f, 0.28f), new Color(104,  66,  58), 0.50f),
        new Key(20.5, new Vector3(-0.30f, -0.80f, -0.50f), new Vector3(0.20f, 0.26f, 0.46f), new Vector3(0.15f, 0.17f, 0.27f), new Color( 14,  20,  40), 1.00f),
        new Key(24,   new Vector3(-0.30f, -0.80f, -0.50f), new Vector3(0.20f, 0.26f, 0.46f), new Vector3(0.15f, 0.17f, 0.27f), new Color( 14,  20,  40), 1.00f),
    };

    public static double HourOfDay(double gameTimeSeconds)
    {
        var secInDay = gameTimeSeconds % SecondsPerDay;
        // C# % keeps the sign of the dividend, so a negative time gives a negative remainder;
        // adding one day maps -3600 s to 82800 s, which is hour 23.
        if (secInDay < 0) secInDay += SecondsPerDay;
        return secInDay / 3600.0;
    }

    public static DayNightState Evaluate(double hourOfDay)
    {
        // An input of 24 wraps to 0, so the 24-hour key is only ever used as the upper end of the
        // last span.
        var h = hourOfDay % 24.0;
        if (h < 0) h += 24.0;

        // The loop stops at Length-2 so that Keys[i+1] stays in range; h=13 advances past hours 0,
        // 5, 6.5 and 8.5 to i=4 (12.0), which pairs with 16.5.
        int i = 0;
        while (i < Keys.Length - 2 && h >= Keys[i + 1].Hour) i++;

        var a = Keys[i];
        var b = Keys[i + 1];
        var span = b.Hour - a.Hour;
        // For h=13 this gives (13-12)/4.5 ≈ 0.222; a span of zero or less yields 0 instead of
        // dividing.
        var raw = span <= 0 ? 0f : (float)((h - a.Hour) / span);
        // Smoothstep eases the blend near the keys: raw 0.25 becomes 0.15625, while raw 0.5 stays
        // 0.5.
        var t   = raw * raw * (3f - 2f * raw);

        // The palette directions are not unit length, so the blend is renormalized to give a unit
        // direction.
        var dir = Vector3.Normalize(Vector3.Lerp(a.Dir, b.Dir, t));

        return new DayNightState(
            LightDirection: dir,
            LightColor:   Vector3.Lerp(a.Light,   b.Light,   t),
            Ambient:      Vector3.Lerp(a.Ambient, b.Ambient, t),
            Sky:          Color.Lerp(a.Sky, b.Sky, t),
            Night:        MathHelper.Lerp(a.Night, b.Night, t));
    }

    // Maps the palette's own ambient+light span onto a float multiplier
    // clamped to [0.18, 1.1].
    public static Vector3 SurfaceTint(DayNightState state) =>
        Vector3.Clamp(
            (state.Ambient + state.LightColor * 0.7f) / 0.92499995f,
            new Vector3(0.18f),
            new Vector3(1.10f));
}

using System.Globalization;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Rendering;

/// <summary>
/// Converts between colours and the six-digit hex strings (RRGGBB, no leading '#') that
/// CharacterAppearance stores.
/// </summary>
public static class HexColor
{
    public static Color Parse(string hex)
    {
        int rgb = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    public static string ToHex(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";
}

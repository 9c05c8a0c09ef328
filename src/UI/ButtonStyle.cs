namespace WelneLia.Core.UI;

/// <summary>How a <see cref="Button"/> is coloured: Primary takes the area accent, Secondary the
/// raised surface, Danger the warning red.</summary>
public enum ButtonStyle
{
    Primary,
    Secondary,
    Danger,
    Ghost,
}

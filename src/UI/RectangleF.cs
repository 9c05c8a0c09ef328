namespace WelneLia.Core.UI;

/// <summary>A rectangle in float units (world cells), by its top-left corner and its size.</summary>
public readonly record struct RectangleF(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;
}

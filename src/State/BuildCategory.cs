namespace WelneLia.Core.State;

/// <summary>The build-mode catalog tabs a piece belongs to.</summary>
public enum BuildCategory
{
    Furniture,
    Walls,
    Floors,
    WallAttachments,
    WallFurniture,
    Bathroom,
    Garden,
}

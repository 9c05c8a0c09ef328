namespace WelneLia.Core.State;

/// <summary>
/// The nature models scattered around the town, with the scale and height
/// offset each one is placed at.
/// </summary>
public static class TownModelCatalog
{
    /// <summary>
    /// Every variant shares this one texture, and each entry differs only in model, scale and lift.
    /// </summary>
    private const string NatureTexture = "Nature/forest_texture";

    /// <summary>
    /// YOffset raises a model by this much after scaling. Trees differ per mesh, so each offset
    /// belongs to its model path.
    /// </summary>
    public static readonly IReadOnlyList<Entry> TreeVariants = new Entry[]
    {
        new("Nature/Tree_1_A_Color1", NatureTexture, 1f, 0.261f),
        new("Nature/Tree_1_B_Color1", NatureTexture, 1f, 0.341f),
        new("Nature/Tree_2_A_Color1", NatureTexture, 1f, 0.374f),
        new("Nature/Tree_2_B_Color1", NatureTexture, 1f, 0.345f),
        new("Nature/Tree_3_A_Color1", NatureTexture, 1f, 0.261f),
        new("Nature/Tree_4_A_Color1", NatureTexture, 1f, 0.342f),
        new("Nature/Tree_Bare_1_A_Color1", NatureTexture, 1f, 0.261f),
        new("Nature/Tree_Bare_2_A_Color1", NatureTexture, 1f, 0.358f),
    };

    /// <summary>
    /// Bushes also vary Scale, from 1 to 1.4.
    /// </summary>
    public static readonly IReadOnlyList<Entry> BushVariants = new Entry[]
    {
        new("Nature/Bush_1_A_Color1", NatureTexture, 1.4f, 0.003f),
        new("Nature/Bush_2_A_Color1", NatureTexture, 1.2f, 0f),
        new("Nature/Bush_3_A_Color1", NatureTexture, 1f, 0.025f),
        new("Nature/Bush_4_A_Color1", NatureTexture, 1.2f, 0f),
    };

    /// <summary>
    /// Only Rock_3 is lifted. The others sit at ground height.
    /// </summary>
    public static readonly IReadOnlyList<Entry> RockVariants = new Entry[]
    {
        new("Nature/Rock_1_A_Color1", NatureTexture, 1f, 0f),
        new("Nature/Rock_2_A_Color1", NatureTexture, 1f, 0f),
        new("Nature/Rock_3_A_Color1", NatureTexture, 1f, 0.465f),
    };

    /// <summary>One model, its texture, its scale and how far it is raised.</summary>
    public record Entry(string ModelPath, string TexturePath, float Scale, float YOffset = 0f);
}

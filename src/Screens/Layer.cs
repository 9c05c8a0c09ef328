namespace WelneLia.Core.Screens;

/// <summary>
/// One named piece of a screen, shown or not. See the note on
/// <see cref="GameScreen"/>: a screen draws whole, so the only way to show one
/// of two surfaces without erasing the other is to draw independently and let
/// the screen decide which is up.
/// </summary>
public class Layer
{
    public string Name { get; }
    /// <summary>
    /// Layers start visible, so declaring one changes nothing until it is hidden.
    /// </summary>
    public bool Visible { get; set; } = true;

    public Layer(string name) => Name = name;
}

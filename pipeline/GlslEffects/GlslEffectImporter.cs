using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

namespace GlslEffects;

/// <summary>
/// Reads a .glfx effect source as text; <see cref="GlslEffectProcessor"/> describes the format.
/// </summary>
[ContentImporter(".glfx", DisplayName = "GLSL Effect Importer", DefaultProcessor = nameof(GlslEffectProcessor))]
public class GlslEffectImporter : ContentImporter<EffectContent>
{
    public override EffectContent Import(string filename, ContentImporterContext context) =>
        new() { EffectCode = File.ReadAllText(filename), Identity = new ContentIdentity(filename) };
}

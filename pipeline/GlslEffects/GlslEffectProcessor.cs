using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace GlslEffects;

/// <summary>
/// Turns a .glfx source (see <see cref="GlfxSource"/>) into MonoGame's OpenGL effect bytes, which the
/// standard effect writer stores in an .xnb that <c>Content.Load&lt;Effect&gt;</c> reads.
/// </summary>
[ContentProcessor(DisplayName = "GLSL Effect - MonoGame OpenGL")]
public class GlslEffectProcessor : ContentProcessor<EffectContent, CompiledEffectContent>
{
    public override CompiledEffectContent Process(EffectContent input, ContentProcessorContext context) =>
        new(MgfxWriter.Write(GlfxSource.Parse(input.EffectCode, input.Identity)));
}

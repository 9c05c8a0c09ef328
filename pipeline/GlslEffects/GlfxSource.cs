using Microsoft.Xna.Framework.Content.Pipeline;

namespace GlslEffects;

/// <summary>One effect parameter: a GLSL-side name, an HLSL-style type and an array length (0 for none).</summary>
public record GlfxParam(string Name, string Type, int Count)
{
    public bool IsTexture => Type == "texture2D";

    /// <summary>vec4 registers one element takes in a constant buffer.</summary>
    public int ElementRegisters => Type == "float4x4" ? 4 : 1;
}

public record GlfxPass(string Name, string? VertexShader, string PixelShader);

public record GlfxTechnique(string Name, List<GlfxPass> Passes);

public record GlfxShader(string Name, bool IsVertex, string Code);

/// <summary>
/// A parsed .glfx file. Lines outside shader blocks (blank and // lines aside) are one of:
/// <code>
/// param &lt;float|float2|float3|float4|float4x4|texture2D&gt; Name[optional array length]
/// technique Name
/// pass Name &lt;vertex shader name, or - to keep the one already bound&gt; &lt;fragment shader name&gt;
/// vertex Name   ... GLSL ...   end
/// fragment Name ... GLSL ...   end
/// </code>
/// Shader code names parameters directly: matrices act as in HLSL's mul(row, M) when written
/// <c>v * World</c>, arrays are read as <c>Name(i)</c>, textures are sampler2D. A vertex shader
/// declares its inputs as <c>attribute vec4 name : POSITION0;</c>.
/// </summary>
public class GlfxSource
{
    public static readonly string[] Types = { "float", "float2", "float3", "float4", "float4x4", "texture2D" };

    public List<GlfxParam> Params { get; } = new();
    public List<GlfxTechnique> Techniques { get; } = new();
    public List<GlfxShader> Shaders { get; } = new();

    public static GlfxSource Parse(string text, ContentIdentity identity)
    {
        var source = new GlfxSource();
        string[] lines = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("//")) continue;
            string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "param" when words.Length == 3 && Types.Contains(words[1]):
                    int bracket = words[2].IndexOf('[');
                    source.Params.Add(bracket < 0
                        ? new GlfxParam(words[2], words[1], 0)
                        : new GlfxParam(words[2][..bracket], words[1], int.Parse(words[2][(bracket + 1)..^1])));
                    break;
                case "technique" when words.Length == 2:
                    source.Techniques.Add(new GlfxTechnique(words[1], new()));
                    break;
                case "pass" when words.Length == 4 && source.Techniques.Count > 0:
                    source.Techniques[^1].Passes.Add(new GlfxPass(words[1], words[2] == "-" ? null : words[2], words[3]));
                    break;
                case "vertex" or "fragment" when words.Length == 2:
                    int start = i + 1;
                    while (++i < lines.Length && lines[i].Trim() != "end") { }
                    if (i == lines.Length)
                        throw Error(identity, start, $"shader {words[1]} has no closing 'end' line");
                    source.Shaders.Add(new GlfxShader(words[1], words[0] == "vertex", string.Join("\n", lines[start..i])));
                    break;
                default:
                    throw Error(identity, i + 1, $"cannot read '{line}'");
            }
        }

        foreach (GlfxPass pass in source.Techniques.SelectMany(t => t.Passes))
        {
            if (pass.VertexShader != null && !source.Shaders.Any(s => s.IsVertex && s.Name == pass.VertexShader))
                throw Error(identity, 0, $"pass {pass.Name} names no vertex shader {pass.VertexShader}");
            if (!source.Shaders.Any(s => !s.IsVertex && s.Name == pass.PixelShader))
                throw Error(identity, 0, $"pass {pass.Name} names no fragment shader {pass.PixelShader}");
        }
        if (source.Techniques.Count == 0 || source.Techniques.Any(t => t.Passes.Count == 0))
            throw Error(identity, 0, "an effect needs a technique, and each technique a pass");
        return source;
    }

    private static InvalidContentException Error(ContentIdentity identity, int line, string message) =>
        new(message, new ContentIdentity(identity.SourceFilename, identity.SourceTool, line.ToString()));
}

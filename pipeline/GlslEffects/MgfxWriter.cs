/*
 * Turns a parsed effect into one MGFX byte array. Write first runs Compile on each shader. Compile
 * rewrites the GLSL so that each parameter the shader uses becomes a #define into that shader's
 * vec4 uniform array or a sampler. In vertex shaders it also strips attribute semantics and wraps
 * main. Write then serializes constant buffers, shaders, parameters and techniques into a body,
 * and prefixes a header whose key is a hash of that body. Parameter numbers written anywhere are
 * positions in source.Params, and shader numbers are positions in source.Shaders.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Graphics;

namespace GlslEffects;

/// <summary>
/// Writes MGFX version 10 for OpenGL, as MonoGame 3.8's Effect reads it: each shader is GLSL text
/// whose parameters live in one <c>uniform vec4 vs_/ps_uniforms_vec4[n]</c> constant buffer, with
/// its samplers and vertex attributes listed after the text.
/// </summary>
public static class MgfxWriter
{
    private const int Signature = 0x5846474D; // "MGFX"
    private const byte Version = 10;
    private const byte OpenGLProfile = 0;

    /// <summary>
    /// One vertex input read from a ": SEMANTIC" suffix; Index is the semantic's trailing digits, 0
    /// when there are none.
    /// </summary>
    private record Attribute(string Name, VertexElementUsage Usage, int Index);

    /// <summary>
    /// Samplers pair a parameter's position with its texture slot, and Uniforms pair it with its
    /// first vec4 register. Registers is the running total: with World (float4x4) and then Tint
    /// (float3[2]), World starts at 0, Tint at 4, and Registers ends at 6.
    /// </summary>
    private class CompiledShader
    {
        public bool IsVertex;
        public string Glsl = "";
        public List<(int Param, int Slot)> Samplers = new();
        public List<(int Param, int Register)> Uniforms = new();
        public int Registers;
        public List<Attribute> Attributes = new();
    }

    /// <summary>
    /// Keys are upper case because the matched semantic is upper-cased before lookup; a semantic
    /// not listed here makes the indexer throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, VertexElementUsage> Semantics = new()
    {
        ["POSITION"] = VertexElementUsage.Position,
        ["COLOR"] = VertexElementUsage.Color,
        ["TEXCOORD"] = VertexElementUsage.TextureCoordinate,
        ["NORMAL"] = VertexElementUsage.Normal,
        ["BINORMAL"] = VertexElementUsage.Binormal,
        ["TANGENT"] = VertexElementUsage.Tangent,
        ["BLENDINDICES"] = VertexElementUsage.BlendIndices,
        ["BLENDWEIGHT"] = VertexElementUsage.BlendWeight,
    };

    /// <summary>
    /// Multiline lets ^ match each line. For "attribute vec4 uv : TEXCOORD1;" group 1 is "attribute
    /// vec4 uv", group 2 "TEXCOORD" and group 3 "1".
    /// </summary>
    private static readonly Regex AttributeLine =
        new(@"^(\s*attribute\s+\w+\s+\w+)\s*:\s*([A-Za-z]+?)(\d*)\s*;", RegexOptions.Multiline);

    public static byte[] Write(GlfxSource source)
    {
        // The compiled list keeps the order of source.Shaders, so the FindIndex results written
        // for passes point at the matching compiled shader.
        List<CompiledShader> shaders = source.Shaders.Select(s => Compile(source.Params, s)).ToList();

        var body = new MemoryStream();
        using (var w = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            // One constant buffer per shader that has uniforms.
            var bufferOf = new Dictionary<CompiledShader, int>();
            foreach (CompiledShader s in shaders.Where(s => s.Registers > 0))
                bufferOf[s] = bufferOf.Count;
            w.Write(bufferOf.Count);
            foreach (CompiledShader s in bufferOf.Keys)
            {
                w.Write(UniformName(s.IsVertex));
                // Sizes and offsets are in bytes, 16 per vec4 register, so 6 registers give 96.
                w.Write((short)(s.Registers * 16));
                w.Write(s.Uniforms.Count);
                foreach ((int param, int register) in s.Uniforms)
                {
                    w.Write(param);
                    w.Write((ushort)(register * 16));
                }
            }

            w.Write(shaders.Count);
            foreach (CompiledShader s in shaders)
            {
                w.Write(s.IsVertex);
                byte[] glsl = Encoding.ASCII.GetBytes(s.Glsl);
                w.Write(glsl.Length);
                w.Write(glsl);
                // Sampler and attribute counts are written as single bytes.
                w.Write((byte)s.Samplers.Count);
                foreach ((int param, int slot) in s.Samplers)
                {
                    w.Write((byte)0); // sampler2D
                    w.Write((byte)slot); // texture slot
                    w.Write((byte)slot); // sampler state slot
                    w.Write(false); // no sampler state of its own: the device's applies
                    w.Write(SamplerName(slot));
                    w.Write((byte)param);
                }
                // A shader refers to at most one buffer, its own, by the index given in bufferOf.
                w.Write((byte)(bufferOf.ContainsKey(s) ? 1 : 0));
                if (bufferOf.TryGetValue(s, out int buffer)) w.Write((byte)buffer);
                w.Write((byte)s.Attributes.Count);
                foreach (Attribute a in s.Attributes)
                {
                    w.Write(a.Name);
                    w.Write((byte)a.Usage);
                    w.Write((byte)a.Index);
                    w.Write((short)0); // looked up by name once linked
                }
            }

            w.Write(source.Params.Count);
            foreach (GlfxParam p in source.Params)
                WriteParameter(w, p.Name, p.Type, p.Count);

            w.Write(source.Techniques.Count);
            foreach (GlfxTechnique t in source.Techniques)
            {
                w.Write(t.Name);
                w.Write(0); // annotations
                w.Write(t.Passes.Count);
                foreach (GlfxPass pass in t.Passes)
                {
                    w.Write(pass.Name);
                    w.Write(0); // annotations
                    // -1 stands for a pass written with "-" as its vertex shader.
                    w.Write(pass.VertexShader == null ? -1 : source.Shaders.FindIndex(s => s.IsVertex && s.Name == pass.VertexShader));
                    w.Write(source.Shaders.FindIndex(s => !s.IsVertex && s.Name == pass.PixelShader));
                    w.Write(false); // blend, depth-stencil and rasterizer states are left to the caller
                    w.Write(false);
                    w.Write(false);
                }
            }
            w.Write(Signature);
        }

        // The body is finished first so that its hash can be written ahead of it.
        byte[] bodyBytes = body.ToArray();
        var result = new MemoryStream();
        using (var w = new BinaryWriter(result))
        {
            w.Write(Signature);
            w.Write(Version);
            w.Write(OpenGLProfile);
            // The runtime caches effects by this key, so it is a hash of everything that follows.
            w.Write(Fnv1a(bodyBytes));
            w.Write(bodyBytes);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Each stage has its own array, so registers start again at 0 in the vertex and fragment
    /// shaders.
    /// </summary>
    private static string UniformName(bool vertex) => vertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4";

    /// <summary>
    /// Slot 0 gives "ps_s0"; the same prefix is used in vertex shaders too.
    /// </summary>
    private static string SamplerName(int slot) => "ps_s" + slot;

    private static CompiledShader Compile(List<GlfxParam> parameters, GlfxShader shader)
    {
        var compiled = new CompiledShader { IsVertex = shader.IsVertex };
        string code = shader.Code;
        string buffer = UniformName(shader.IsVertex);
        var defines = new StringBuilder();

        for (int i = 0; i < parameters.Count; i++)
        {
            GlfxParam p = parameters[i];
            // Only a parameter named as a whole word gets a register or sampler, so each shader's
            // layout depends on what it mentions. A mention inside a GLSL comment also counts.
            if (!Regex.IsMatch(code, $@"\b{p.Name}\b")) continue;
            if (p.IsTexture)
            {
                int slot = compiled.Samplers.Count;
                compiled.Samplers.Add((i, slot));
                defines.Append($"uniform sampler2D {SamplerName(slot)};\n#define {p.Name} {SamplerName(slot)}\n");
                continue;
            }
            int register = compiled.Registers;
            compiled.Uniforms.Add((i, register));
            // Each element takes one register, or four for a matrix, and an array takes that many
            // per element.
            compiled.Registers += p.ElementRegisters * Math.Max(p.Count, 1);
            // A float Time at register 2 becomes ps_uniforms_vec4[2].x. A float4x4 array Bones at
            // register 0 becomes Bones(i), a mat4 built from registers 0 + 4 * (i) through that
            // plus 3.
            defines.Append(p.Count == 0
                ? $"#define {p.Name} {Element(p.Type, buffer, register.ToString())}\n"
                : $"#define {p.Name}(i) {Element(p.Type, buffer, $"{register} + {p.ElementRegisters} * (i)")}\n");
        }

        if (shader.IsVertex)
        {
            // Each match records the declared name (the last word before the colon), its usage and
            // its index, and the line is left as a plain "attribute type name;".
            code = AttributeLine.Replace(code, m =>
            {
                string declaration = m.Groups[1].Value;
                compiled.Attributes.Add(new Attribute(
                    declaration.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[^1],
                    Semantics[m.Groups[2].Value.ToUpperInvariant()],
                    m.Groups[3].Value.Length == 0 ? 0 : int.Parse(m.Groups[3].Value)));
                return declaration + ";";
            });
            // MonoGame's OpenGL vertex shaders end by flipping Y for render targets, moving by
            // its half-pixel offset and mapping Direct3D's 0..w depth onto OpenGL's -w..w.
            code = Regex.Replace(code, @"\bvoid\s+main\s*\(", "void glfx_main(") + @"

void main()
{
    glfx_main();
    gl_Position.y = gl_Position.y * posFixup.y;
    gl_Position.xy += posFixup.zw * gl_Position.ww;
    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
";
        }

        // Precision qualifiers are emitted only under GL_ES: highp floats for vertex shaders,
        // mediump for fragment shaders.
        var glsl = new StringBuilder();
        glsl.Append("#ifdef GL_ES\n");
        glsl.Append(shader.IsVertex ? "precision highp float;\n" : "precision mediump float;\n");
        glsl.Append("precision mediump int;\n#endif\n\n");
        // The uniform array is declared only when some register is used. posFixup is declared for
        // every vertex shader because the generated main reads it.
        if (compiled.Registers > 0)
            glsl.Append($"uniform vec4 {buffer}[{compiled.Registers}];\n");
        if (shader.IsVertex)
            glsl.Append("uniform vec4 posFixup;\n");
        // The defines go before the user's code so every macro is in effect throughout it.
        glsl.Append(defines).Append('\n').Append(code).Append('\n');
        compiled.Glsl = glsl.ToString();
        return compiled;
    }

    /// <summary>
    /// GLSL for one element at register <paramref name="at"/>. A matrix's registers hold its columns
    /// (the runtime stores Matrix transposed), so <c>v * mat4(columns)</c> is XNA's v * M.
    /// </summary>
    private static string Element(string type, string buffer, string at) => type switch
    {
        "float" => $"{buffer}[{at}].x",
        "float2" => $"{buffer}[{at}].xy",
        "float3" => $"{buffer}[{at}].xyz",
        "float4" => $"{buffer}[{at}]",
        _ => $"mat4({buffer}[{at}], {buffer}[{at} + 1], {buffer}[{at} + 2], {buffer}[{at} + 3])",
    };

    /// <summary>
    /// An array is written as its own entry followed by Count unnamed element entries of the same
    /// type, each with count 0. Textures get 0 rows and 0 columns.
    /// </summary>
    private static void WriteParameter(BinaryWriter w, string name, string type, int count)
    {
        (EffectParameterClass cls, EffectParameterType ptype, int rows, int columns) = type switch
        {
            "float" => (EffectParameterClass.Scalar, EffectParameterType.Single, 1, 1),
            "float2" => (EffectParameterClass.Vector, EffectParameterType.Single, 1, 2),
            "float3" => (EffectParameterClass.Vector, EffectParameterType.Single, 1, 3),
            "float4" => (EffectParameterClass.Vector, EffectParameterType.Single, 1, 4),
            "float4x4" => (EffectParameterClass.Matrix, EffectParameterType.Single, 4, 4),
            _ => (EffectParameterClass.Object, EffectParameterType.Texture2D, 0, 0),
        };
        w.Write((byte)cls);
        w.Write((byte)ptype);
        w.Write(name);
        w.Write(""); // semantic
        w.Write(0); // annotations
        w.Write((byte)rows);
        w.Write((byte)columns);
        w.Write(count); // array elements, each a parameter of its own
        for (int i = 0; i < count; i++)
            WriteParameter(w, "", type, 0);
        w.Write(0); // struct members
        // Zeroed default values (rows × columns floats) follow only for a float parameter that is
        // not an array. A texture or an array writes none here; array elements carry their own
        // values.
        if (count == 0 && ptype == EffectParameterType.Single)
            for (int i = 0; i < rows * columns; i++)
                w.Write(0f);
    }

    private static int Fnv1a(byte[] bytes)
    {
        // This is FNV-1a: each byte is XORed in, then the hash is multiplied by the prime.
        uint hash = 2166136261;
        foreach (byte b in bytes)
            hash = (hash ^ b) * 16777619;
        // The cast keeps the bits, so a hash above int.MaxValue is written as a negative int.
        return unchecked((int)hash);
    }
}

using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.World;

/// <summary>Where the town's data lives, and how to read it.
/// A folder on disk is read directly; the packaged content folder is read
/// through TitleContainer.</summary>
public static class TownFiles
{
    /// <summary>The content folder the town data is packaged into.</summary>
    public const string Packaged = "Content/Town2D";

    /// <summary>Multiplies every texture source rectangle. 1 unless the
    /// packaged mobile.json says otherwise.</summary>
    public static float TextureScale { get; private set; } = 1f;

    /// <summary>True when the packaged mobile.json marks the textures as
    /// ordinary content files.</summary>
    public static bool TexturesAreContent { get; private set; }

    /// <summary>
    /// Resets both settings first, so a disk folder after the packaged one never keeps its scale or
    /// flag. Only the packaged folder reads mobile.json; any other folder always gets scale 1 and
    /// non-content textures.
    /// </summary>
    public static void Configure(string dir)
    {
        TextureScale = 1f;
        TexturesAreContent = false;
        if (dir != Packaged || !Exists(dir, "mobile.json")) return;
        // A missing key leaves its default; a key of the wrong JSON kind throws from GetDouble or
        // GetBoolean.
        using var doc = System.Text.Json.JsonDocument.Parse(ReadAllText(dir, "mobile.json"));
        if (doc.RootElement.TryGetProperty("textureScale", out var s))
            TextureScale = (float)s.GetDouble();
        if (doc.RootElement.TryGetProperty("contentTextures", out var c))
            TexturesAreContent = c.GetBoolean();
    }

    /// <summary>
    /// With scale 0.5, a source of X 3 and width 5 becomes X 1 (floor of 1.5) and right 4 (ceiling
    /// of 4), so width 3.
    /// </summary>
    public static Rectangle ScaleSource(Rectangle r)
    {
        // Exact comparison is enough here, since the value is either the literal 1 or whatever the
        // file set.
        if (TextureScale == 1f) return r;
        // Round outwards so no whole pixel at the edge of the file is lost
        // when the source edges land between them.
        int x = (int)Math.Floor(r.X * TextureScale), y = (int)Math.Floor(r.Y * TextureScale);
        int right = (int)Math.Ceiling((r.X + r.Width) * TextureScale),
            bottom = (int)Math.Ceiling((r.Y + r.Height) * TextureScale);
        return new Rectangle(x, y, right - x, bottom - y);
    }

    public static string FindDirectory()
    {
        // An environment variable wins; otherwise walk up from the
        // executable's folder looking for the generated town data.
        string env = Environment.GetEnvironmentVariable("TELNELIN_TOWN2D");
        if (!string.IsNullOrEmpty(env)) return env;
        // Stops at the filesystem root, where Parent is null.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "tools", "town2d", "out", "town2d");
            if (File.Exists(Path.Combine(candidate, "town.json"))) return candidate;
        }
        // A published build carries the town inside itself as content.
        if (Exists(Packaged, "town.json")) return Packaged;
        throw new DirectoryNotFoundException(
            "The town data (Content/Town2D/town.json) is missing from the build, and tools/town2d/out/town2d was not found either.");
    }

    /// <summary>Reads a whole file of the town folder as text.</summary>
    public static string ReadAllText(string dir, string name)
    {
        // Disposing the reader also disposes the stream; the outer using then disposes it a second
        // time, which streams allow.
        using var input = Open(dir, name);
        using var reader = new System.IO.StreamReader(input);
        return reader.ReadToEnd();
    }

    public static bool Exists(string dir, string name)
    {
        if (dir != Packaged) return File.Exists(Path.Combine(dir, name));
        // Opening the asset is the only test of existence here, so any failure to open counts as
        // absent.
        try { using var _ = TitleContainer.OpenStream(Packaged + "/" + name); return true; }
        catch { return false; }
    }

    /// <summary>A Stream on either side. A packaged asset is copied into
    /// memory so the caller gets a seekable stream.</summary>
    public static Stream Open(string dir, string name)
    {
        if (dir != Packaged) return File.OpenRead(Path.Combine(dir, name));
        // The asset stream is closed here; only the memory copy is returned, positioned at its
        // start.
        using var input = TitleContainer.OpenStream(Packaged + "/" + name);
        var copy = new MemoryStream();
        input.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }
}

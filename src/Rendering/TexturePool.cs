using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Rendering;

/// <summary>
/// Colour textures kept for reuse by size. The town's sheets, its map pictures and the places'
/// backdrops are opened and let go on every visit; a picture of a size seen before gets the
/// texture the last one gave back instead of a new one. Whatever is rented goes back through
/// <see cref="Return"/>, never Dispose.
/// </summary>
public static class TexturePool
{
    private static readonly Dictionary<(GraphicsDevice Device, int Width, int Height), Stack<Texture2D>> Free = new();

    /// <summary>A Color texture of this size: one given back earlier, or a new one. Its old
    /// pixels are still in it until the caller sets its own.</summary>
    public static Texture2D Rent(GraphicsDevice device, int width, int height)
    {
        if (Free.TryGetValue((device, width, height), out var stack))
            while (stack.Count > 0)
            {
                Texture2D texture = stack.Pop();
                if (!texture.IsDisposed) return texture;
            }
        return new Texture2D(device, width, height);
    }

    /// <summary>Gives a rented texture back. Null, and a texture already given back, are
    /// ignored.</summary>
    public static void Return(Texture2D? texture)
    {
        if (texture is null || texture.IsDisposed) return;
        var key = (texture.GraphicsDevice, texture.Width, texture.Height);
        if (!Free.TryGetValue(key, out var stack)) Free[key] = stack = new Stack<Texture2D>();
        if (!stack.Contains(texture)) stack.Push(texture);
    }

    /// <summary>A rented texture holding the PNG read from <paramref name="png"/>.</summary>
    public static Texture2D LoadPng(GraphicsDevice device, Stream png)
    {
        var (width, height, pixels) = PngDecoder.Decode(png);
        Texture2D texture = Rent(device, width, height);
        texture.SetData(pixels);
        return texture;
    }
}

/*
 * Lazily makes one shared 1x1 white texture, and remakes it if it was disposed, so callers can
 * tint it to fill any rectangle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.UI;

public static class Pixel
{
    private static Texture2D _texture;

    public static Texture2D Get(GraphicsDevice device)
    {
        if (_texture is null || _texture.IsDisposed)
        {
            _texture = new Texture2D(device, 1, 1);
            _texture.SetData(new[] { Color.White });
        }
        return _texture;
    }
}

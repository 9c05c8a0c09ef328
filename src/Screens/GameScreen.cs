using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Screens;

/// <summary>
/// One full-screen state of the game (menu, the town, a lesson, the
/// inventory...).
///
/// The screen manager keeps a stack of these and only the top one gets input.
/// Pushing a dialogue over the town and popping it back is this, and nothing
/// else.
/// </summary>
public abstract class GameScreen
{
    /// <summary>
    /// Null until the manager pushes the screen. The derived properties below throw if read before
    /// then.
    /// </summary>
    protected ScreenManager Screens { get; private set; }
    protected GraphicsDevice GraphicsDevice => Screens.GraphicsDevice;
    protected ContentManager Content => Screens.Content;

    /// <summary>
    /// The window the game draws into, so a screen can scale a backdrop to it.
    /// </summary>
    protected GameWindow Window => Screens.Window;

    /// <summary>
    /// Called by ScreenManager.Push before LoadContent, so LoadContent can already use Content and
    /// GraphicsDevice.
    /// </summary>
    internal void AttachTo(ScreenManager manager) => Screens = manager;

    // ----- layers -------------------------------------------------------

    // A screen draws whole and cannot be peeled apart from outside, so a
    // screen draws named pieces and says which of them are on.
    // ScreenManager.Draw still only draws the top screen.
    readonly Dictionary<string, Layer> _layers = new();

    /// <summary>
    /// Adding a name twice replaces the earlier Layer, and the old instance no longer affects
    /// visibility.
    /// </summary>
    protected Layer AddLayer(string name)
    {
        var layer = new Layer(name);
        _layers[name] = layer;
        return layer;
    }

    /// <summary>True for a layer that does not exist, so a screen that declares
    /// none keeps drawing everything it always did.</summary>
    public bool IsLayerVisible(string name) => !_layers.TryGetValue(name, out var layer) || layer.Visible;

    /// <summary>
    /// An unknown name is ignored, so its layer still reads as visible.
    /// </summary>
    public void SetLayerVisible(string name, bool visible)
    {
        if (_layers.TryGetValue(name, out var layer)) layer.Visible = visible;
    }

    /// <summary>
    /// Push calls this once, after the screen is on the stack. UnloadContent runs after the screen
    /// is removed.
    /// </summary>
    public virtual void LoadContent() { }
    public virtual void UnloadContent() { }
    public abstract void Update(GameTime gameTime);
    public abstract void Draw(GameTime gameTime, SpriteBatch spriteBatch);
}

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Screens;

/// <summary>
/// A stack of <see cref="GameScreen"/>s. Holds the shared graphics and
/// content services the screens draw and load with.
/// </summary>
public class ScreenManager
{
    public GraphicsDevice GraphicsDevice { get; }
    public ContentManager Content { get; }
    /// <summary>The game window, so a screen can cover-scale a backdrop to it.</summary>
    public GameWindow Window { get; }

    /// <summary>
    /// The end of the list is the top. Only the top screen is updated and drawn.
    /// </summary>
    readonly List<GameScreen> _stack = new();
    readonly Dictionary<string, Func<GameScreen>> _factories = new();

    public GameScreen Current => _stack.Count == 0 ? null : _stack[^1];
    public int Depth => _stack.Count;

    public ScreenManager(GraphicsDevice graphicsDevice, ContentManager content, GameWindow window)
    {
        GraphicsDevice = graphicsDevice;
        Content = content;
        Window = window;
    }

    /// <summary>
    /// Registering a name again replaces its factory. Each Push builds a new screen instance.
    /// </summary>
    public void Register(string name, Func<GameScreen> factory) => _factories[name] = factory;

    /// <summary>Replace the stack with a single screen (used for main-menu navigation).</summary>
    public void NavigateTo(string screenName)
    {
        // A screen over a large scene blocks for a while when it opens. Go
        // through Loading first, so there is something drawn during the wait.
        if (SlowToLoad.Contains(screenName) && _factories.ContainsKey("Loading") && Current is not Scenes.LoadingScreen)
        {
            Scenes.LoadingScreen.Target = screenName;
            // LoadingScreen reads Target to go on to the real screen. Skipping the stop when
            // Loading is already current prevents a loop.
            NavigateToNow("Loading");
            return;
        }

        NavigateToNow(screenName);
    }

    /// <summary>Navigate without the Loading stop - for callers who already came through it.</summary>
    public void NavigateToNow(string screenName)
    {
        while (_stack.Count > 0) PopInternal();
        // Every screen is unloaded, top first, before the new one is built.
        Push(screenName);
    }

    /// <summary>Push a screen on top of the current one.</summary>
    public void Push(string screenName)
    {
        if (!_factories.TryGetValue(screenName, out var factory))
        {
            // An unknown name throws here, before the stack changes.
            throw new InvalidOperationException($"No screen registered with name '{screenName}'.");
        }

        var screen = factory();
        screen.AttachTo(this);
        _stack.Add(screen);
        screen.LoadContent();
    }

    /// <summary>The screen to fall back to when popping would empty the stack,
    /// so a screen pushed with nothing beneath it still has a way back.</summary>
    public Func<string> EmptyStackFallback { get; set; }

    public void Pop()
    {
        // The fallback runs only when this pop would leave nothing. It must name a registered
        // screen, or the last screen is popped as normal.
        if (_stack.Count <= 1 && EmptyStackFallback?.Invoke() is { Length: > 0 } fallback && _factories.ContainsKey(fallback))
        {
            // NavigateTo clears the stack itself, so slow screens still go through Loading.
            NavigateTo(fallback);
            return;
        }
        PopInternal();
    }

    /// <summary>Pop without the fallback.</summary>
    private void PopInternal()
    {
        // Popping an empty stack is a no-op.
        if (_stack.Count == 0)
        {
            return;
        }

        var top = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        // Unloaded after removal, so Current already points to the screen below.
        top.UnloadContent();
    }

    public void Update(GameTime gameTime)
    {
        // The layout audit's frame starts before the top screen updates.
        Diagnostics.LayoutAudit.BeginFrame();
        Current?.Update(gameTime);
    }

    public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        Current?.Draw(gameTime, spriteBatch);
    }

    /// <summary>Screens slow enough to open that they go through Loading first.</summary>
    static readonly HashSet<string> SlowToLoad = new() { "Town2D", "TownView", "PlayerHome" };
}

using WelneLia.Core;

namespace WelneLia.DesktopGL;

/// <summary>
/// MonoGame's desktop entry point — all game code lives in
/// <see cref="WelneLiaHost"/>.
/// </summary>
public class Game1 : WelneLiaHost
{
    /// <summary>
    /// Desktop build runs at a 1280x720 back buffer with the non-mobile layout.
    /// </summary>
    public Game1()
        : base(new HostOptions
        {
            BackBufferSize=(1280,720),
            IsMobile=false,
        }) { }
}

namespace WelneLia.Core.State;

/// <summary>
/// Owns the game's periodic autosave: accumulates elapsed game time and writes
/// the save once per 30 s elapsed, via
/// <see cref="GameState.SaveToDisk"/>.
/// </summary>
public class AutoSaveTimer
{
    private const double IntervalSeconds = 30.0;

    private double _elapsed;

    /// <summary>
    /// Call once per tick. Once the autosave interval has elapsed, writes
    /// the save and resets the accumulator.
    /// </summary>
    public void Update(Microsoft.Xna.Framework.GameTime gameTime)
    {
        // This counts elapsed game time, so the timer keeps running while the game speed is
        // Paused.
        _elapsed += gameTime.ElapsedGameTime.TotalSeconds;
        if (_elapsed < IntervalSeconds)
            return;

        // Resetting to zero drops any overshoot past 30 s.
        _elapsed = 0f;
        GameState.Instance.SaveToDisk();
    }
}

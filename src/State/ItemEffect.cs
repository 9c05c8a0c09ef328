namespace WelneLia.Core.State;

/// <summary>
/// How a catalog item affects the player when used. Every value has a no-op default.
/// </summary>
public record ItemEffect(double? SleepRestoreTo = null, double MoodBoost = 0, double? HomeworkBonus = null);

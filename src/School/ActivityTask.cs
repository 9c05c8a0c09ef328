using WelneLia.Core.Jobs;

namespace WelneLia.Core.School;

/// <summary>
/// Which game a lesson's task is played as. Sport and health are practised, not
/// quizzed, so their class activity should be visible play rather than
/// questions drawn from the class's category.
/// </summary>
public enum ActivityKind { Dodge, PaceRun, FreeThrows, JumpRope }

/// <summary>
/// A class task that the player plays rather than answers.
///
/// Four short minigames: dodge balls by moving between lanes, keep your heart
/// rate in the green on a pace run, time free throws with a marker, or jump
/// rope in rhythm. The lessons of a day cycle through them, so each is a
/// different activity.
/// </summary>
public sealed record ActivityTask(ActivityKind Kind, string Title, string Prompt, string Lesson)
    : WorkTask(Title, Prompt, Lesson)
{
    /// <summary>The activity for a given lesson index, cycling through all four.</summary>
    public static ActivityTask ForLesson(int lessonIndex) => ((ActivityKind)(((lessonIndex % 4) + 4) % 4)) switch
    {
        ActivityKind.PaceRun => new(ActivityKind.PaceRun, "Pace run",
                "Keep your heart rate in the green zone. Tap Stride to speed up; slow down and you drop out of the zone.",
                "Aerobic exercise works best at about 60 to 80 percent of your maximum heart rate.")
        {
            TimeLimit = 25
        },
        ActivityKind.FreeThrows => new(ActivityKind.FreeThrows, "Free throws",
                "Five shots. Press Shoot when the marker is in the green zone. It gets faster every shot.",
                "Basketball rewards steady technique and staying calm under pressure.")
        {
            TimeLimit = 40
        },
        ActivityKind.JumpRope => new(ActivityKind.JumpRope, "Jump rope",
                "Press Jump just before the rope reaches your feet. Twelve passes.",
                "Jump rope builds rhythm, coordination and cardio fitness.")
        {
            TimeLimit = 35
        },
        _ => new(ActivityKind.Dodge, "Dodgeball",
                "Tap a lane to move there and dodge the balls.",
                "Good footwork and quick reactions come from practice and a warm-up.")
        {
            TimeLimit = 30
        },
    };
}

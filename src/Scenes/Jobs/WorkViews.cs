using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Jobs;

namespace WelneLia.Core.Scenes.Jobs;

/// <summary>Creates the right interaction view for a task.</summary>
public static class WorkViews
{
    /// <summary>Creates a view without a font, for tests.</summary>
    public static WorkView CreateForTests(WorkTask task) => Create(null, task);

    /// <summary>
    /// The checks run in order, and any task that matches none of the listed types is cast to
    /// ChoiceTask; a task of any other type throws InvalidCastException.
    /// </summary>
    public static WorkView Create(SpriteFont font, WorkTask task) => task switch
    {
        SequenceTask s => new StackView(font, s),
        MatchTask m => new MatchView(font, m),
        ChangeTask c => new ChangeView(font, c),
        TimingTask t => new TimingView(font, t),
        _ => new ChoiceView(font, (ChoiceTask)task),
    };
}

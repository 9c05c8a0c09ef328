using WelneLia.Core.State;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.UI.Tour;

/// <summary>One step of a part.</summary>
/// <param name="Id">A stable name for the step.</param>
/// <param name="Text">What Bolt says. Given touch so the words can name the build's controls.</param>
/// <param name="Advance">Tap moves on, Event waits for a hook to report.</param>
/// <param name="Event">The name a step waits on.</param>
/// <param name="Target">The control to ring, or null for none.</param>
/// <param name="Pose">Bolt's pose while the step shows.</param>
public sealed record TourStep(
    string Id,
    Func<bool, string> Text,
    TourAdvance Advance = TourAdvance.Tap,
    string? Event = null,
    Func<Rectangle?>? Target = null,
    BoltPose Pose = BoltPose.Talk);

/// <summary>The state machine behind the guided tours, one of them per part.</summary>
/// <remarks>
/// The step position of each part is kept in the save; a position outside the part's steps
/// means the part is inactive. The home, build and town parts are independent positions, so
/// a save that already finished some keeps those done.
///
/// Every part is skippable. Skipping the home or town part ends both of them and marks the
/// offer as made; skipping or finishing the build part records the build tour version.
/// </remarks>
public sealed class TourEngine
{
    private readonly SaveModel _save;
    private readonly IReadOnlyList<TourStep> _steps;

    /// <summary>The version of the build part; a save below it has still to see the build tour.</summary>
    public const int BuildTourVersion = 1;

    /// <summary>Set when a restart of the tour has been asked for.</summary>
    public static bool RestartRequested { get; set; }

    public TourEngine(SaveModel save, TourPart part, IReadOnlyList<TourStep> steps)
    {
        _save = save;
        Part = part;
        _steps = steps;
    }

    public TourPart Part { get; }
    public IReadOnlyList<TourStep> Steps => _steps;

    public int Index
    {
        // Any part other than Home or Build reads the town position.
        get => Part switch
        {
            TourPart.Home => _save.TourHomeStep,
            TourPart.Build => _save.TourBuildStep,
            _ => _save.TourTownStep,
        };
        private set
        {
            if (Part is TourPart.Home) _save.TourHomeStep = value;
            else if (Part is TourPart.Build) _save.TourBuildStep = value;
            else _save.TourTownStep = value;
            StepChanged?.Invoke();
        }
    }

    /// <summary>Raised when the step position changes.</summary>
    public event Action? StepChanged;

    /// <summary>
    /// Any negative value or one at or past the count means inactive. With fourteen home steps, 14
    /// is as inactive as -1.
    /// </summary>
    public bool IsActive => Index >= 0 && Index < _steps.Count;

    public TourStep? Current => IsActive ? _steps[Index] : null;

    /// <summary>The step count shown at the foot of the bubble.</summary>
    public string Progress => IsActive ? $"Step {Index + 1} of {_steps.Count}" : "";

    public bool IsLast => IsActive && Index == _steps.Count - 1;

    public void Next()
    {
        if (!IsActive) return;
        // Moving past the last step finishes the part rather than leaving the index at the step
        // count, so the done marker is saved.
        if (Index + 1 >= _steps.Count) Finish();
        else Index++;
    }

    /// <summary>Called by the game's controls with an action, and returns true when it was the current step's goal so the press does not also fall through to the game.</summary>
    public bool Report(string key)
    {
        var step = Current;
        // Only an Event step whose name matches exactly moves on. A report during a Tap step or
        // for another step's event is ignored and returns false.
        if (step is not null && step.Advance == TourAdvance.Event && step.Event == key)
        {
            Next();
            return true;
        }
        return false;
    }

    /// <summary>Ends the tour whatever step it was on; the home and town parts end together.</summary>
    public void Skip()
    {
        if (Part is TourPart.Build) Finish();
        else
        {
            // Both positions go to -1 so TownPartDue stays false afterwards and the town part
            // never starts on its own after a skip from home.
            _save.TourHomeStep = -1;
            _save.TourTownStep = -1;
            _save.TourOffered = true;
            // These fields are written directly rather than through Index, so the event has to be
            // raised here.
            StepChanged?.Invoke();
        }
    }

    /// <summary>Writes the part done rather than only stopping, so it is never offered again.</summary>
    private void Finish()
    {
        // The setter writes -1 to the save and raises StepChanged, so listeners see the part go
        // inactive before the done marker below is written.
        Index = -1;
        if (Part is TourPart.Build) _save.TourBuildVersion = BuildTourVersion;
        else
        {
            _save.TourOffered = true;
        }
    }

    /// <summary>Jumps to a step, clamped to the part's range.</summary>
    public void GoTo(int index) => Index = Math.Clamp(index, -1, _steps.Count);

    /// <summary>A save offers the tour when it was never offered and the home part is not running.</summary>
    public static bool ShouldOffer(SaveModel save) => !save.TourOffered && save.TourHomeStep < 0;

    /// <summary>A player who says yes gets the home and town parts from the start.</summary>
    public static void AcceptOffer(SaveModel save) => Restart(save);

    /// <summary>Declining marks the offer as made for good.</summary>
    public static void DeclineOffer(SaveModel save) => save.TourOffered = true;

    /// <summary>A save below the current build tour version has still to see the build part.</summary>
    public static bool BuildTourDue(SaveModel save) => save.TourBuildVersion < BuildTourVersion;

    /// <summary>Puts the home and town parts back to the start and asks for a restart.</summary>
    public static void Restart(SaveModel save)
    {
        save.TourHomeStep = 0;
        // Resetting town to 0 makes TownPartDue true as soon as the home part ends.
        save.TourTownStep = 0;
        // Set here too, so ShouldOffer does not offer the tour again once it has been restarted.
        save.TourOffered = true;
        RestartRequested = true;
    }

    /// <summary>The town part is due once the home part is done and the town part has not finished.</summary>
    public static bool TownPartDue(SaveModel save) => save.TourHomeStep < 0 && save.TourTownStep >= 0;
}

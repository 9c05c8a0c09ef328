using System;
using WelneLia.Core.Input;
using WelneLia.Core.Net;
using WelneLia.Core.Screens;
using WelneLia.Core.Time;
using WelneLia.Core.State;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

/// <summary>Per-frame XP plumbing for XP-charged game logins: feeds the wall
/// clock to the shared meter, applies its display reading to the local save,
/// and flips the game to the out-of-XP gate when play runs out. No-op when
/// signed out and on screens that can't be charged.</summary>
public static class XpGate
{
    private static readonly IdleTracker Idle = new();

    /// <summary>Screens where play is not charged and the gate has nothing to do:
    /// nobody is playing at login, the XP store, or the gate itself.</summary>
    private static bool IsFree(GameScreen screen) => screen is null
        or LoginScreen or StoreScreen or OutOfXpScreen or LoadingScreen or GameStartScreen or SettingsScreen;

    /// <summary>The 2D and 3D overworlds: the only places the time-of-day clock runs
    /// (a pause menu or dialogue in front of them must stop the meter too).</summary>
    private static bool IsWorld(GameScreen screen) => screen is
        PlayerHomeScreen or PlayerHome3DScreen or Town2DScreen or TownScreen;

    public static void Frame(double seconds, ScreenManager screens)
    {
        if (!TelnelinSession.Instance.IsSignedIn) return;
        var meter = XpMeter.Instance;
        var screen = screens.Current;

        // Attention = keys, pointer movement and buttons, or touches.
        var now = DateTime.UtcNow;
        var pressed = Keyboard.GetState().GetPressedKeys();
        var pointer = PointerInput.GetState();
        int touches = Microsoft.Xna.Framework.Input.Touch.TouchPanel.GetState().Count;
        // Mixes pointer position and buttons into one number with large prime multipliers and high
        // bit flags, so any move or click changes it and the idle tracker sees activity.
        long fingerprint = pointer.X * 7919L ^ pointer.Y * 104729L
            ^ (pointer.LeftButton == ButtonState.Pressed ? 1L << 40 : 0)
            ^ (pointer.RightButton == ButtonState.Pressed ? 1L << 41 : 0);
        // Held keys are folded in too, so pressing a different key also counts as a change.
        foreach (var key in pressed) fingerprint = fingerprint * 31 + (int)key;
        Idle.Observe(fingerprint, pressed.Length > 0 || touches > 0
            || pointer.LeftButton == ButtonState.Pressed, now);

        // Login, the XP store and these drawn loading screens are never charged.
        bool free = IsFree(screen);
        // Time only flows when someone is plausibly there: focused, recently
        // active, and not paused in the world.
        bool eligible = !free && WindowFocus.IsActive && !Idle.IsIdle(now)
            && (!IsWorld(screen) || !TimeControl.IsPaused);
        // The meter ticks every frame, with zero seconds when play is not charged, so it can still
        // sync and update its state.
        meter.Tick(eligible ? seconds : 0);
        // Free screens leave the save and the gate alone, which keeps the store and the gate from
        // pushing another copy of the gate.
        if (free) return;
        GameState.Instance.Save.UsersXp = meter.DisplayBalance;
        if (!meter.IsPlayable)
        {
            // Saved to disk before blocking play, so progress survives if the player leaves from
            // the gate.
            GameState.Instance.SaveToDisk();
            screens.Push("OutOfXp");
        }
    }
}

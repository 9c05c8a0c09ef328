using WelneLia.Core.State;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Time;

/// <summary>
/// In-game clock. One day = 24 game hours = 24 real minutes at normal speed
/// (one real second = one game minute). <see cref="GameState.GameTimeSeconds"/>
/// counts game seconds and persists with the save.
/// <see cref="Sleep"/> skips to the next 06:00.
/// </summary>
public class GameClock
{
    /// <summary>
    /// Because this is 60, the Update factor makes one real second equal one game minute at scale
    /// 1.
    /// </summary>
    private const double SecondsPerGameMinute = 60.0;     // game seconds per game minute
    private const double SecondsPerHour = 3600.0;
    private const double SecondsPerDay = 3600.0 * 24.0;
    public const int WakeHour = 6;

    private readonly SaveModel _save;
    private int _lastHour = -1;
    private int _lastDayIndex = -1;
    private bool _wasSchoolWindowLastTick;
    private bool _wasWorkWindowLastTick;

    /// <summary>Fires once each time the in-game clock rolls over into a new hour.</summary>
    public event System.Action? OnHourChanged;

    /// <summary>Fires once each time the in-game clock rolls over into a new day.</summary>
    public event System.Action? OnNewDay;

    /// <summary>Fires once on the tick when the time crosses into a school class window.</summary>
    public event System.Action? OnEnterSchoolWindow;

    /// <summary>Fires once on the tick when the time crosses into a work shift window.</summary>
    public event System.Action? OnEnterWorkWindow;

    public GameClock(SaveModel save)
    {
        _save = save;
        // Seeding from the loaded time stops a spurious hour or day event on the first tick.
        _lastHour = Hour;
        _lastDayIndex = DayIndex;
    }

    public double GameTimeSeconds => _save.GameTimeSeconds;

    public int DayIndex => (int)System.Math.Floor(_save.GameTimeSeconds / SecondsPerDay);

    public string Weekday => SaveModel.DaysOfWeek[Mod(DayIndex, 7)];

    public int Hour => (int)System.Math.Floor(Mod(_save.GameTimeSeconds, SecondsPerDay) / SecondsPerHour);

    public int Minute => (int)System.Math.Floor(Mod(_save.GameTimeSeconds, SecondsPerHour) / SecondsPerGameMinute);

    public bool IsWeekday => Weekday is not ("Sat" or "Sun");

    /// <summary>True during the weekday classes window (08:00–12:00).</summary>
    public bool IsSchoolWindow => IsWeekday && Hour >= 8 && Hour < 12;

    /// <summary>True during the weekday work window (15:00–18:00).</summary>
    public bool IsWorkWindow => IsWeekday && Hour >= 15 && Hour < 18;

    public bool IsNight => Hour >= 18 || Hour < 5;

    public void Update(GameTime gameTime, bool advanceTime = true)
    {
        if (!advanceTime || TimeControl.IsPaused)
            return;

        // Example: a 1/60 s frame at Fast (3) adds 3 game seconds; on a bus at Normal it adds 0.1
        // × 60 × 1/60 = 0.1.
        double gameSeconds = gameTime.ElapsedGameTime.TotalSeconds
                             * TimeControl.ClockScale
                             * SecondsPerGameMinute;
        Step(gameSeconds);
    }

    /// <summary>
    /// Adds <paramref name="gameMinutes"/> of game time immediately, in one-minute steps, firing the
    /// same hour / new-day / window-entry events the per-frame <see cref="Update"/> tick would.
    /// </summary>
    public void AdvanceGameMinutes(double gameMinutes)
    {
        double remaining = gameMinutes;
        const double stepMinutes = 1.0;                 // one game minute
        // Stepping one minute at a time means a long skip still fires every hour, day and window
        // entry in order. A zero or negative amount does nothing.
        while (remaining > 0)
        {
            double m = System.Math.Min(stepMinutes, remaining);
            Step(m * SecondsPerGameMinute);
            remaining -= m;
        }
    }

    /// <summary>Advances one slice of game time and fires the boundary events.</summary>
    private void Step(double gameSeconds)
    {
        _save.GameTimeSeconds += gameSeconds;
        // Pay runs before the day event, so OnNewDay handlers already see Friday pay.
        HandlePayCycle();
        if (Hour != _lastHour)
        {
            _lastHour = Hour;
            OnHourChanged?.Invoke();
        }
        if (DayIndex != _lastDayIndex)
        {
            _lastDayIndex = DayIndex;
            // Days counts each rollover seen; a single large Step that crosses several days still
            // adds only 1.
            _save.Days += 1;
            OnNewDay?.Invoke();
        }
        bool schoolWindowNow = IsSchoolWindow;
        if (schoolWindowNow && !_wasSchoolWindowLastTick)
            OnEnterSchoolWindow?.Invoke();
        _wasSchoolWindowLastTick = schoolWindowNow;
        bool workWindowNow = IsWorkWindow;
        if (workWindowNow && !_wasWorkWindowLastTick)
            OnEnterWorkWindow?.Invoke();
        _wasWorkWindowLastTick = workWindowNow;
    }

    /// <summary>Game seconds from the current time until the next 06:00 (a full day if already at or past it).</summary>
    public static double SecondsUntilWake(double gameTimeSeconds)
    {
        double intoDay = Mod(gameTimeSeconds, SecondsPerDay);
        double wakeOffset = WakeHour * SecondsPerHour;
        // Exactly at 06:00 this returns a full day, not zero.
        return intoDay < wakeOffset ? wakeOffset - intoDay : SecondsPerDay - intoDay + wakeOffset;
    }

    /// <summary>Full sleep: snap sleep to 100% and skip game time to the next 06:00.</summary>
    public void Sleep()
    {
        _save.Sleep = 100;
        // This jumps time directly without Step, so no hour, day, window or pay events fire for
        // the skipped span, and the next Step reports the change.
        _save.GameTimeSeconds += SecondsUntilWake(_save.GameTimeSeconds);
    }

    /// <summary>
    /// Friday pay, Sunday new week. Runs every tick but triggers once per crossing.
    /// </summary>
    private void HandlePayCycle()
    {
        // PaidThisWeek latches pay to once per Friday and the reset to once per Sunday. Example:
        // Fri pays, Sat nothing, Sun clears and starts the week.
        if (Weekday == "Fri" && !_save.PaidThisWeek)
        {
            WelneLia.Core.Finance.FinanceEngine.PayDay(_save);
            _save.PaidThisWeek = true;
        }
        else if (Weekday == "Sun" && _save.PaidThisWeek)
        {
            _save.PaidThisWeek = false;
            BudgetCalculator.StartNewWeek(_save);
        }
    }

    /// <summary>
    /// Keeps the result in [0, n) for negative inputs, unlike plain %.
    /// </summary>
    private static double Mod(double a, double n) => ((a % n) + n) % n;
    private static int Mod(int a, int n) => ((a % n) + n) % n;
}

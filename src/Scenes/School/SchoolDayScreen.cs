/*
 * Rebuilds the school-day panel every frame in immediate mode and sends the player into enrolment,
 * class sessions, homework and the report card. Update passes through a fixed gate: header and
 * attendance mark, then enrolment, then weekend, then any school event, then AutoAttend. Only past
 * all of these does it draw the period rows and the lunch, wait and homework controls. Static
 * _autoDay and AutoTried remember which periods were pushed automatically, so that memory holds
 * across screen instances for one game day.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Jobs;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes.School;

/// <summary>
/// The school day as a set of choices rather than a clock. Time only passes when you do
/// something with time in it.
/// </summary>
public sealed class SchoolDayScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.School;

    public SchoolDayScreen() { }

    /// <summary>
    /// These are static so that a fresh screen on the same game day does not push the same classes
    /// again. AutoAttend clears AutoTried whenever the game day differs from _autoDay.
    /// </summary>
    private static int _autoDay = -1;
    private static readonly HashSet<int> AutoTried = new();

    private readonly NeedsSystem _needs = new();
    /// <summary>
    /// Stays null when there is no school soundscape, and Update then plays no spot sounds.
    /// </summary>
    private WelneLia.Core.Audio.SpotScheduler? _spots;
    private string _eventResult = "";
    /// <summary>
    /// Limits the automatic push of Enrol to once per screen instance. Without it, returning while
    /// still unenrolled would push Enrol again on every frame.
    /// </summary>
    private bool _enrolShown;

    protected override void OnLoaded()
    {
        var soundscape = WelneLia.Core.Audio.Soundscapes.ForStyle("school");
        if (soundscape == null) { return; }
        var clock = State.GameState.Instance.Clock;
        // The night flag comes from the day-night curve at the fractional hour, so 7:30 is
        // evaluated at 7.5.
        WelneLia.Core.Audio.AudioService.SetScene(soundscape, WelneLia.Core.World.DayNightCycle.Evaluate(clock.Hour + clock.Minute / 60.0).Night);
        _spots = new WelneLia.Core.Audio.SpotScheduler(soundscape.Spots);
    }

    public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
    {
        if (_spots != null)
        {
            foreach (var spot in _spots.Update((float)gameTime.ElapsedGameTime.TotalSeconds))
            {
                WelneLia.Core.Audio.AudioService.PlaySfx(spot.Name, spot.Volume, 0.05f, spot.Pan);
            }
        }
        BeginFrame();
        SaveModel save = State.GameState.Instance.Save;
        SchoolState s = save.School;
        Rectangle p = PanelBounds;
        int x = p.X + 30, w = p.Width - 60;
        int now = SchoolService.MinuteOfDay(save);
        int weekday = SchoolService.Weekday(save);
        // The array is indexed by Weekday, so Weekday must return 0 to 6 with 0 for Sunday. Minute
        // 545 shows as 09:05.
        string[] dow = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

        // When Frame returns false, the rest of the frame is skipped, including the attendance
        // mark.
        if (!Frame("School day", $"{dow[weekday]}, {now / 60:00}:{now % 60:00}")) return;

        // Runs on every drawn frame, before the enrolment and weekend checks.
        SchoolService.MarkPresent(save);

        int y = p.Y + 100;

        if (!s.Enrolled)
        {
            y += Wrapped("Welcome to high school! Before your first class, choose two electives to go with your six core classes.", x, y, w, Theme.Text) + 8;
            if (!_enrolShown)
            {
                _enrolShown = true;
                Screens.Push("Enrol");
            }
            if (Btn("enrol", "Choose your classes", new Rectangle(x, y, 280, 48), ButtonStyle.Primary))
            {
                Screens.Push("Enrol");
            }
            return;
        }

        if (!Timetable.IsSchoolDay(weekday))
        {
            Wrapped("There is no school today. School runs Monday to Friday, from 8:00 to 12:00.", x, y, w, Theme.TextMuted);
            if (Btn("card", "Report card", new Rectangle(x, y + 70, 220, 48), ButtonStyle.Secondary))
            {
                Screens.Push("ReportCard");
            }
            return;
        }

        var day = SchoolService.Today(save);
        var log = SchoolService.Log(save, SchoolService.GameDay(save));

        // A triggered event takes over the whole panel. No rows are drawn and AutoAttend does not
        // run until MaybeTrigger returns null.
        SchoolEventDef? ev = SchoolEvents.MaybeTrigger(save);
        if (ev != null)
        {
            UpdateEvent(save, ev, x, y, w, p);
            return;
        }

        if (log.Skipped)
        {
            y += Wrapped("You skipped school today, so classes are closed to you.", x, y, w, Theme.Warning);
        }
        else if (s.EnrolledDay > SchoolService.GameDay(save))
        {
            y += Wrapped("Your classes start on the next school day.", x, y, w, Theme.Warning);
        }

        // Called before any row is drawn. When it pushes a class, the frame stops here.
        if (AutoAttend(save, day, log, now))
        {
            return;
        }

        const int rowH = 58;
        int num = 0;
        foreach (var pr in day)
        {
            var row = new Rectangle(x, y, w, rowH - 6);
            Card(row, false);
            if (pr.Kind == PeriodKind.Lunch)
            {
                Text($"{pr.StartMinute / 60}:{pr.StartMinute % 60:00} - {pr.EndMinute / 60}:{pr.EndMinute % 60:00}", row.X + 14, row.Y + 6, Theme.TextMuted);
                Text("Lunch", row.X + 190, row.Y + 6, Theme.Text);
                if (log.Lunch)
                {
                    Text("Done", row.Right - 120, row.Y + 6, Theme.Success);
                }
                else if (now >= pr.StartMinute - 5 && now < pr.EndMinute - 5 && !log.Skipped)
                {
                    Text("Choose your lunch below", row.X + 190, row.Y + 6 + Font.LineSpacing, Theme.Accent);
                }
                else
                {
                    Text(now < pr.StartMinute ? "Later" : "Missed", row.Right - 120, row.Y + 6, Theme.TextMuted);
                }
                y += rowH;
                continue;
            }

            num++;
            var def = ClassCatalog.Get(pr.ClassId!);
            var rec = SchoolService.Record(save, pr.ClassId!);
            Text($"Class {num}", row.X + 14, row.Y + 6, Theme.TextMuted);
            Text(pr.Label, row.X + 190, row.Y + 6, Theme.Text);
            if (rec != null && def != null)
            {
                var g = Grading.Percent(rec);
                var lvl = Coursework.SeriesLevel(rec, def);
                int seriesLen = def.LessonCount(lvl);

                // The lesson number is capped at the series length, so 10 of 10 lessons done shows
                // Lesson 10 of 10, not 11.
                Text($"{Difficulty.LevelName(lvl)}   Lesson {System.Math.Min(rec.LessonsDone + 1, System.Math.Max(1, seriesLen))} of {seriesLen}" +
                     (g.HasValue ? $"   Grade {g.Value:0}% ({Grading.Letter(g.Value)})" : ""),
                    row.X + 190, row.Y + 6 + Font.LineSpacing, Theme.TextMuted);
            }

            if (log.Attended.Contains(pr.Index))
            {
                TextRight("Attended", row.Right - 16, row.Y + 14, Theme.Success);
            }
            else if (SchoolService.CannotAttend(save, pr.Index) == null)
            {
                if (Btn("go" + pr.Index, "Attend class", new Rectangle(row.Right - 200, row.Y + 3, 190, row.Height - 6), ButtonStyle.Primary))
                {
                    // The period is handed to the session through the static NextPeriod, which has
                    // to be set before the push.
                    ClassSessionScreen.NextPeriod = pr.Index;
                    Screens.Push("ClassSession");
                }
            }
            else
            {
                // Later appears only before school starts. After that, a class that cannot be
                // attended reads Skipped or Missed.
                TextRight(now < Timetable.SchoolStart ? "Later" : (log.Skipped ? "Skipped" : "Missed"), row.Right - 16, row.Y + 14, Theme.TextMuted);
            }
            y += rowH;
        }

        y += 2;

        // A result from an event choice waits until a frame reaches the rows, is shown once, and
        // is then cleared.
        if (_eventResult.Length > 0)
        {
            Say(_eventResult, true);
            _eventResult = "";
        }

        LunchAndWait(save, day, log, now, x, y, w, p);
        MessageLine();
    }

    /// <summary>
    /// Push straight through every period you can attend rather than waiting for you to
    /// ask. A class you cannot attend is left alone, as is lunch, which is a spend you make
    /// rather than a thing that happens to you.
    /// </summary>
    private bool AutoAttend(WelneLia.Core.State.SaveModel save, System.Collections.Generic.IReadOnlyList<Period> day, WelneLia.Core.School.SchoolDayLog log, int now)
    {
        // Nothing is attended automatically on a skipped day or before enrolled classes begin.
        if (log.Skipped || save.School.EnrolledDay > WelneLia.Core.School.SchoolService.GameDay(save))
        {
            return false;
        }

        // Each class is sent to once per day.
        int day0 = WelneLia.Core.School.SchoolService.GameDay(save);
        if (_autoDay != day0)
        {
            _autoDay = day0;
            AutoTried.Clear();
        }

        // First requires a lunch period in the day's list. Only school days reach this point.
        var lunch = day.First(p => p.Kind == WelneLia.Core.School.PeriodKind.Lunch);

        // Stop while lunch is open, so that you can choose it.
        if (!log.Lunch && now >= lunch.StartMinute - 5 && now < lunch.EndMinute - 5)
        {
            // Returning false lets Update draw the rows and LunchAndWait's lunch buttons.
            return false;
        }

        foreach (var pr in day)
        {
            // Each class is pushed at most once a day. Once it has been tried, it is left to the
            // Attend button, even if the session ended without attendance. Only the first eligible
            // period is pushed; the next one waits for a later frame, after the player returns.
            if (pr.Kind != WelneLia.Core.School.PeriodKind.Class || log.Attended.Contains(pr.Index) || AutoTried.Contains(pr.Index)
                || WelneLia.Core.School.SchoolService.CannotAttend(save, pr.Index) != null)
            {
                continue;
            }

            AutoTried.Add(pr.Index);
            ClassSessionScreen.NextPeriod = pr.Index;
            Screens.Push("ClassSession");
            return true;
        }

        return false;
    }

    private void UpdateEvent(SaveModel save, SchoolEventDef e, int x, int y, int w, Rectangle p)
    {
        var card = new Rectangle(x, y, w, p.Height - 170);
        Card(card, false);
        Text(e.Title, x + 20, y + 16, Theme.Accent);
        int cy = y + 16 + Font.LineSpacing + 10;
        cy += Wrapped(SchoolEvents.TextOf(save, e), x + 20, cy, w - 40, Theme.Text) + 16;

        for (int i = 0; i < e.Choices.Count; i++)
        {
            var c = e.Choices[i];
            // A negative Cash is a cost and is shown as a positive price, so -15 reads as ($15).
            string label = c.Cash < 0 ? $"{c.Text} (${-c.Cash:0})" : c.Text;
            if (Btn("ev" + i, label, new Rectangle(x + 20, cy + i * 58, System.Math.Min(w - 40, 820), 50), ButtonStyle.Secondary, SchoolEvents.CanChoose(save, c)))
            {
                // Choose's message is held for a later frame, and the save is written at once.
                _eventResult = SchoolEvents.Choose(save, i);
                State.GameState.Instance.SaveToDisk();
            }
        }
        MessageLine();
    }

    private void LunchAndWait(SaveModel save, System.Collections.Generic.IReadOnlyList<Period> day, WelneLia.Core.School.SchoolDayLog log, int now, int x, int y, int w, Rectangle p)
    {
        var lunch = day.First(pr => pr.Kind == PeriodKind.Lunch);

        if (!log.Lunch && !log.Skipped && now >= lunch.StartMinute - 5 && now < lunch.EndMinute - 5)
        {
            // The buttons share the width less 20 px, with a 10 px gap after each. Three options
            // in a width of 900 are 293 px each and end at 899.
            int each = (w - 20) / SchoolService.LunchOptions.Count;
            for (int i = 0; i < SchoolService.LunchOptions.Count; i++)
            {
                var o = SchoolService.LunchOptions[i];
                string label = o.Cost > 0 ? $"{o.Name} (${o.Cost:0.00})" : o.Name;
                if (Btn("lunch" + o.Id, label, new Rectangle(x + i * (each + 10), y, each, 44), ButtonStyle.Secondary))
                {
                    HireResult r = SchoolService.TakeLunch(save, o);
                    Say(r.Message, r.Ok);
                    if (r.Ok)
                    {
                        // The clock jumps to 5 minutes before lunch ends, by at least 5 minutes,
                        // which closes the lunch window. From 12:00, with lunch ending at 12:30,
                        // it moves 25 minutes to 12:25.
                        State.GameState.Instance.Clock.AdvanceGameMinutes(System.Math.Max(5, lunch.EndMinute - now - 5));
                    }
                }
            }
            y += 52;
        }

        if (now < Timetable.SchoolStart && !log.Skipped)
        {
            int wait = Timetable.SchoolStart - now;
            if (Btn("wait", $"Wait for school to start ({wait} min)", new Rectangle(x, p.Bottom - 70, 360, 44), ButtonStyle.Secondary))
            {
                // Waiting advances the clock and runs the needs system for the same number of
                // minutes.
                State.GameState.Instance.Clock.AdvanceGameMinutes(wait);
                _needs.Tick(save, wait);
            }
        }

        else if (now >= Timetable.SchoolEnd)
        {
            Text("School is over for today.", x, p.Bottom - 120, Theme.TextMuted);
        }

        int pending = Coursework.Pending(save).Count;
        // Placed left of the report card: a 30 px margin, the 220 px card, a 10 px gap, then this
        // 240 px button.
        if (Btn("hw", pending > 0 ? $"Homework ({pending})" : "Homework and study", new Rectangle(p.Right - 30 - 220 - 10 - 240, p.Bottom - 70, 240, 44), ButtonStyle.Secondary))
        {
            Screens.Push("Homework");
        }
        if (Btn("card", "Report card", new Rectangle(p.Right - 30 - 220, p.Bottom - 70, 220, 44), ButtonStyle.Secondary))
        {
            Screens.Push("ReportCard");
        }
    }
}

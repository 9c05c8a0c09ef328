/*
 * One class period runs as a three-phase screen: the lesson reader, a check in one of several
 * formats, and a result page. OnLoaded consumes the static NextPeriod handed over by the school
 * day and asks SchoolService for the period session. It then seeds the quiz and the chosen format
 * from the save's day count and the period index. Update draws the header and dispatches on the
 * phase. UpdateCheck runs whichever format object is set until it reports done. Finish then
 * records the score, advances the clock and needs, builds the result text and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes.School;

/// <summary>
/// One class session: read the lesson, then pass its quick check. Finishing records the score, updates the
/// grade and moves the clock on. Period sessions come from the school day (set <see cref="NextPeriod"/>
/// before pushing).
/// </summary>
public sealed class ClassSessionScreen : QuizScreenBase
{
    public const string Motto = "The application of knowledge is power.";

    /// <summary>Set by the school day screens: the period to attend (-1 means none).</summary>
    public static int NextPeriod = -1;
    /// <summary>
    /// _session stays null when no period was handed over or BeginPeriod gave none; Update then
    /// shows only the "nothing to attend" panel.
    /// </summary>
    private PeriodSession _session;
    /// <summary>
    /// The quiz run is built for every session, even when another format is picked, because tests,
    /// the quiz fallback and the test summary in Finish read it.
    /// </summary>
    private QuizRun _run;
    private string _result = "";
    private Phase _phase;
    /// <summary>
    /// Starts as Quiz; SetUpFormat may turn a requested format back into Quiz when its data is
    /// missing.
    /// </summary>
    private CheckFormat _format = CheckFormat.Quiz;
    private RapidFireRun _rapid;
    private MemoryGame _memory;
    private BattleRun _battle;
    private ActivityTask _activity;
    /// <summary>
    /// The view is created the first frame the activity check runs and then reused, so its progress
    /// carries across frames.
    /// </summary>
    private Jobs.WorkView _activityView;
    private ActivityRun _practical;
    /// <summary>
    /// The lesson reader's page index, clamped each frame to the lesson's page count.
    /// </summary>
    private int _page;
    /// <summary>
    /// Ticked in Finish for the minutes spent in class.
    /// </summary>
    private readonly NeedsSystem _needs = new();

    private enum Phase { Lesson, Check, Done }

    protected override UiArea Area => UiArea.School;

    protected override void OnLoaded()
    {
        // Practical activities and work tasks draw real objects - make sure their art is loaded.
        Jobs.JobSprites.Initialize(Content);
        SaveModel save = GameState.Instance.Save;
        // The school day hands over a specific period; otherwise there is nothing to attend.
        if (NextPeriod >= 0)
        {
            _session = SchoolService.BeginPeriod(save, NextPeriod);
        }
        // NextPeriod is reset after every load, so a later push without a fresh period finds
        // nothing to attend.
        NextPeriod = -1;
        if (_session != null)
        {
            // The seed is fixed per day and period: day 10, period 2 gives 10 x 31 + 2 = 312, so
            // reopening that period the same day shuffles the quiz the same way.
            _run = new QuizRun(_session.Questions, new Random(save.Days * 31 + _session.PeriodIndex));
        }

        if (_session != null)
        {
            // A test is always a plain quiz.
            SetUpFormat(save, _session.Kind == StepKind.Test ? CheckFormat.Quiz : _session.Format);
        }
    }

    /// <summary>Pick the quick-check format. Formats that need their own data fall back to a quiz.</summary>
    private void SetUpFormat(SaveModel save, CheckFormat format)
    {
        PeriodSession s = _session;
        // This seed is separate from the quiz seed; day 10, period 2 gives 10 x 53 + 2 = 532.
        var rng = new Random(save.Days * 53 + s.PeriodIndex);
        // All format objects are cleared first, so only the one for the final format can be
        // non-null. UpdateCheck keys each case on both the format and its object.
        _rapid = null;
        _memory = null;
        _battle = null;
        _activity = null;
        _practical = null;

        switch (format)
        {
            case CheckFormat.RapidFire:
                // When Build returns null for the lesson, the format drops back to a plain quiz.
                _rapid = RapidFireRun.Build(s.ClassId, s.Level, s.LessonIndex, RapidFireRun.Statements, rng);
                if (_rapid == null)
                {
                    format = CheckFormat.Quiz;
                }

                break;
            case CheckFormat.Memory:
                _memory = MemoryGame.Build(s.ClassId, s.Level, s.LessonIndex, rng);
                if (_memory == null)
                {
                    format = CheckFormat.Quiz;
                }

                break;
            case CheckFormat.Battle:
                // The boss: 8 questions from the lesson - a hard review.
                _battle = new BattleRun(SchoolService.PickQuestions(s.ClassId, s.Level, s.LessonIndex, BattleRun.Questions, rng), rng);
                break;
            case CheckFormat.Activity:
                // A negative lesson index is clamped to 0 before being passed to ForLesson.
                int act = Math.Max(0, s.LessonIndex);
                // If ForLesson returns null, _format stays Activity, but the null guard in
                // UpdateCheck drops through to the quiz.
                _activity = ActivityTask.ForLesson(act);
                break;
            case CheckFormat.Practical:
                // If no practical is authored for the lesson, this falls back to a quick check.
                _practical = ClassCatalog.Activity(s.ClassId, s.Level, s.LessonIndex) is { } aDef
                    ? ActivityRun.Create(aDef, rng) : null;
                if (_practical == null)
                {
                    format = CheckFormat.Quiz;
                }
                break;
        }

        _format = format;
    }

    /// <summary>
    /// Activity and practical names come from their task titles, with fixed text when the title is
    /// missing. Every other format, Quiz included, reads "Quick check".
    /// </summary>
    private string FormatName => _format switch
    {
        CheckFormat.RapidFire => "Rapid fire",
        CheckFormat.Memory => "Memory match",
        CheckFormat.Battle => "Review battle",
        CheckFormat.Activity => _activity?.Title ?? "Activity",
        CheckFormat.Practical => _practical?.Title ?? "Practical",
        _ => "Quick check",
    };

    /// <summary>
    /// The header line shows the class, the lesson or test label and the level, followed by the
    /// phase's action hint. Then the body rectangle is handed to the current phase.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        SaveModel save = GameState.Instance.Save;
        var area = ImmediateScreen.PanelBounds;
        int px = area.X + 30;
        int pw = area.Width - 60;

        if (_session == null || _run == null)
        {
            if (Frame("Class", "Nothing to attend right now."))
            {
                Wrapped("That class cannot be attended now. Check the school day for the next period.",
                    px, area.Y + 100, pw, Theme.TextMuted);
            }

            return;
        }

        ClassDef cls = ClassCatalog.Get(_session.ClassId);
        bool test = _session.Kind == StepKind.Test;
        string sub = test
            ? cls.Name + " - " + _session.Step.Label
            : $"{cls.Name} - lesson {_session.LessonIndex + 1}";
        sub += "   (" + Difficulty.LevelName(_session.Level) + ")";
        string action = _phase == Phase.Lesson
            ? (test ? "Today is a test." : "Read the lesson, then: " + FormatName.ToLowerInvariant() + ".")
            : (_phase == Phase.Check ? (test ? "Test" : FormatName) : "Class finished");
        Text(sub, px, area.Y + 24, Theme.Text);
        Text(action, px, area.Y + 24 + Font.LineSpacing + 4, Theme.TextMuted);

        // Leaving is not offered during the check, so a started check runs to its end through
        // Finish. Leaving from the lesson saves and pops without recording a score.
        if (_phase != Phase.Check && Btn("back", _phase == Phase.Done ? "Done" : "Leave class",
                new Rectangle(area.Right - 30 - 160, area.Y + 20, 160, 40), ButtonStyle.Secondary, true))
        {
            GameState.Instance.SaveToDisk();
            Screens.Pop();
            return;
        }

        // The body starts 100 pixels below the panel top, under the two header lines, and stops 30
        // pixels above the panel bottom.
        var body = new Rectangle(px, area.Y + 100, pw, area.Height - 130);
        switch (_phase)
        {
            case Phase.Lesson:
                UpdateLesson(body);
                break;
            case Phase.Check:
                // The motto heads every check except a test.
                if (!test)
                {
                    TextItalic(Motto, body.X, body.Y, Theme.Accent);
                    int mottoSpace = Font.LineSpacing + 14;
                    // The check area shrinks by the motto height plus 14, so the format views draw
                    // beneath it.
                    body = new Rectangle(body.X, body.Y + mottoSpace, body.Width, body.Height - mottoSpace);
                }

                UpdateCheck(save, body, gameTime.ElapsedGameTime.TotalSeconds, gameTime);
                break;
            // The done phase shows the result text. When StrategyReferral returns a referral, it
            // also shows the referral message, a button to the strategies screen and promo buttons
            // beside it.
            default:
                int y = body.Y;
                y += Wrapped(_result, px, y, pw, Theme.Text) + 10;
                // Weak work points the student at the Learning Strategies course.
                Referral referral = StrategyReferral.For(save, _session.ClassId);
                if (referral != null)
                {
                    y += Wrapped(referral.Message, px, y, pw, Theme.Warning) + 10;
                    if (Btn("telnelin", "Open the strategies lessons", new Rectangle(px, y, 340, 48),
                            ButtonStyle.Primary, true))
                    {
                        Screens.Push("Telnelin");
                    }

                    PromoRow("promo", referral.Promos, px + 350, y, pw - 350, 48, ButtonStyle.Secondary);
                }
                break;
        }
    }

    /// <summary>
    /// Each format frame returns false while still in progress, so nothing is recorded until it
    /// reports done. Cases also guard on their object, so a format with a null object falls through
    /// to the plain quiz below.
    /// </summary>
    private void UpdateCheck(SaveModel save, Rectangle area, double dt, GameTime gameTime)
    {
        switch (_format)
        {
            case CheckFormat.RapidFire when _rapid != null:
                if (!RapidFireFrame(_rapid, area, dt))
                {
                    return;
                }

                Finish(save, _rapid.Percent, $"Rapid fire: {_rapid.CorrectCount} of {_rapid.Items.Count} right");
                return;
            case CheckFormat.Memory when _memory != null:
                if (!MemoryFrame(_memory, area, dt))
                {
                    return;
                }

                // Memory match always ends with every pair found; its Percent is what is graded.
                Finish(save, _memory.Percent, $"Memory match: every pair found in {_memory.Turns} turns");
                return;
            case CheckFormat.Battle when _battle != null:
                if (!BattleFrame(_battle, area))
                {
                    return;
                }

                Finish(save, _battle.Percent,
                    _battle.Won ? "Review battle: you beat the boss" : $"Review battle: {_battle.Correct} right answers");
                return;
            case CheckFormat.Practical when _practical != null:
                if (!PracticalFrame(_practical, area))
                {
                    return;
                }

                Finish(save, _practical.Percent, _practical.Title ?? "");
                return;
            case CheckFormat.Activity when _activity != null:
                int ay = area.Y;
                Text(_activity.Title, area.X, ay, Theme.Accent);
                ay += Font.LineSpacing + 6;
                ay += Wrapped(_activity.Prompt, area.X, ay, area.Width, Theme.TextMuted) + 6;
                // The task's own view runs the activity below its prompt.
                _activityView ??= ActivityViews.Create(Font, _activity);
                Jobs.WorkView view = _activityView;
                view.Area = new Rectangle(area.X, ay, area.Width, area.Bottom - ay);
                view.Update(gameTime);
                AddDraw(sb => view.DrawAll(sb));
                if (!view.Done)
                {
                    return;
                }

                // The view's Score is on a 0-to-1 scale and is multiplied by 100, so 0.75 records
                // 75%.
                Finish(save, view.Score * 100, $"{_activity.Title}: {view.Note} {_activity.Lesson}");
                return;
        }

        // QuizFrame returns true once the run is over. Finish then moves the phase to Done, so
        // this call is not reached again.
        if (QuizFrame(_run, area))
        {
            Finish(save, _run.Percent, $"Quick check: {_run.CorrectCount} of {_run.Questions.Count} right");
        }
    }

    /// <summary>
    /// The lesson phase shows test instructions, a review notice, or the paged lesson reader. The
    /// start button appears only when there are no pages or the reader is on its last page.
    /// </summary>
    private void UpdateLesson(Rectangle area)
    {
        LessonDef lesson = _session.Lesson;
        int y = area.Y;
        if (_session.Kind == StepKind.Test)
        {
            SaveModel save = GameState.Instance.Save;
            ClassRecord rec = SchoolService.Record(save, _session.ClassId);
            y += Wrapped(_session.Step.Label + ": " + _run.Questions.Count +
                " questions on what you have learned. There is no time limit, so read each question carefully.",
                area.X, y, area.Width, Theme.Text) + 8;
            // Studying the tips is how a student prepares; it counts toward this test.
            y += Wrapped(rec.StudyBoost > 0d
                ? $"You studied for this: +{rec.StudyBoost:0} points on your mark."
                : "You have not studied for this test. Study sessions add points to the next test (find them under Homework and study).",
                area.X, y, area.Width, rec.StudyBoost > 0d ? Theme.Success : Theme.TextMuted) + 8;
            // Sleep, food and hygiene are part of school performance.
            double needsFactor = Coursework.NeedsFactor(save);
            // Below 0.97 the warning shows the factor as a percentage, so 0.9 reads as 90 percent
            // of correct answers counting.
            if (needsFactor < 0.97)
            {
                Wrapped($"You are not feeling your best, which lowers your mark a little ({needsFactor:P0} of what you answer right counts). Eat, sleep and freshen up before the next test.",
                    area.X, y, area.Width, Theme.Warning);
            }
        }
        else if (lesson == null)
        {
            y += Wrapped("The teacher reviews the earlier lessons today.", area.X, y, area.Width, Theme.TextMuted);
        }
        else
        {
            IReadOnlyList<LessonPage> pages = lesson.ReaderPages();
            // ReaderPages must return at least one page for this clamp and the indexing below to
            // work.
            _page = Math.Clamp(_page, 0, pages.Count - 1);
            LessonPage page = pages[_page];
            string heading = pages.Count > 1 ? $"{lesson.Title}   ({_page + 1} of {pages.Count})" : lesson.Title;
            Text(heading, area.X, y, Theme.Accent);
            y += Font.LineSpacing + 8;
            // A page heading is skipped when it is empty or the same as the lesson title, which
            // already heads the page.
            if (page.Heading.Length > 0 && page.Heading != lesson.Title)
            {
                y += Wrapped(page.Heading, area.X, y, area.Width, Theme.Text) + 6;
            }

            foreach (string paragraph in page.Paragraphs)
            {
                y += Wrapped(paragraph, area.X, y, area.Width, Theme.Text) + 6;
            }

            if (page.Example.Length > 0)
            {
                y += 4;
                // The wrapped line count is measured first so the card behind the example fits it:
                // three lines at spacing 20 give 72 pixels, plus 16 of padding.
                int exHeight = TextWrap.Lines(Font, "Example: " + page.Example, area.Width - 28).Count
                    * (Font.LineSpacing + 4);
                Card(new Rectangle(area.X, y, area.Width, exHeight + 16), false, false);
                Wrapped("Example: " + page.Example, area.X + 14, y + 8, area.Width - 28, Theme.Text);
                y += exHeight + 24;
            }

            // The key-point card appears only on the last page.
            if (_page == pages.Count - 1 && lesson.Key.Length > 0)
            {
                y += 4;
                int keyHeight = TextWrap.Lines(Font, "Remember: " + lesson.Key, area.Width - 28).Count
                    * (Font.LineSpacing + 4);
                Card(new Rectangle(area.X, y, area.Width, keyHeight + 16), false, false);
                Wrapped("Remember: " + lesson.Key, area.X + 14, y + 8, area.Width - 28, Theme.Success);
                y += keyHeight + 24;
            }

            // On the last page, a related promo sits beside the lesson. Hidden along with the app-help
            // tips, and the blurb is lifted so it fits above the buttons.
            if (_page == pages.Count - 1 && lesson.Promo.Length > 0
                && GameState.Instance.Save.School.ShowAppTips)
            {
                Promo promo = AppPromos.All.FirstOrDefault(p => p.Id == lesson.Promo);
                if (promo != null)
                {
                    int blurbLines = TextWrap.Lines(Font, promo.Body, area.Width - 28).Count
                        * (Font.LineSpacing + 4);
                    // The blurb's y is capped so its lines end at least 8 pixels above the
                    // 54-pixel button row. Its width leaves 340 pixels on the right for the promo
                    // button.
                    Wrapped(promo.Body, area.X, Math.Min(y, area.Bottom - 54 - blurbLines - 8), area.Width - 340,
                        Theme.TextMuted);
                    PromoRow("foot", new[] { promo }, area.Right - 330, Math.Min(y, area.Bottom - 54 - 52), 330, 44,
                        ButtonStyle.Secondary);
                }
            }

            // Back appears from the second page on.
            if (_page > 0 && Btn("prev", "Back", new Rectangle(area.X, area.Bottom - 54, 160, 48),
                    ButtonStyle.Secondary, true))
            {
                _page--;
            }

            // Before the last page only Next is offered, and returning here keeps the start button
            // hidden until the whole lesson has been paged through.
            if (_page < pages.Count - 1)
            {
                if (Btn("next", "Next", new Rectangle(area.Right - 180, area.Bottom - 54, 180, 48),
                        ButtonStyle.Primary, true))
                {
                    _page++;
                }

                return;
            }
        }

        string startLabel = _session.Kind == StepKind.Test
            ? "Start the test"
            : _format switch
            {
                CheckFormat.RapidFire => "Start rapid fire",
                CheckFormat.Memory => "Start the memory game",
                CheckFormat.Battle => "Fight the review boss",
                CheckFormat.Activity => "Start: " + FormatName,
                CheckFormat.Practical => "Start: " + FormatName,
                _ => "Start the quick check",
            };
        // Starting only flips the phase; the check objects were already built in OnLoaded.
        if (Btn("start", startLabel, new Rectangle(area.Right - 300, area.Bottom - 54, 300, 48), ButtonStyle.Primary, true))
        {
            _phase = Phase.Check;
        }
    }

    /// <summary>
    /// Maps a day count to a weekday by day % 7, so day 0 is Sunday and day 9 is Tuesday.
    /// </summary>
    private static string DayName(int day) => new[]
    {
        "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday",
    }[day % 7];

    /// <summary>
    /// The score is recorded first and the clock and needs advanced next. Only then is the record
    /// read, so the grade and last score include this session.
    /// </summary>
    private void Finish(SaveModel save, double percent, string detail)
    {
        PeriodSession s = _session;
        SchoolService.CompletePeriod(save, s, percent);
        // The period runs on toward noon, by at most 50 minutes.
        int minute = SchoolService.MinuteOfDay(save);
        // The clock advances by the gap to SchoolEnd, held between 1 and ClassMinutes. If
        // SchoolEnd is 20 minutes away, it moves 20; at or past SchoolEnd it still moves 1.
        int toNoon = Math.Clamp(Timetable.SchoolEnd - minute, 1, Timetable.ClassMinutes);
        GameState.Instance.Clock.AdvanceGameMinutes(toNoon);
        // Time in class wears on the student's needs as well.
        _needs.Tick(save, toNoon);
        ClassDef cls = ClassCatalog.Get(s.ClassId);
        ClassRecord rec = SchoolService.Record(save, s.ClassId);
        double? grade = Grading.Percent(rec);
        // The mark shown is the last stored score, falling back to the raw percent only when the
        // record has no scores.
        double lastScore = rec.Scores.LastOrDefault()?.Percent ?? percent;
        string homeworkNote = "";
        if (s.Kind == StepKind.Lesson && SchoolService.Record(save, s.ClassId) != null)
        {
            // The newest homework for this class and lesson is found, and its due day is mentioned
            // only while it is still pending.
            Assignment hw = save.School.Homework.LastOrDefault(h =>
                h.ClassId == s.ClassId && h.LessonIndex == s.LessonIndex);
            if (hw != null && hw.Status == AssignmentStatus.Pending)
            {
                homeworkNote = " Homework set: due " + DayName(hw.DueDay) + ".";
            }
        }

        string gradeText = grade.HasValue ? $" Your {cls.Name} grade is now {grade.Value:0}% ({Grading.Letter(grade.Value)})." : "";
        // Tests report the quiz run's counts; other checks use the detail text from their format.
        // Lesson progress is capped at the level's lesson count, so extra sessions still read 12
        // of 12 for a twelve-lesson level.
        _result = s.Kind == StepKind.Test
            ? $"{s.Step.Label}: {_run.CorrectCount} of {_run.Questions.Count} right. Your mark is {lastScore:0}%." + gradeText + homeworkNote +
              (s.Step.TestKey is "u1" or "final" ? " Your result is on your transcript." : "")
            : $"{detail} ({lastScore:0}%)." +
              $" Lesson {Math.Min(rec.LessonsDone, cls.LessonCount(s.Level))} of {cls.LessonCount(s.Level)} done." + gradeText + homeworkNote;
        // Done ends the check and shows the result page, and the save is written straight after.
        _phase = Phase.Done;
        GameState.Instance.SaveToDisk();
    }
}

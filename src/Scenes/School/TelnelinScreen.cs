/*
 * Teaches the strategy lessons with a small state machine: List, Pages, Exercise and Result. Pages
 * shows each page of a lesson and then an extra takeaway page, which leads to the exercise. The
 * exercise goes through the lesson's steps in order. Question steps run as single-question
 * QuizRuns and count towards the score, while text steps only need a button press. At the end,
 * FinishExercise reports the score to TelnelinCatalog.Complete, saves, and Result offers a retry
 * or a return to the list.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.School;

/// <summary>
/// Learning Anything Strategies lessons at the High School. Each lesson reads through a few
/// pages, then ends with a short exercise. Passing marks the lesson learned.
/// </summary>
public sealed class TelnelinScreen : QuizScreenBase
{
    protected override UiArea Area => UiArea.School;

    /// <summary>
    /// Mode defaults to List, its first member, so a fresh screen opens on the lesson list.
    /// </summary>
    private Mode _mode;
    private int _lesson;
    private int _page;
    private int _step;
    private QuizRun? _run;
    /// <summary>
    /// _asked counts only question steps, and _correct counts how many of those were right.
    /// </summary>
    private int _correct, _asked;
    private bool _passed;
    private string _result = "";

    private void StartLesson(int lesson)
    {
        // Opening a lesson always starts at page 0. Exercise counters are reset separately by
        // StartExercise.
        _lesson = lesson;
        _page = 0;
        _mode = Mode.Pages;
    }

    protected override void OnLoaded()
    {
    }

    private void StartExercise()
    {
        _mode = Mode.Exercise;
        _step = 0;
        _correct = 0;
        _asked = 0;
        PrepareStep();
    }

    private void PrepareStep()
    {
        var steps = TelnelinCatalog.Lessons[_lesson].Exercise;
        var q = _step < steps.Count ? steps[_step].Question : null;
        // Each question step gets its own one-question run seeded with _step + 7. Past the last
        // step _run is null.
        _run = q != null ? new QuizRun(new[] { q }, new System.Random(_step + 7)) : null;
    }

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        var save = GameState.Instance.Save;
        var p = PanelBounds;
        var x = p.X + 30;
        var w = p.Width - 60;

        // Without this guard, an empty catalog would make Lessons[_lesson] below throw.
        if (TelnelinCatalog.Lessons.Count == 0)
        {
            if (Frame("Learning Anything Strategies", "Not available"))
                Wrapped("The lessons could not be loaded.", x, p.Y + 100, w, Theme.Warning);
            return;
        }

        if (_mode == Mode.List)
        {
            UpdateList(save, p, x, w);
            return;
        }

        var lesson = TelnelinCatalog.Lessons[_lesson];
        Text($"Lesson {_lesson + 1}: {lesson.Title}", x, p.Y + 24, Theme.Text);
        // The page count adds one for the takeaway page. A lesson with 3 pages shows "Page 4 of 4"
        // on its takeaway.
        Text(_mode == Mode.Pages ? $"Page {_page + 1} of {lesson.Pages.Count + 1}" : _mode == Mode.Exercise ? "Exercise" : "Exercise finished", x, p.Y + 24 + Font.LineSpacing + 4, Theme.TextMuted);
        // Leaving goes straight to the list. Page and step progress are not kept, because
        // StartLesson and StartExercise reset them.
        if (Btn("leave", "Lessons", new Rectangle(p.Right - 30 - 150, p.Y + 20, 150, 40), ButtonStyle.Secondary))
        {
            _mode = Mode.List;
            return;
        }

        var area = new Rectangle(x, p.Y + 100, w, p.Height - 130);
        switch (_mode)
        {
            case Mode.Pages:
                UpdatePages(lesson, area);
                break;
            case Mode.Exercise:
                UpdateExercise(save, lesson, area);
                break;
            default:
                UpdateResult(save, area);
                break;
        }
    }

    private void UpdateList(SaveModel save, Rectangle p, int x, int w)
    {
        // The learned count is the number of entries in StrategyLessons, not a check of each
        // catalog index.
        var learned = save.School.StrategyLessons.Count;
        if (!Frame("Learning Anything Strategies", $"{learned} of {TelnelinCatalog.Lessons.Count} lessons learned. Take them in any order."))
            return;

        var y = p.Y + 100;
        for (var i = 0; i < TelnelinCatalog.Lessons.Count; i++)
        {
            var lesson = TelnelinCatalog.Lessons[i];
            var done = TelnelinCatalog.IsDone(save, i);
            var row = new Rectangle(x, y, w, 58);
            Card(row, false, false);
            Text($"{i + 1}. {lesson.Title}", row.X + 14, row.Y + 6, Theme.Text);
            Text(StrategyBoosts.EffectOf(i), row.X + 14, row.Y + 6 + Font.LineSpacing + 2, done ? Theme.Success : Theme.TextMuted);
            if (done)
                Text("Learned", row.Right - 320, row.Y + 17, Theme.Success);
            if (Btn($"les{i}", done ? "Review" : "Start", new Rectangle(row.Right - 170, row.Y + 7, 160, 44), done ? ButtonStyle.Secondary : ButtonStyle.Primary))
                StartLesson(i);
            y += 62;
        }
        // The footer is narrowed by 290 px so it does not run under the app button at the bottom
        // right.
        Wrapped($"Strategy boosts add up to at most {StrategyBoosts.Cap:0} points on a mark.", x, p.Bottom - 50, w - 290, Theme.TextMuted);

        if (Btn("lasapp", "Open the TELNELIN app", new Rectangle(p.Right - 30 - 260, p.Bottom - 62, 260, 44), ButtonStyle.Secondary))
            PlatformBridge.OpenUrl("https://study-app.example/download");
    }

    private void UpdatePages(TelnelinLesson lesson, Rectangle area)
    {
        var y = area.Y;
        // Once _page reaches Pages.Count, the screen shows the takeaway in place of a page.
        var atEnd = _page >= lesson.Pages.Count;
        if (!atEnd)
        {
            var page = lesson.Pages[_page];
            if (_page == 0)
                y += Wrapped("Goal: " + lesson.Objective, area.X, y, area.Width, Theme.TextMuted) + 6;
            Text(page.Heading, area.X, y, Theme.Accent);
            y += Font.LineSpacing + 8;
            foreach (var para in page.Paragraphs)
                y += Wrapped(para, area.X, y, area.Width, Theme.Text) + 8;
        }
        else
        {
            Text("Key takeaway", area.X, y, Theme.Accent);
            y += Font.LineSpacing + 8;
            // Size the takeaway's card from the lines Wrapped will actually draw, so long text
            // cannot spill below the card.
            var lines = TextWrap.Lines(Font, lesson.Takeaway, area.Width - 28).Count;
            var takeH = lines * (Font.LineSpacing + 4);
            Card(new Rectangle(area.X, y, area.Width, takeH + 16), false, false);
            Wrapped(lesson.Takeaway, area.X + 14, y + 8, area.Width - 28, Theme.Success);
            y += takeH + 28;
            Wrapped("Now try the exercise to put it into practice.", area.X, y, area.Width, Theme.TextMuted);
        }

        // Back is disabled on page 0. From the takeaway it returns to the last page.
        if (Btn("prev", "Back", new Rectangle(area.X, area.Bottom - 54, 160, 48), ButtonStyle.Secondary, _page > 0))
            _page--;
        if (atEnd)
        {
            if (GameState.Instance.Save.School.ShowAppTips)
            {
                var tip = AppPromos.ForTelnelinLesson(_lesson);
                Wrapped("Want to go further? " + tip.Body, area.X, area.Bottom - 54 - Font.LineSpacing * 3 - 20, area.Width, Theme.TextMuted);
                // The promo row sits between Back and the exercise button, and its width leaves
                // room for the exercise button's 300 px.
                PromoRow("promo", new[] { tip }, area.X + 180, area.Bottom - 54, area.Width - 180 - 310, 48, ButtonStyle.Secondary);
            }
            if (Btn("exercise", "Start the exercise", new Rectangle(area.Right - 300, area.Bottom - 54, 300, 48), ButtonStyle.Primary))
                StartExercise();
        }
        else if (Btn("next", "Next", new Rectangle(area.Right - 180, area.Bottom - 54, 180, 48), ButtonStyle.Primary))
            _page++;
    }

    private void UpdateExercise(SaveModel save, TelnelinLesson lesson, Rectangle area)
    {
        if (_step >= lesson.Exercise.Count)
        {
            FinishExercise(save);
            return;
        }

        var step = lesson.Exercise[_step];
        // A question step with no run falls through and is shown as a text step.
        if (step.Kind == "question" && _run != null)
        {
            // Advancing to the next step rebuilds _run. When the last step is passed, the next
            // frame goes to FinishExercise.
            if (QuizFrame(_run, area, "Continue", false))
            {
                _asked++;
                if (_run.Questions[0].Correct)
                    _correct++;
                _step++;
                PrepareStep();
            }
            return;
        }

        var y = area.Y;
        if (step.Heading.Length > 0)
        {
            Text(step.Heading, area.X, y, Theme.Accent);
            y += Font.LineSpacing + 8;
        }
        y += Wrapped(step.Text, area.X, y, area.Width, Theme.Text);
        if (Btn("think", step.Button, new Rectangle(area.Right - 320, area.Bottom - 54, 320, 48), ButtonStyle.Primary))
        {
            _step++;
            PrepareStep();
        }
    }

    private void FinishExercise(SaveModel save)
    {
        // An exercise with no question steps counts as 100%. For example, 2 of 3 right gives about
        // 66.7.
        var pct = _asked == 0 ? 100d : 100d * _correct / _asked;
        _result = $"You answered {_correct} of {_asked} questions right. " + TelnelinCatalog.Complete(save, _lesson, pct);
        // This 60% pass line decides which button UpdateResult shows. TelnelinCatalog.Complete may
        // apply its own rule.
        _passed = pct >= TelnelinCatalog.PassPercent;
        _mode = Mode.Result;
        // The save happens after Complete has recorded the lesson.
        GameState.Instance.SaveToDisk();
    }

    private void UpdateResult(SaveModel save, Rectangle area)
    {
        var y = area.Y;
        y += Wrapped(_result, area.X, y, area.Width, _passed ? Theme.Success : Theme.Warning) + 12;
        // Retrying restarts the exercise at step 0 with both counters cleared, without going back
        // through the pages.
        if (!_passed && Btn("retry", "Try the exercise again", new Rectangle(area.X, y, 300, 48), ButtonStyle.Primary))
            StartExercise();
        else if (_passed && Btn("again", "Back to the lessons", new Rectangle(area.X, y, 300, 48), ButtonStyle.Primary))
            _mode = Mode.List;
    }

    private enum Mode
    {
        List,
        Pages,
        Exercise,
        Result
    }
}

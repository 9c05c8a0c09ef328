/*
 * Shows homework and study for an enrolled student, with two tabs. One tab lists pending
 * assignments and the other offers study sessions for each class. Choosing an assignment starts a
 * QuizRun built from that assignment. After that, Update shows only the quiz until the student
 * returns to the list. Handing in records the mark through Coursework and advances the clock by 20
 * game minutes and needs by the same amount. It then saves to disk. A study session advances both
 * by Coursework.StudyMinutes.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.School;

/// <summary>
/// The student's homework: the work the teacher set after lessons, due before the next
/// school day. A day late loses a fifth of the mark; after that it counts as zero.
/// </summary>
public sealed class HomeworkScreen : QuizScreenBase
{
    protected override UiArea Area => UiArea.School;

    private int _tab; // 0 homework, 1 study
    private Assignment? _doing;
    private QuizRun? _run;
    private string _result = "";
    private readonly NeedsSystem _needs = new();

    protected override void OnLoaded()
    {
    }

    private void Begin(Assignment a)
    {
        _doing = a;
        // The random seed is the id length plus the lesson index, for example 8 + 2 = 10. The same
        // assignment gets the same order each time it is begun, and assignments with equal sums
        // share a seed.
        _run = new QuizRun(Coursework.HomeworkSet(GameState.Instance.Save, a), new System.Random(a.Id.Length + a.LessonIndex));
        _result = "";
    }

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        var save = GameState.Instance.Save;
        var p = PanelBounds;
        var x = p.X + 30;
        var w = p.Width - 60;

        var pending = Coursework.Pending(save);
        // Frame returning false ends the frame before any content is laid out.
        if (!Frame("Homework and study", pending.Count == 0 ? "Nothing to hand in" : $"{pending.Count} to hand in"))
            return;

        if (!save.School.Enrolled)
        {
            Wrapped("You are not enrolled yet. Enrol at the High School to get classes, homework and tests.", x, p.Y + 100, w, Theme.TextMuted);
            return;
        }

        // While an assignment is in progress, the tabs and message line are skipped, so the quiz
        // has the panel to itself.
        if (_doing != null && _run != null)
        {
            UpdateDoing(save, new Rectangle(x, p.Y + 100, w, p.Height - 130));
            return;
        }

        for (var t = 0; t < 2; t++)
            if (Btn($"tab{t}", t == 0 ? "Homework" : "Study for tests", new Rectangle(x + t * 210, p.Y + 90, 200, 40), t == _tab ? ButtonStyle.Primary : ButtonStyle.Secondary))
                _tab = t;

        if (_tab == 0)
            UpdateList(save, pending, x, p.Y + 146, w);
        else
            UpdateStudy(save, x, p.Y + 146, w);

        MessageLine();
    }

    /// <summary>
    /// The table starts at Sunday, so day 9 gives 9 % 7 = 2, which is Tuesday.
    /// </summary>
    private static string DayName(int day) => new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" }[day % 7];

    private void UpdateList(SaveModel save, IReadOnlyList<Assignment> pending, int x, int y, int w)
    {
        // The result of the last hand-in stays above the list until another assignment is begun.
        if (_result.Length > 0)
            y += Wrapped(_result, x, y, w, Theme.Success) + 8;

        if (pending.Count == 0)
        {
            Wrapped("No homework right now. After each lesson at school you are set homework, due before the next school day. A day late loses a fifth of the mark; after that it counts as zero.",
                x, y, w, Theme.TextMuted);
            return;
        }

        var day = SchoolService.GameDay(save);
        // Only the first six pending assignments are shown, in rows 66 px apart. The button id
        // includes the assignment id, so each row's button is distinct.
        foreach (var a in pending.Take(6))
        {
            var row = new Rectangle(x, y, w, 60);
            var late = Coursework.IsLate(save, a);
            Card(row, false, late);
            Text($"{SchoolService.ClassName(a.ClassId)} - lesson {a.LessonIndex + 1}", row.X + 14, row.Y + 6, Theme.Text);
            Text(late ? "Late: hand it in today for 80%, or it counts as zero"
                   : a.DueDay == day ? "Due today" : "Due " + DayName(a.DueDay), row.X + 14, row.Y + 6 + Font.LineSpacing + 2, late ? Theme.Warning : Theme.TextMuted);
            if (Btn($"do{a.Id}", "Do homework", new Rectangle(row.Right - 200, row.Y + 8, 190, 44), ButtonStyle.Primary))
                Begin(a);
            y += 66;
        }
    }

    private void UpdateStudy(SaveModel save, int x, int y, int w)
    {
        // The Study button is disabled when sleep is below 15 or the class's boost has reached
        // Coursework.MaxStudyBoost.
        var tired = save.Sleep < 15d;
        y += Wrapped("A study session (45 minutes) adds points to your next test in that class, up to 15. Good strategies make it worth more.",
            x, y, w, Theme.TextMuted) + 4;

        foreach (var rec in save.School.Classes)
        {
            var def = ClassCatalog.Get(rec.ClassId);
            if (def == null)
                continue;
            var next = Coursework.NextStep(rec, def);
            var row = new Rectangle(x, y, w, 40);
            Card(row, false, false);
            Text(def.Name, row.X + 14, row.Y + 8, Theme.Text);
            Text(next.Kind == StepKind.Test ? "Next test: " + next.Label : "Next: " + next.Label, row.X + 250, row.Y + 8, Theme.TextMuted);
            Text(rec.StudyBoost > 0 ? $"+{rec.StudyBoost:0} pts" : "-", row.X + 560, row.Y + 8, rec.StudyBoost > 0 ? Theme.Success : Theme.TextMuted);
            if (Btn($"study{rec.ClassId}", "Study", new Rectangle(row.Right - 170, row.Y + 2, 160, 36), ButtonStyle.Secondary, !tired && rec.StudyBoost < Coursework.MaxStudyBoost))
            {
                // The session is recorded first, then game time advances and needs are charged for
                // the same minutes.
                var msg = Coursework.Study(save, rec.ClassId);
                GameState.Instance.Clock.AdvanceGameMinutes(Coursework.StudyMinutes);
                _needs.Tick(save, Coursework.StudyMinutes);
                Say(msg, true);
            }
            y += 44;
        }
    }

    private void UpdateDoing(SaveModel save, Rectangle area)
    {
        // On the finished view, clearing both _doing and _run sends the next Update back to the
        // tabs.
        if (_run!.Finished)
        {
            var y = area.Y;
            y += Wrapped(_result, area.X, y, area.Width, Theme.Text) + 10;
            var referral = StrategyReferral.For(save, _doing!.ClassId);
            if (referral != null)
            {
                y += Wrapped(referral.Message, area.X, y, area.Width, Theme.Warning) + 8;
                if (Btn("telnelin", "Open the strategies lessons", new Rectangle(area.X + 300, y, 340, 48), ButtonStyle.Secondary))
                    Screens.Push("Telnelin");
                PromoRow("promo", referral.Promos, area.X + 650, y, area.Width - 650, 48, ButtonStyle.Secondary);
            }
            if (Btn("done", "Back to homework", new Rectangle(area.X, y, 280, 48), ButtonStyle.Primary))
            {
                _doing = null;
                _run = null;
            }
            return;
        }

        Text($"{SchoolService.ClassName(_doing!.ClassId)} homework", area.X, area.Y - 4, Theme.Accent);
        // This block runs when QuizFrame returns true, with the run's Percent passed to
        // SubmitHomework. The late note reads _doing.Late after submission.
        if (QuizFrame(_run!, new Rectangle(area.X, area.Y + Font.LineSpacing + 6, area.Width, area.Height - Font.LineSpacing - 6)))
        {
            var mark = Coursework.SubmitHomework(save, _doing!, _run!.Percent);
            GameState.Instance.Clock.AdvanceGameMinutes(20d);
            _needs.Tick(save, 20d);
            _result = $"Homework handed in: {_run.CorrectCount} of {_run.Questions.Count} right. Your mark is {mark:0}%" + (_doing.Late ? " (late)." : ".");
            GameState.Instance.SaveToDisk();
        }
    }
}

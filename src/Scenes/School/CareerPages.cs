/*
 * Two school screens redraw every frame from the saved school state. One lists each career plan as
 * a card with a choose button. The other shows the graduation checklist before graduating and a
 * diploma summary afterwards. Both read GameState.Instance.Save fresh each frame, stop early when
 * Frame returns false or the student is not enrolled, and write to disk straight after any button
 * changes the save. The plan screen can open the budget screen, and the checklist can open the
 * plan screen, by pushing their names on the Screens stack.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes.School;

/// <summary>Choosing a college or career plan, and sitting graduation.</summary>
public sealed class PlanScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.School;
    protected override void OnLoaded() { }

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        SaveModel save = GameState.Instance.Save;
        SchoolState s = save.School;
        var area = ImmediateScreen.PanelBounds;
        int px = area.X + 30;
        int pw = area.Width - 60;

        // The subtitle looks up the chosen plan with First, so whenever HasPlan is true,
        // PlanChosen must match an Id in Graduation.Plans.
        if (!Frame("College or career plan",
                s.HasPlan ? "Your plan: " + Graduation.Plans.First(pl => pl.Id == s.PlanChosen).Name : "What will you do after high school?"))
        {
            return;
        }

        if (!s.Enrolled)
        {
            Wrapped("Enrol in high school first.", px, area.Y + 100, pw, Theme.TextMuted);
            return;
        }

        // Cards are laid out top to bottom: y grows by each card's measured height plus a 10-pixel
        // gap, so cards never overlap.
        int y = area.Y + 96;
        foreach (CareerPlan p in Graduation.Plans)
        {
            bool chosen = s.PlanChosen == p.Id;
            // Text wraps to the card width minus 250 pixels, which leaves room on the right for
            // the 180-wide button placed 200 pixels in from the card's right edge.
            int textWidth = pw - 250;
            int summaryH = TextWrap.Lines(Font, p.Summary, textWidth).Count * (Font.LineSpacing + 4);
            // Only the plan's first step is shown, and it is read at index 0, so every plan needs
            // at least one step.
            string firstStep = p.Steps[0];
            int stepH = TextWrap.Lines(Font, "Next step: " + firstStep, textWidth).Count * (Font.LineSpacing + 4);
            // The row height adds up the measured pieces. With a line spacing of 20, a two-line
            // summary (2 x 24 = 48) and a one-line step (24) give 16 + 20 + 6 + 48 + 24 + 12 =
            // 126.
            int rowH = 16 + Font.LineSpacing + 6 + summaryH + stepH + 12;
            var rect = new Rectangle(px, y, pw, rowH);
            Card(rect, chosen, false);
            Text(p.Name, rect.X + 16, rect.Y + 10, Theme.Text);
            int ty = rect.Y + 10 + Font.LineSpacing + 6;
            ty += Wrapped(p.Summary, rect.X + 16, ty, textWidth, Theme.TextMuted);
            Wrapped("Next step: " + firstStep, rect.X + 16, ty, textWidth, Theme.Success);
            // The button is disabled for the plan already chosen and for everyone once graduated,
            // so the plan can be switched any time before graduation.
            if (Btn("plan" + p.Id, chosen ? "Chosen" : "Choose",
                    new Rectangle(rect.Right - 200, rect.Y + rowH / 2 - 24, 180, 48),
                    chosen ? ButtonStyle.Secondary : ButtonStyle.Primary, !chosen && !s.Graduated))
            {
                // ChoosePlan returns the message passed to Say. Saving right away keeps the disk
                // copy in step with the new choice.
                Say(Graduation.ChoosePlan(save, p.Id), true);
                GameState.Instance.SaveToDisk();
            }

            y += rowH + 10;
        }

        // The budget button's right edge sits 30 + 130 + 12 = 172 pixels in from the panel's right
        // edge.
        if (Btn("budget", "Open the budget", new Rectangle(area.Right - 30 - 130 - 12 - 200, area.Y + 20, 200, 40),
                ButtonStyle.Secondary, true))
        {
            Screens.Push("Budget");
        }

        MessageLine();
    }
}

/// <summary>Cap and gown: the requirements that let you graduate, and the diploma.</summary>
public sealed class GraduationScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.School;
    protected override void OnLoaded() { }

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        SaveModel save = GameState.Instance.Save;
        SchoolState s = save.School;
        var area = ImmediateScreen.PanelBounds;
        int px = area.X + 30;
        int pw = area.Width - 60;

        // The screen picks one of three views: an enrolment notice, the diploma once Graduated is
        // set, or the requirement checklist.
        if (!Frame("Graduation", s.Graduated ? "You graduated from high school" : "What you need to graduate"))
        {
            return;
        }

        if (!s.Enrolled)
        {
            Wrapped("Enrol in high school first.", px, area.Y + 100, pw, Theme.TextMuted);
            return;
        }

        if (s.Graduated)
        {
            UpdateDiploma(save, px, area.Y + 96, pw, area);
            return;
        }

        UpdateChecklist(save, px, area.Y + 96, pw, area);
    }

    private void UpdateChecklist(SaveModel save, int x, int y, int w, Rectangle panel)
    {
        foreach (GradRequirement q in Graduation.Requirements(save))
        {
            var rect = new Rectangle(x, y, w, 62);
            Card(rect, q.Met, false);
            Text(q.Met ? "Done" : "To do", rect.X + 16, rect.Y + 10, q.Met ? Theme.Success : Theme.Warning);
            Text(q.Label, rect.X + 100, rect.Y + 6, Theme.Text);
            Text(q.Detail, rect.X + 100, rect.Y + 6 + Font.LineSpacing + 2, Theme.TextMuted);
            y += 62 + 6;
        }

        // Life skills alongside the grades.
        System.Collections.Generic.List<string> stillToDo = Graduation.LifeSkillTasks()
            .Where(t => !WelneLia.Core.Quests.QuestService.Instance.IsCompleted(t.Id)).Take(4).Select(t => t.Title).ToList();
        // At most four unfinished life-skill quest titles are listed, in the order LifeSkillTasks
        // returns them. When every one is complete, the line is skipped.
        if (stillToDo.Count > 0)
        {
            y += Wrapped("Still to do: " + string.Join(", ", stillToDo) + ". See the quest journal for the rest.",
                x, y + 2, w, Theme.TextMuted);
        }

        // The plan button shows only while no plan is chosen. Both buttons are anchored to the
        // panel bottom rather than to y.
        if (!save.School.HasPlan && Btn("plan", "Choose a plan",
                new Rectangle(x, panel.Bottom - 70, 240, 44), ButtonStyle.Secondary, true))
        {
            Screens.Push("Plan");
        }

        // CanGraduate is checked again every frame, so the Graduate button enables as soon as the
        // requirements are met.
        bool ready = Graduation.CanGraduate(save);
        if (Btn("grad", "Graduate", new Rectangle(panel.Right - 30 - 260, panel.Bottom - 74, 260, 52),
                ButtonStyle.Primary, ready))
        {
            Say(Graduation.Graduate(save), true);
            GameState.Instance.SaveToDisk();
        }

        MessageLine();
    }

    private void UpdateDiploma(SaveModel save, int x, int y, int w, Rectangle panel)
    {
        SchoolState s = save.School;
        double gpa = Grading.CumulativeGpa(s);
        // GraduatedDay is shown plus one, so a stored day of 0 reads as day 1.
        y += Wrapped($"Congratulations! You graduated on day {s.GraduatedDay + 1} with a cumulative GPA of {Grading.GpaText(gpa)}.",
            x, y, w, Theme.Success) + 6;
        // FirstOrDefault lets a graduate with no plan read "none" instead of failing the lookup.
        CareerPlan plan = Graduation.Plans.FirstOrDefault(p => p.Id == s.PlanChosen);
        y += Wrapped($"Attendance: {ProgressionLine(save)}.   Plan: {plan?.Name ?? "none"}.   Strategies learned: {s.StrategyLessons.Count} of {TelnelinCatalog.Lessons.Count}.",
            x, y, w, Theme.TextMuted) + 8;
        Text("Final results", x, y, Theme.Text);
        y += Font.LineSpacing + 4;
        // col alternates between 0 and 1, placing each class in the left or right half of the
        // width. y moves down only after the right column fills, so with three classes the third
        // sits alone on a second row.
        int col = 0;
        foreach (ClassRecord rec in s.Classes)
        {
            // A class with no percentage yet counts as 0 and therefore shows in the danger colour.
            double pct = Grading.Percent(rec).GetValueOrDefault();
            int cx = x + col * (w / 2);
            Text(SchoolService.ClassName(rec.ClassId) ?? "", cx + 8, y, Theme.Text);
            TextRight($"{pct:0}%  {Grading.Letter(pct)}", cx + w / 2 - 24, y, pct >= 60 ? Theme.Text : Theme.Danger);
            col++;
            if (col == 2)
            {
                col = 0;
                y += Font.LineSpacing + 4;
            }
        }

        // An odd class count leaves the last row half-filled without advancing y, so this step
        // moves past it.
        if (col == 1)
        {
            y += Font.LineSpacing + 4;
        }

        y += 10;
        y += Wrapped("Adult life is unlocked: renting and mortgages open as they arrive. Keep learning, keep saving and enjoy it!",
            x, y, w, Theme.Accent);
    }

    private static string ProgressionLine(SaveModel save)
    {
        // P0 formatting turns a rate of 0.873 into 87 percent, with the percent sign placed by the
        // current culture.
        double rate = WelneLia.Core.Jobs.ProgressionService.AttendanceRate(save);
        return $"{rate:P0}";
    }
}

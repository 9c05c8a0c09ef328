/*
 * Draws and handles the report card screen each frame in immediate mode. Update starts a frame and
 * builds a summary line from Grading. It then shows either an enrolment prompt or two tabs plus a
 * homework button. The selected tab is kept in _tab between frames and decides whether
 * UpdateClasses or UpdateTranscript lays out rows below the tab bar, each taking a running y
 * coordinate. All data is read from GameState.Instance.Save.School; the screen only changes the
 * tab, pushes other screens or opens a help link.
 */
using System;
using System.Linq;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes;

/// <summary>
/// Grades and report cards: one screen with tabs for the current term's classes and
/// the final transcript, plus a button to the homework and study screen.
/// </summary>
public sealed class ReportCardScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.School;

    /// <summary>
    /// Selected tab: 0 shows the current classes and any other value shows the transcript. Only the
    /// tab buttons set it.
    /// </summary>
    private int _tab;

    protected override void OnLoaded()
    {
    }

    public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
    {
        // Called before any widget call so the widgets below belong to this frame.
        BeginFrame();
        var save = GameState.Instance.Save;
        var school = save.School;
        Rectangle panel = PanelBounds;
        // Grades appear in the subtitle only when Grading.Overall has a value; otherwise it reads
        // "No grades yet". Cumulative GPA is given null when there are no current classes and no
        // transcript rows, so GpaText formats that empty case.
        string sub = Grading.Overall(school) is { } overall
            ? $"Overall {overall:0}% ({Grading.Letter(overall)})   |   GPA now {Grading.GpaText(Grading.CurrentGpa(school))}"
              + $"   |   Cumulative GPA {Grading.GpaText(school.Classes.Count > 0 || school.Transcript.Count > 0 ? Grading.CumulativeGpa(school) : (double?)null)}"
            : "No grades yet";

        // When Frame returns false, nothing else is laid out this frame.
        if (!Frame("Report card", sub)) return;

        int x = panel.X + 30;
        int w = panel.Width - 60;

        // A student who is not enrolled sees only the enrolment prompt, with no tabs, homework
        // button or rows.
        if (!school.Enrolled)
        {
            Wrapped("You have not enrolled in classes yet. Enrol at the High School: pick two electives to go with your six core classes.", x, panel.Y + 110, w,
                Theme.TextMuted);
            if (Btn("enrol", "Enrol for classes", new Rectangle(x, panel.Y + 190, 260, 48), ButtonStyle.Primary, enabled: true))
            {
                Screens.Push("Enrol");
            }
            return;
        }

        // The two tab buttons sit 170 px apart. `sel` is read before the click, so a newly chosen
        // tab shows its Primary style from the next frame.
        for (int i = 0; i < 2; i++)
        {
            bool sel = i == _tab;
            if (Btn("tab" + i, i == 0 ? "Classes" : "Transcript", new Rectangle(x + i * 170, panel.Y + 90, 160, 40),
                    sel ? ButtonStyle.Primary : ButtonStyle.Secondary))
            {
                _tab = i;
            }
        }
        // The label carries the pending count, so 3 pending items give "Homework (3)".
        int pending = Coursework.Pending(save).Count;
        string hwLabel = pending > 0
            ? $"Homework ({pending})"
            : "Homework and study";
        if (Btn("hw", hwLabel, new Rectangle(x + 360, panel.Y + 90, 260, 40), ButtonStyle.Secondary))
            Screens.Push("Homework");

        int y = panel.Y + 146;

        if (_tab == 0)
        {
            UpdateClasses(school, x, y, w);
        }
        else
        {
            UpdateTranscript(school, x, y, w);
        }
    }

    private void UpdateClasses(SchoolState s, int x, int y, int w)
    {
        // Each class gets a 56 px card and y then moves down 60, which leaves a 4 px gap. Classes
        // that ClassCatalog does not return are skipped and take no space.
        foreach (ClassRecord c in s.Classes)
        {
            ClassDef def = ClassCatalog.Get(c.ClassId);
            if (def is null) continue;
            var row = new Rectangle(x, y, w, 56);
            Card(row, highlight: false);
            Text(def.Name + (def.Core ? "" : "  (elective)"), row.X + 14, row.Y + 6, Theme.Text);
            var parts = new[]
            {
                ("HW", Grading.CategoryPercent(c, ScoreKind.Homework)),
                ("Quiz", Grading.CategoryPercent(c, ScoreKind.Quiz)),
                ("Test", Grading.CategoryPercent(c, ScoreKind.Test)),
                ("Part", Grading.ParticipationPercent(c))
            };
            // Each category is rounded to a whole number, or shown as "-" when it has no value.
            Text(string.Join("   ", parts.Select(p => p.Item1 + " " + (p.Item2 is { } d ? d.ToString("0") : "-"))),
                row.X + 14, row.Y + 6 + Font.LineSpacing + 2, Theme.TextMuted);

            int level = Coursework.SeriesLevel(c, def);
            // A level with zero lessons counts as 8, and Max keeps the divisor at least 1. For
            // example, 3 lessons done of 8 fills 0.375 of the bar.
            int lessons = Math.Max(1, def.LessonCount(level) == 0 ? 8 : def.LessonCount(level));
            Bar(new Rectangle(row.X + 360, row.Y + 20, 220, 14), c.LessonsDone / (float)lessons, Theme.Accent);
            Text($"{c.LessonsDone}/{lessons} lessons   {Difficulty.LevelName(level)}", row.X + 590, row.Y + 16, Theme.TextMuted);

            if (Grading.Percent(c) is { } pct)
            {
                // Colour bands: 80 and above uses Success, 60 up to 80 uses normal text, and below
                // 60 uses Danger.
                Color color = pct >= 80 ? Theme.Success : pct >= 60 ? Theme.Text : Theme.Danger;
                TextRight($"{pct:0}%   {Grading.Letter(pct)}", row.Right - 16, row.Y + 16, color);
                // The help button appears only for grades below 60, and only while app tips are
                // switched on in Settings.
                if (pct < 60 && s.ShowAppTips)
                {
                    Promo promo = AppPromos.ForClass(c.ClassId)[0];
                    if (promo is { } && Btn("help" + c.ClassId, "Get help", new Rectangle(row.Right - 270, row.Y + 8, 120, 40),
                            ButtonStyle.Secondary))
                        PlatformBridge.OpenUrl(promo.Url);
                }
            }
            else
            {
                TextRight("not graded", row.Right - 16, row.Y + 16, Theme.TextMuted);
            }
            y += 60;
        }
    }

    private void UpdateTranscript(SchoolState s, int x, int y, int w)
    {
        if (s.Transcript.Count == 0)
        {
            Wrapped("Your transcript lists the final grade of every class at the end of each term (the midterm and the final). No term has ended yet.", x,
                y + 8, w, Theme.TextMuted);
            return;
        }

        // Terms are listed in ascending order. Each term gets a header with its GPA, then one line
        // per class, and a class below 60 percent is drawn in Danger.
        foreach (int term in s.Transcript.Select(t => t.Term).Distinct().OrderBy(t => t))
        {
            var rows = s.Transcript.Where(t => t.Term == term).ToList();
            Text($"Term {term}", x, y, Theme.Text);
            TextRight("GPA " + Grading.GpaText(Grading.TermGpa(s, term)), x + w, y, Theme.Accent);
            y += Font.LineSpacing + 6;
            foreach (TermResult r in rows)
            {
                Text(SchoolService.ClassName(r.ClassId), x + 14, y, Theme.TextMuted);
                TextRight($"{r.Percent:0}%   {r.Letter}", x + w, y, r.Percent >= 60 ? Theme.Text : Theme.Danger);
                y += Font.LineSpacing + 4;
            }
            y += 10;
        }
        // The cumulative GPA is written below the last term's rows.
        Text("Cumulative GPA " + Grading.GpaText(Grading.CumulativeGpa(s)), x, y + 4, Theme.Text);
    }
}

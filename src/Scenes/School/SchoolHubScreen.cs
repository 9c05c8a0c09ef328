/*
 * Builds the school hub each frame in immediate mode: it reads the save, writes a status line, and
 * draws six cards. Clicking a card's Open button pushes the scene named on that card. Every text,
 * including the homework count and the requirements done, is recomputed from the save on each
 * Update, so changes show at once. While the student is active, an optional referral tip with
 * promo buttons sits above the cards and pushes them down.
 */
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes.School;

/// <summary>The school building: a hub, not a wall of links.</summary>
public sealed class SchoolHubScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.School;


    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        SaveModel save = GameState.Instance.Save;
        SchoolState s = save.School;
        Rectangle panel = PanelBounds;
        int lx = panel.X + 30;
        int w = panel.Width - 60;
        double? overall = Grading.Overall(s);
        // Checks run in order: not enrolled, then graduated, then no grades, then the overall
        // score. The "0" format rounds, so an overall of 86.6 shows as "Overall 87%".
        string status = !s.Enrolled ? "You are not enrolled yet"
            : s.Graduated ? "Graduated"
            : overall == null ? "No grades yet"
            : $"Overall {overall.Value:0}% ({Grading.Letter(overall.Value)})   |   GPA {Grading.GpaText(Grading.CurrentGpa(s))}";
        // When Frame returns false, nothing else is drawn or handled this frame.
        if (!Frame("School", status)) return;

        int y = panel.Y + 96;

        int pendingNow = Coursework.Pending(save).Count;
        // Requirements are only computed for an enrolled student. A null here gives the "Enrol
        // first." blurb on the graduation card.
        var reqs = s.Enrolled ? Graduation.Requirements(save) : null;
        int reqDone = 0;
        if (reqs != null)
            foreach (var r in reqs)
                if (r.Met) reqDone++;

        // Each tuple holds the button id, the title, the blurb, and the scene name passed to
        // Screens.Push.
        var areas = new (string key, string title, string blurb, string scene)[]
        {
            ("day", s.Active ? "Today at school" : s.Graduated ? "School (finished)" : "Enrol for classes",
                s.Active ? "The timetable, classes, lunch and the bell." : s.Graduated ? "You have graduated, so there are no more classes." : "Pick your electives at the High School.",
                s.Enrolled ? "SchoolDay" : "Enrol"),
            ("card", "Report card and transcript", "Every class with its grade, your GPA and finished terms.", "ReportCard"),
            ("hw", pendingNow > 0 ? $"Homework ({pendingNow} to hand in)" : "Homework and study", "Hand in homework and study for your next tests.", "Homework"),
            ("telnelin", "Learning Anything Strategies", $"{s.StrategyLessons.Count} of {TelnelinCatalog.Lessons.Count} lessons learned. Learn how to learn: better grades.", "Telnelin"),
            ("plan", "College or career plan", s.HasPlan ? "Your plan is chosen. You can change it before you graduate." : "Choose what you will do after high school.", "Plan"),
            ("grad", s.Graduated ? "Your graduation" : "Graduation", s.Graduated ? "Your final record." : reqs == null ? "Enrol first." : $"{reqDone} of {reqs.Count} requirements done.", "Graduation"),
        };

        if (s.Active)
        {
            Referral tip = StrategyReferral.Any(save);
            if (tip != null)
            {
                // The tip card is 16 px taller than its wrapped text. Another 22 px plus 52 px for
                // the promo row come before the cards.
                int th = TextWrap.Lines(Font, tip.Message, w - 28).Count * (Font.LineSpacing + 4);
                Card(new Rectangle(lx, y, w, th + 16), highlight: true);
                Wrapped(tip.Message, lx + 14, y + 8, w - 28, Theme.Warning);
                y += th + 22;
                PromoRow("promo", tip.Promos, lx, y, w, 44, ButtonStyle.Secondary);
                y += 52;
            }
        }

        int cw = (w - 14) / 2;
        // Cards sit in two columns with a 14 px gap. Each is at most 92 px tall, and shrinks so
        // three rows fit above the bottom margin; for example, 240 px of room gives 80 px.
        int ch = System.Math.Min(92, (panel.Bottom - 30 - y - 28) / 3);
        for (int i = 0; i < areas.Length; i++)
        {
            var (key, title, blurb, scene) = areas[i];
            // Card i goes in column i % 2 and row i / 2, so card 3 lands in the second column of
            // the second row.
            Rectangle r = new(lx + i % 2 * (cw + 14), y + i / 2 * (ch + 14), cw, ch);
            Card(r, false, false);
            Text(title, r.X + 16, r.Y + 8, Theme.Text);
            Wrapped(blurb, r.X + 16, r.Y + 10 + Font.LineSpacing, cw - 32, Theme.TextMuted);
            // The "telnelin" card gets the primary style so it stands out; keys double as button ids,
            // so they must stay unique.
            if (Btn(key, "Open", new Rectangle(r.Right - 120, r.Bottom - 40, 104, 32), key == "telnelin" ? ButtonStyle.Primary : ButtonStyle.Secondary))
                Screens.Push(scene);
        }
    }
}

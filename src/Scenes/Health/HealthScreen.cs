/*
 * Draws the health overview each frame and handles its buttons in the same pass. It calls
 * HealthService.CatchUp on the save first, then reads the overall score, each health area and any
 * current illness from it. The illness card lets the player stay home, take medicine or open the
 * clinic. The bottom row opens the kitchen or grocery screens, or runs the laundry and relax
 * actions. Every action that changes the save writes it to disk straight away.
 */
using System;
using WelneLia.Core.Health;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes.Health;

public sealed class HealthScreen : ImmediateScreen
{
    protected override UiArea Area => UiArea.Health;

    protected override void OnLoaded()
    {
    }

    /// <summary>
    /// Maps a 0–100 value to a colour band: 65 and above is success, 35 to just under 65 is
    /// warning, and below 35 is danger. For example, 64.9 is warning and 34 is danger.
    /// </summary>
    private static Color Tone(double v) =>
        v >= 65 ? Theme.Success : v >= 35 ? Theme.Warning : Theme.Danger;

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        var save = GameState.Instance.Save;
        // CatchUp runs before anything is read, so the score, areas and illness drawn below all
        // reflect the save after that call.
        HealthService.CatchUp(save);
        var p = PanelBounds;
        var x = p.X + 30;
        var w = p.Width - 60;
        double score = HealthService.Score(save);

        // When Frame returns false, the rest of this frame's layout and input handling is skipped.
        if (!Frame("Health", "Balance food, sleep, cleanliness, exercise and mood."))
            return;
        int y = p.Y + 84;
        var scoreBox = new Rectangle(x, y, w, 84);
        Card(scoreBox);
        Text($"Health score: {score:0}  ({HealthService.Rating(score)})", scoreBox.X + 16, scoreBox.Y + 12, Theme.Text);
        // The score is on a 0–100 scale, so dividing by 100 gives the bar fill. A score of 72
        // fills 72% of the bar in the success colour.
        Bar(new Rectangle(scoreBox.X + 16, scoreBox.Y + 12 + Font.LineSpacing + 10, scoreBox.Width - 32, 18), (float)(score / 100), Tone(score));
        // Uses the same 65 and 35 cut-offs as Tone, so the text always agrees with the bar colour.
        Wrapped(score >= 65 ? "You are looking after yourself. Keep it up." :
                score >= 35 ? "Some habits need attention, or you may get ill." :
                "Your health is poor. Rest, eat well and clean up before you fall ill.",
            scoreBox.X + 16, scoreBox.Y + 12 + Font.LineSpacing + 32, scoreBox.Width - 32, Theme.TextMuted);
        y = scoreBox.Bottom + 10;

        // Areas.
        foreach (var area in HealthService.Areas(save))
        {
            var row = new Rectangle(x, y, w, Font.LineSpacing + 28);
            Card(row);
            Text(area.Name, row.X + 14, row.Y + 5, Theme.Text);
            // The bar starts 170 px in, after the area name, and is capped at 260 px wide so that
            // wide panels leave room for the right-aligned number.
            Bar(new Rectangle(row.X + 170, row.Y + 7, Math.Min(260, w / 3), 16), (float)(area.Value / 100), Tone(area.Value));
            TextRight($"{area.Value:0}", row.Right - 14, row.Y + 5, Theme.TextMuted);
            Text(area.Advice, row.X + 14, row.Y + 5 + Font.LineSpacing + 3, Theme.TextMuted);
            y += row.Height + 4;
        }
        y += 6;

        // Illness.
        var sick = HealthService.Current(save);
        // With no current illness, the sick card and its buttons are replaced by a single line of
        // text.
        if (sick != null)
        {
            int boxWidth = w - 32;
            // Math.Max keeps the shown day count at 1 or more, even if SickDaysLeft has reached 0.
            string advice = sick.Blurb + (save.Health.Treated ? " You are being treated." : "") +
                            $" About {Math.Max(1, save.Health.SickDaysLeft)} more day{(save.Health.SickDaysLeft == 1 ? "" : "s")}.";
            // The card height is the title line plus 20, plus one LineSpacing+4 step for each
            // wrapped advice line, plus 52 for the 44 px button row and its margin.
            int height = Font.LineSpacing + 20 + TextWrap.Lines(Font, advice, boxWidth).Count * (Font.LineSpacing + 4) + 52;
            var box = new Rectangle(x, y, w, height);
            Card(box, highlight: true);
            Text("You are sick: " + sick.Name, box.X + 16, box.Y + 10, Theme.Text);
            int textY = box.Y + 10 + Font.LineSpacing + 6;
            textY += Wrapped(advice, box.X + 16, textY, boxWidth, Theme.TextMuted) + 6;
            // Once the player has stayed home today, the button is disabled and its label changes
            // to show that.
            bool resting = HealthService.StayedHomeToday(save);
            if (Btn("stay", resting ? "Resting at home" : "Stay home today",
                    new Rectangle(box.X + 16, textY, 260, 44), ButtonStyle.Primary, !resting))
            {
                // Each state-changing button shows the service's message and saves immediately, so
                // a crash or quit cannot lose the action.
                Say(HealthService.CallInSick(save));
                GameState.Instance.SaveToDisk();
            }
            // The medicine button shows the remaining count and is disabled at zero.
            if (Btn("med", save.Health.Medicine > 0 ? $"Take medicine ({save.Health.Medicine})" : "No medicine",
                    new Rectangle(box.X + 288, textY, 240, 44), ButtonStyle.Secondary, save.Health.Medicine > 0))
            {
                Say(MedicalService.TakeMedicine(save));
                GameState.Instance.SaveToDisk();
            }
            if (Btn("clinic", "Clinic", new Rectangle(box.X + 540, textY, 180, 44), ButtonStyle.Secondary))
                Screens.Push("Clinic");
        }
        else
        {
            Wrapped("You are well. Neglecting food, sleep and cleanliness raises the chance of getting sick.",
                x, y, w, Theme.TextMuted);
        }

        // Actions.
        if (Btn("kitchen", "Kitchen", new Rectangle(x, p.Bottom - 70, 160, 44), ButtonStyle.Secondary))
            Screens.Push("Kitchen");
        if (Btn("grocery", "Grocery list", new Rectangle(x + 172, p.Bottom - 70, 180, 44), ButtonStyle.Secondary))
            Screens.Push("Grocery");
        int dirty = save.Health.DirtyLaundry;
        // The button is enabled whenever there is any dirty laundry, and gains an exclamation mark
        // once the count is above ExerciseService.LaundryLimit.
        if (Btn("laundry", dirty > ExerciseService.LaundryLimit ? "Do laundry!" : "Do laundry",
                new Rectangle(x + 364, p.Bottom - 70, 190, 44), ButtonStyle.Secondary, dirty > 0))
        {
            Say(ExerciseService.DoLaundry(save));
            GameState.Instance.SaveToDisk();
        }
        if (Btn("relax", "Relax", new Rectangle(x + 566, p.Bottom - 70, 140, 44), ButtonStyle.Secondary))
        {
            Say(ExerciseService.Relax(save));
            GameState.Instance.SaveToDisk();
        }

        MessageLine();
    }
}

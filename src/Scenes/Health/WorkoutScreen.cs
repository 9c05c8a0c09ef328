/*
 * Runs exercise sessions at the place named by NextPlace when the screen loads. Which view is
 * drawn depends only on state: with no workout chosen it lists ExerciseService entries for the
 * place, with prices, blockers and injury risk. With a workout chosen and no result yet, it plays
 * Reps timing tasks in a row. Once a result message exists, it shows that message. The reps'
 * scores are averaged and passed to ExerciseService.Do, whose returned text becomes the result,
 * and the save is written. At the gym, the menu also offers joining or cancelling a membership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.Jobs;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes.Health;

/// <summary>
/// Exercise. Each session is a few reps of a timing task - form matters more
/// than speed. Pushing past yourself injures you.
/// </summary>
public sealed class WorkoutScreen : ImmediateScreen
{
    /// <summary>
    /// Read only in OnLoaded, so it must be set before the screen loads to choose the place.
    /// </summary>
    public static string NextPlace = "Gym";
    private const int Reps = 3;
    private string _place = "Gym";
    private WorkoutDef? _workout;
    /// <summary>
    /// One score per finished rep. Its count also gives the current rep number.
    /// </summary>
    private readonly List<double> _scores = new();
    private WorkView? _view;
    /// <summary>
    /// An empty string means the session is not finished. Any text switches Update to the result
    /// view.
    /// </summary>
    private string _result = "";

    protected override UiArea Area => UiArea.Health;
    protected override void OnLoaded()
    {
        JobSprites.Initialize(Content);
        _place = NextPlace;
    }

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        var save = GameState.Instance.Save;
        var panel = PanelBounds;

        if (!Frame(_place == "Gym" ? "Gym" : _place,
                $"Fitness {save.Health.Fitness:0}. Exercise regularly, but take rest days."))
            return;

        // The view is chosen from state alone: no workout shows the menu, an empty result runs the
        // reps, and otherwise the result is shown.
        if (_workout == null)
        {
            UpdateMenu(save, panel);
            return;
        }
        if (_result.Length == 0)
        {
            UpdateReps(gameTime, save, panel);
            return;
        }
        UpdateResult(panel);
    }

    private void UpdateMenu(SaveModel save, Rectangle p)
    {
        int x = p.X + 30;
        int w = p.Width - 60;
        int y = p.Y + 84;
        // An injury only adds a warning here. Whether an entry can be started is left to Blocker.
        if (save.Health.InjuryDaysLeft > 0)
            y += Wrapped($"You are injured: rest for {save.Health.InjuryDaysLeft} more day(s), or see a doctor.",
                x, y, w, Theme.Warning) + 6;
        foreach (var entry in ExerciseService.At(_place))
        {
            double price = ExerciseService.Price(save, entry);
            string blocker = ExerciseService.Blocker(save, entry);
            double risk = ExerciseService.InjuryRisk(save, entry);
            string detail = $"Fitness +{entry.Fitness:0}  Mood +{entry.Mood:0}  {entry.Minutes} min" +
                (price > 0 ? $"  ${price:0} day pass" : "") +
                $"  Injury risk {risk:P0}";
            // Text stops 330 px short of the right edge to clear the 200 px Start button.
            int bw = w - 330;
            // Cards are at least 96 px tall, or tall enough for three lines plus padding.
            int cardH = Math.Max(96, Font.LineSpacing * 3 + 24);
            var box = new Rectangle(x, y, w, cardH);
            Card(box);
            var icon = new Rectangle(box.X + 10, box.Y + 12, 70, 70);
            string iconKey = entry.Sprite;
            AddDraw(sb => SpriteDraw.Fit(sb, iconKey, icon));
            Text(entry.Name, box.X + 96, box.Y + 8, Theme.Text);
            int dy = box.Y + 8 + Font.LineSpacing + 2;
            dy += Wrapped(entry.Blurb, box.X + 96, dy, bw, Theme.TextMuted);
            // Risk is formatted as a percentage (0.25 shows as 25%) and highlighted once it is
            // above 0.2.
            Wrapped(detail, box.X + 96, dy, bw, risk > 0.2 ? Theme.Warning : Theme.TextMuted);
            if (Btn("go" + entry.Id,
                    price > 0 ? $"Start  ${price:0}" : "Start",
                    new Rectangle(box.Right - 200, box.Y + cardH / 2 - 24, 180, 48),
                    ButtonStyle.Primary, blocker == null))
            {
                _workout = entry;
                _scores.Clear();
                _view = null;
                Message = "";
            }
            // Each blocked entry's reason is passed to Say on every frame the menu is drawn.
            if (blocker != null) Say(blocker, false);
            y += cardH + 8;
        }

        if (_place == "Gym") // Membership only at the gym.
        {
            bool member = ExerciseService.HasMembership(save);
            string line = member
                ? "Member: workouts are free (" + Money.Format(ExerciseService.MembershipPrice) + " a month)"
                : "Join the gym: " + Money.Format(ExerciseService.MembershipPrice) + " a month, then workouts are free";
            // The membership button sits at y, its status text beside it at y+10, and this
            // explanation below the 46 px button at y+56.
            Wrapped("A membership costs more each month but pays off if you train three or more times a week.",
                x, y + 56, w, Theme.TextMuted);
            if (Btn("member", member ? "Cancel membership" : "Join the gym", new Rectangle(x, y, 300, 46),
                    ButtonStyle.Secondary))
            {
                Say(member ? ExerciseService.CancelGym(save) : ExerciseService.JoinGym(save));
                GameState.Instance.SaveToDisk();
            }
            Text(line, x + 312, y + 10, member ? Theme.Success : Theme.TextMuted);
        }
        MessageLine();
    }

    private void UpdateReps(GameTime gameTime, SaveModel save, Rectangle p)
    {
        var workout = _workout!;
        int x = p.X + 30;
        int w = p.Width - 60;
        int y = p.Y + 84;
        // Counts from 1: with no scores recorded it is rep 1.
        int rep = _scores.Count + 1;
        // Higher fitness gives a steadier hand.
        double fitness = save.Health.Fitness;
        // Fitness 100 gives a zone width of 0.30. Fitness 60 gives 0.30 − 0.0015·40·0.5 = 0.27, a
        // zone from 0.365 to 0.635. Fitness 0 gives 0.225. The clamp only applies to fitness
        // values outside 0–100.
        double width = Math.Clamp(0.30 - 0.0015 * (100 - fitness) * 0.5 + 0.0, 0.16, 0.34);
        var task = new TimingTask($"{workout.Name}: rep {rep} of {Reps}",
            "Stop the marker in the green zone to keep good form.", 0.5 - width / 2, 0.5 + width / 2,
            0.45 + 0.05 * rep, "Good form beats speed.") { TimeLimit = 14 };
        Text(task.Title, x, y, Theme.Text);
        y += Font.LineSpacing + 6;
        y += Wrapped(task.Prompt, x, y, w, Theme.TextMuted) + 6;
        // The view is built once per rep and reused each frame until it reports Done.
        _view ??= WorkViews.Create(Font, task);
        _view.Area = new Rectangle(x, y, w, p.Bottom - 22 - y);
        _view.Update(gameTime);
        var view = _view;
        AddDraw(sb => view.DrawAll(sb));
        if (!_view.Done) return;

        // Clearing the view makes the next rep build a new one with its faster speed.
        _scores.Add(_view.Score);
        _view = null;
        if (_scores.Count < Reps) return;
        // For example, reps scoring 1.0, 0.5 and 0.9 average to 0.8, which is the single score
        // ExerciseService.Do receives.
        double score = _scores.Average();
        _result = ExerciseService.Do(save, workout, score);
        GameState.Instance.SaveToDisk();
    }

    private void UpdateResult(Rectangle p)
    {
        int x = p.X + 30;
        int w = p.Width - 60;
        // The headline is judged from the result text: messages starting "Ouch" or "You are" count
        // as not good.
        bool good = !_result.StartsWith("Ouch") && !_result.StartsWith("You are");
        Text(good ? "Workout done" : "Workout over", x, p.Y + 100, good ? Theme.Success : Theme.Danger);
        Wrapped(_result, x, p.Y + 100 + Font.LineSpacing + 10, w, Theme.Text);
        if (Btn("again", "Back to the list", new Rectangle(x, p.Bottom - 80, 240, 48), ButtonStyle.Primary))
        {
            // Clearing both fields returns Update to the menu. Rep scores are cleared when the
            // next workout starts.
            _workout = null;
            _result = "";
        }
        if (Btn("done", "Done", new Rectangle(x + 252, p.Bottom - 80, 160, 48), ButtonStyle.Secondary))
            Screens.Pop();
    }
}

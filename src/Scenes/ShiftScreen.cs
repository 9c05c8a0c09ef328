/*
 * Runs one work shift, or a practice run, as a screen that steps through generated tasks, scores
 * each one and then settles the result. OnLoaded either picks the booked slot named by NextSlotId
 * or builds a throwaway practice slot from NextDemoJob, then generates the tasks. Update draws the
 * header and switches on the phase: Intro, then Task and Feedback for each task, then Summary.
 * Scores collect in _scores and an undo pops the last one. Finish averages them and either reports
 * a practice score or completes the shift, and the Summary button saves to disk for real shifts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Audio;
using WelneLia.Core.Finance;
using WelneLia.Core.Jobs;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.State;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// One task at a time: read it, do it, get checked, move on. The shift is only
    /// completed once the last task is finished.
    /// </summary>
    public sealed class ShiftScreen : ImmediateScreen
    {
        /// <summary>
        /// Created only when the job has a soundscape; while it is null, Update skips spot
        /// playback.
        /// </summary>
        SpotScheduler _spots;

        /// <summary>Used when a job is tried from its menu, outside of a booked slot.</summary>
        public static string NextDemoJob;

        /// <summary>
        /// Matched against booked shifts in OnLoaded; with no match and no demo job, the screen
        /// shows the no-shift message.
        /// </summary>
        public static string NextSlotId = "";
        /// <summary>The job's level to preview in a trial.</summary>
        public static int NextDemoLevel = 1;

        /// <summary>
        /// True for practice runs, where clock advancing, ShiftService.Complete and saving are all
        /// skipped.
        /// </summary>
        bool _demo;
        enum Phase { Intro, Task, Feedback, Summary }

        Phase _phase = Phase.Intro;
        ShiftSlot _slot;
        JobDef _job;
        Employment _employment;
        bool _late;
        /// <summary>
        /// Replaced in OnLoaded; it stays empty when there is no slot.
        /// </summary>
        List<WorkTask> _tasks = new List<WorkTask>();
        /// <summary>
        /// One entry per answered task, in order; an undo removes the last entry so a retried task
        /// is not counted twice.
        /// </summary>
        readonly List<double> _scores = new List<double>();
        /// <summary>
        /// Moves forward only through the Next task button; an undo replays the task at the same
        /// index.
        /// </summary>
        int _index;
        int _undosLeft = UndosPerShift;
        double _lastScore;
        string _lastNote = "";
        string _summary = "";
        public const int UndosPerShift = 2;
        /// <summary>
        /// Built lazily in UpdateTask and set back to null between tasks, so each task gets a fresh
        /// view.
        /// </summary>
        WorkView _view;
        readonly NeedsSystem _needs = new NeedsSystem();

        protected override UiArea Area => UiArea.Jobs;

        protected override void OnLoaded()
        {
            JobSprites.Initialize(Content);
            var save = GameState.Instance.Save;
            // Only slots still in Booked status qualify, so a shift that is already worked cannot
            // be opened again.
            _slot = save.Jobs.Shifts.FirstOrDefault(s => s.Id == NextSlotId && s.Status == ShiftStatus.Booked);
            // A pending demo job wins even when a booked slot matched; that slot is replaced by
            // the practice one.
            if (NextDemoJob != null)
            {
                _demo = true;
                var employment = new Employment { JobId = NextDemoJob, Level = NextDemoLevel, Onboarded = true };
                _slot = new ShiftSlot
                {
                    Id = "practice",
                    JobId = NextDemoJob,
                    StartMinute = ShiftService.NowMinute(save),
                    Hours = 3,
                };
                _employment = employment;
                _job = JobCatalog.Get(NextDemoJob);
                StartSound();
                // Cleared so the next opening of this screen is a real shift; NextDemoLevel keeps
                // its value.
                NextDemoJob = null;
                // Seeded from the tick count, so each practice run draws a different set of tasks.
                _tasks = WorkTasks.Generate(_slot.JobId, employment.Level, Environment.TickCount);
                return;
            }
            // With no slot, _job and _employment stay null, and Update shows the no-shift message.
            if (_slot == null) return;
            _job = JobCatalog.Get(_slot.JobId);
            StartSound();
            // Null if the player holds no employment for this job; Update then also falls back to
            // the no-shift message.
            _employment = save.Jobs.Jobs.FirstOrDefault(j => j.JobId == _slot.JobId);
            _late = ShiftService.IsLate(save, _slot);
            // The seed XORs the slot id's hash with its start minute, and the level falls back to
            // 1 without an employment record.
            _tasks = WorkTasks.Generate(_slot.JobId, _employment?.Level ?? 1, _slot.Id.GetHashCode() ^ (int)_slot.StartMinute);
        }

        /// <summary>Start the room's soundscape and its spots.</summary>
        void StartSound()
        {
            // Fast-food jobs always use the burger style, other jobs use their lot's interior
            // style, and a null job gives a null style and no sound.
            var soundscape = Soundscapes.ForStyle(_job?.Id == "fastfood" ? "burger" : _job == null ? null : LocationCatalog.InteriorStyleOf(_job.Lot));
            if (soundscape == null) return;
            var now = GameState.Instance.Clock;
            // The clock becomes fractional hours, so 18:30 gives 18.5; the result picks the night
            // or day variant of the scene.
            var sun = Core.World.DayNightCycle.Evaluate((double)now.Hour + now.Minute / 60.0);
            Core.Audio.AudioService.SetScene(soundscape, sun.Night);

            _spots = new SpotScheduler(soundscape.Spots, 0);
        }

        public override void Update(GameTime gameTime)
        {
            // Advanced by the frame's elapsed seconds before any UI, and each spot it returns is
            // played at once.
            if (_spots != null)
                foreach (var play in _spots.Update((float)gameTime.ElapsedGameTime.TotalSeconds))
                    Core.Audio.AudioService.PlaySfx(play.Name, play.Volume, 0.05f, play.Pan);

            BeginFrame();
            var save = GameState.Instance.Save;
            var p = PanelBounds;
            int x = p.X + 30, w = p.Width - 60;

            if (_slot == null || _job == null || _employment == null)
            {
                Text("Shift", x, p.Y + 24, Theme.Text);
                Wrapped("There is no shift to work right now.", x, p.Y + 90, w, Theme.TextMuted);
                if (Btn("close", "Back", new Rectangle(p.Right - 160, p.Y + 20, 130, 40), ButtonStyle.Secondary)) Screens.Pop();
                return;
            }

            var level = _job.Level(_employment.Level);
            Text($"{level.Title} - {_job.Employer}", x, p.Y + 24, Theme.Text);
            Text(ShiftService.Describe(_slot.StartMinute, _slot.Hours), x, p.Y + 24 + Font.LineSpacing + 4, Theme.TextMuted);
            // The counter is one-based, so index 0 of five tasks reads "Task 1 of 5".
            if (_phase is Phase.Task or Phase.Feedback)
                TextRight($"Task {_index + 1} of {_tasks.Count}", p.Right - 30, p.Y + 24, Theme.TextMuted);

            switch (_phase)
            {
                case Phase.Intro: UpdateIntro(save, p, level); break;
                case Phase.Task: UpdateTask(gameTime, p); break;
                case Phase.Feedback: UpdateFeedback(save, p); break;
                default: UpdateSummary(p); break;
            }
        }

        void UpdateIntro(SaveModel save, Rectangle p, JobLevel level)
        {
            int x = p.X + 30, w = p.Width - 60;
            int y = p.Y + 100;
            y += Wrapped($"Your task today: {level.Task}", x, y, w, Theme.Text) + 8;
            // The quoted total is the hourly pay times the hours, so 12.50 for 3 hours shows 37.50
            // after Money.Round.
            y += Wrapped($"You will complete {_tasks.Count} tasks. Each one is scored, and the average is your performance for the shift. Pay is {Money.Format(level.HourlyPay)} an hour for {_slot.Hours} hours ({Money.Format(Money.Round(level.HourlyPay * _slot.Hours))}), paid on Friday. Your score affects reviews and promotions, not this pay. Made a mistake? You can undo up to {UndosPerShift} tasks this shift and try them again.", x, y, w, Theme.TextMuted) + 8;
            var perf = NeedsSystem.PerformanceMultiplier(save);
            // A multiplier below 0.95 counts as impaired and switches both the message and its
            // colour.
            y += Wrapped(perf < 0.95 ? "You are tired or hungry, which lowers your performance. Eat and rest before work next time." : "You are rested and fed, so you can work at your best.", x, y, w, perf < 0.95 ? Theme.Warning : Theme.Success) + 8;
            if (_demo) y += Wrapped("Practice run: nothing is saved, no time passes and no pay is earned.", x, y, w, Theme.Warning) + 8;
            if (_late) Wrapped("You are late. Your performance score will be lowered.", x, y, w, Theme.Warning);
            if (Btn("clockin", _demo ? "Start" : "Clock in", new Rectangle(p.Right - 30 - 220, p.Bottom - 110, 220, 48), ButtonStyle.Primary))
            {
                // Clocking in early jumps the clock forward to the slot start; when already at or
                // past the start, wait is zero or less and nothing moves.
                long wait = _slot.StartMinute - ShiftService.NowMinute(save);
                if (wait > 0 && !_demo) GameState.Instance.Clock.AdvanceGameMinutes(wait);
                _phase = Phase.Task;
                ResetTask();
            }
            if (Btn("later", "Not now", new Rectangle(p.Right - 30 - 220 - 200, p.Bottom - 110, 180, 48), ButtonStyle.Secondary)) Screens.Pop();
        }

        /// <summary>
        /// Dropping the view makes the next UpdateTask build a new one for the current _index.
        /// </summary>
        void ResetTask() { _view = null; }

        /// <summary>
        /// The sound uses the same bands as the feedback text: 0.99 or more is success, from 0.5 is
        /// notify, below that is fail, so 0.7 plays notify.
        /// </summary>
        void Answer(double score, string note)
        {
            _lastScore = score;
            _lastNote = note;
            _scores.Add(score);
            _phase = Phase.Feedback;
            Core.Audio.AudioService.PlaySfx(score >= 0.99 ? "success" : score >= 0.5 ? "notify" : "fail", 0.7f);
        }

        void UpdateTask(GameTime gameTime, Rectangle p)
        {
            var task = _tasks[_index];
            int x = p.X + 30, w = p.Width - 60;
            int y = p.Y + 100;
            Text(task.Title, x, y, Theme.Text);
            y += Font.LineSpacing + 6;
            y += Wrapped(task.Prompt, x, y, w, Theme.TextMuted) + 6;

            // The task's view is made once per task and drawn from inside the normal pass.
            _view ??= WorkViews.Create(Font, task);
            // Set every frame so the view fills the space from below the wrapped prompt to 22
            // pixels above the panel bottom.
            _view.Area = new Rectangle(x, y, w, p.Bottom - 22 - y);
            _view.Update(gameTime);
            // The deferred draw captures this local, because _view may be set to null below before
            // the draw runs.
            var view = _view;
            AddDraw(sb => view.DrawAll(sb));

            if (_view.Done)
            {
                Answer(_view.Score, _view.Note);
                _view = null;
            }
        }

        void UpdateFeedback(SaveModel save, Rectangle p)
        {
            var task = _tasks[_index];
            int x = p.X + 30, w = p.Width - 60;
            int y = p.Y + 100;
            Text(task.Title, x, y, Theme.Text);
            y += Font.LineSpacing + 10;
            // The bands match Answer: 0.99 or more is "Well done", 0.5 up to that is "Close",
            // anything lower is "Not this time".
            var good = _lastScore >= 0.99;
            Text(good ? "Well done" : _lastScore >= 0.5 ? "Close" : "Not this time", x, y, good ? Theme.Success : _lastScore >= 0.5 ? Theme.Warning : Theme.Danger);
            y += Font.LineSpacing + 8;
            y += Wrapped(_lastNote, x, y, w, Theme.Text) + 10;
            y += Wrapped("On the job: " + task.Lesson, x, y, w, Theme.TextMuted);

            bool last = _index == _tasks.Count - 1;
            // Short-circuiting means the undo button is not even drawn for a near-perfect score or
            // when no undos remain.
            if (_lastScore < 0.99 && _undosLeft > 0
                && Btn("undo", $"Undo task ({_undosLeft} left)", new Rectangle(p.Right - 30 - 220 - 260, p.Bottom - 110, 240, 48), ButtonStyle.Secondary))
            {
                _scores.RemoveAt(_scores.Count - 1);
                _undosLeft--;
                ResetTask();
                _phase = Phase.Task;
                return;
            }
            if (Btn("next", last ? "Finish shift" : "Next task", new Rectangle(p.Right - 30 - 220, p.Bottom - 110, 220, 48), ButtonStyle.Primary))
            {
                if (last) { Finish(save); return; }
                _index++;
                ResetTask();
                _phase = Phase.Task;
            }
        }

        void Finish(SaveModel save)
        {
            // An empty score list averages to 0 instead of throwing.
            var average = _scores.Count == 0 ? 0 : _scores.Average();
            if (_demo)
            {
                // The score is stored as a whole percentage, so 0.835 becomes 84; the summary bar
                // reads it from the slot.
                _slot.Score = (int)Math.Round(average * 100);
                _summary = $"Practice run: you scored {_slot.Score}/100. Nothing was saved and no time passed.";
                _phase = Phase.Summary;
                return;
            }
            // Besides the average, the count of tasks at or above GoodTaskScore is passed along.
            var result = ShiftService.Complete(save, _slot, average, _late, _scores.Count(s => s >= ProgressionService.GoodTaskScore));
            // The minutes worked: a 3-hour slot gives 180. The same number is passed to the needs tick.
            double minutes = _slot.Hours * 60.0;
            GameState.Instance.Clock.AdvanceGameMinutes(minutes);
            _needs.Tick(save, minutes);
            // Mood moves by +3 for an average of 0.8 or more, by 0 from 0.5, and by -4 below that.
            NeedsSystem.AdjustMood(save, average >= 0.8 ? 3 : average >= 0.5 ? 0 : -4);
            _summary = result.Message + (_late ? " You were late, which lowered your score." : "");
            _phase = Phase.Summary;
        }

        void UpdateSummary(Rectangle p)
        {
            int x = p.X + 30, w = p.Width - 60;
            int y = p.Y + 100;
            Text("Shift complete", x, y, Theme.Success);
            y += Font.LineSpacing + 10;
            y += Wrapped(_summary, x, y, w, Theme.Text) + 10;
            // The bar fills to the score over 100 and turns green at 80, amber at 50 and red
            // below.
            Bar(new Rectangle(x, y, w, 18), _slot.Score / 100f, _slot.Score >= 80 ? Theme.Success : _slot.Score >= 50 ? Theme.Warning : Theme.Danger);
            y += 34;
            Wrapped("Hours worked add up toward your next level. Your wages arrive on Friday as a pay stub.", x, y, w, Theme.TextMuted);
            if (Btn("done", "Finish", new Rectangle(p.Right - 30 - 220, p.Bottom - 110, 220, 48), ButtonStyle.Primary))
            {
                // Only real shifts are written to disk, so a practice run leaves the save file as
                // it was.
                if (!_demo) GameState.Instance.SaveToDisk();
                Screens.Pop();
            }
        }
    }
}

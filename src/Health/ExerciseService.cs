/*
 * Every workout goes through Do, which checks Blocker, charges the Price (a day pass only at the
 * Gym for non-members) through Payments, updates the daily and streak counters, applies the
 * workout's need and mood changes, and then rolls for injury against the InjuryRisk taken before
 * the counters moved. At and Workout look definitions up in the fixed Workouts table by place or
 * id. JoinGym and CancelGym flip GymMember and manage the bill with id "bill_gym". NewDay is meant
 * to run once per day: it counts down injury, breaks idle streaks, piles up laundry and sends a
 * low-mood nudge. The laundry and downtime helpers spend game time to raise hygiene or mood.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Quests;
using WelneLia.Core.State;

namespace WelneLia.Core.Health
{
    /// <summary>A thing you can do to exercise your body.</summary>
    public sealed record WorkoutDef(string Id, string Name, string Place, int Minutes,
        double Hunger, double Sleep, double Hygiene, double Mood, double Fitness, string Sprite, string Blurb);

    /// <summary>Workouts, the gym membership, injury, laundry and downtime for mental health.</summary>
    public static class ExerciseService
    {
        /// <summary>Monthly price of a gym membership.</summary>
        public const decimal MembershipPrice = 25m;
        /// <summary>Pay-as-you-go price at the gym.</summary>
        public const double DayPassPrice = 8.0;
        /// <summary>Days off after pulling something.</summary>
        public const int InjuryDays = 3;

        /// <summary>How many days of dirty clothes before people notice.</summary>
        public const int LaundryLimit = 7;
        /// <summary>
        /// DoLaundry charges this flat price per load, however many days of dirty laundry have
        /// built up.
        /// </summary>
        public const double LaundryPrice = 2.0;

        /// <summary>
        /// After Minutes, the Hunger, Sleep, Hygiene and Mood values are deltas added to the needs,
        /// so negative values drain them, and Fitness is the base gain before quality scaling.
        /// Place must match the strings passed to At exactly, and "Gym" is what makes Price charge.
        /// </summary>
        public static readonly IReadOnlyList<WorkoutDef> Workouts = new[]
        {
            new WorkoutDef("run",      "Run",            "School Track",  40, -10, -8, -12, 8, 6, "shoe_run",  "Laps around the track. Pace yourself and breathe."),
            new WorkoutDef("jog",      "Jog in the park","Park",          30,  -8, -6, -10, 8, 5, "shoe_run",  "An easy jog on the park paths."),
            new WorkoutDef("yoga",     "Stretch and yoga","Park",         30,  -3, -2,  -5, 10, 3, "heart",    "Gentle stretching on the grass. Good for stress and for avoiding injury."),
            new WorkoutDef("strength", "Weights and cardio","Gym",        50, -12,-10, -14,  7, 8, "dumbbell", "Lifting and treadmills. Warm up first and use good form."),
            new WorkoutDef("sports",   "Pickup game",    "Sports Fields", 60, -16,-14, -18, 12, 8, "shoe_run",  "A team game with whoever is playing."),
        };

        /// <summary>
        /// The match is exact and case-sensitive, so an unknown place gives an empty sequence.
        /// </summary>
        public static IEnumerable<WorkoutDef> At(string place) => System.Linq.Enumerable.Where(Workouts, w => w.Place == place);
        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public static WorkoutDef? Workout(string id) => System.Linq.Enumerable.FirstOrDefault(Workouts, w => w.Id == id);

        public static bool HasMembership(SaveModel save) => save.Health.GymMember;

        /// <summary>
        /// For example, "strength" costs 8.0 for a non-member and 0 for a member, while "run" is
        /// always free.
        /// </summary>
        public static double Price(SaveModel save, WorkoutDef w) => w.Place == "Gym" && !HasMembership(save) ? DayPassPrice : 0.0;

        /// <summary>Why this workout cannot be done, or null if it can.</summary>
        public static string? Blocker(SaveModel save, WorkoutDef w)
        {
            var h = save.Health;
            // Injury is checked before illness, so an injured and sick player sees only the injury
            // text. One day left reads "1 more day" and two or more read "days".
            if (h.InjuryDaysLeft > 0) return "You are injured. Rest for " + h.InjuryDaysLeft + " more day" + (h.InjuryDaysLeft == 1 ? "" : "s") + ", or see a doctor.";
            if (h.IsSick) return "You are ill. Rest and get better first.";
            // These checks look only at the player's state, so the same thresholds (Sleep 15,
            // Hunger 10) apply to every workout.
            if (save.Sleep < 15) return "You are too tired to exercise safely.";
            if (save.Hunger < 10) return "You are too hungry. Eat something first.";
            return null;
        }

        /// <summary>The chance of an injury from this workout right now.</summary>
        public static double InjuryRisk(SaveModel save, WorkoutDef w)
        {
            var h = save.Health;
            // The penalties below are added to this base. Example: strength with Sleep 20, a third
            // workout today and a streak of 5 gives 0.04 + 0.15 + 0.30 + 0.12 = 0.61.
            var chance = w.Id == "yoga" ? 0.01 : 0.04;
            if (save.Sleep < 30) chance += 0.15;          // tired
            // Do calls this before it increments WorkoutsToday, so a count of 2 from today means
            // the coming workout is at least the third of the day.
            if (h.WorkoutsToday >= 2 && h.LastExerciseDay == HealthService.DayNow(save)) chance += 0.30;                // too much too soon
            if (h.ExerciseStreak >= 5) chance += 0.12;     // no rest days
            return Math.Min(0.8, chance);
        }

        /// <summary>Do a workout. quality is 0 to 1 (how well you did it), which scales the fitness gained.</summary>
        public static string Do(SaveModel save, WorkoutDef w, double quality)
        {
            var blocker = Blocker(save, w);
            if (blocker != null) return blocker;
            var cost = Price(save, w);
            if (cost > 0)
            {
                // The charge comes before any state change, so a declined payment leaves time,
                // needs and counters untouched.
                var pay = Payments.Charge(save, cost, "Gym day pass", "Health");
                if (!pay.Approved) return pay.Message;
            }
            var h = save.Health;
            var today = HealthService.DayNow(save);
            // Count today's workouts and any streak.
            var risk = InjuryRisk(save, w);
            // A repeat workout on the same day adds one, and the first workout of a new day resets
            // the count to 1.
            h.WorkoutsToday = h.LastExerciseDay == today ? h.WorkoutsToday + 1 : 1;
            // The streak stays the same for another workout today, grows by one if the last
            // workout was yesterday, and otherwise restarts at 1. Example: last day 9, today 10,
            // streak 3 becomes 4. The default LastExerciseDay of -99 makes the first ever workout
            // start at 1.
            h.ExerciseStreak = h.LastExerciseDay == today ? h.ExerciseStreak : h.LastExerciseDay == today - 1 ? h.ExerciseStreak + 1 : 1;

            GameState.Instance.Clock.AdvanceGameMinutes(w.Minutes);
            // Each need is clamped to 0..100. For example, Hunger 12 with the pickup game's -16
            // lands at 0, not -4.
            save.Hunger = Math.Clamp(save.Hunger + w.Hunger, 0, 100);
            save.Sleep = Math.Clamp(save.Sleep + w.Sleep, 0, 100);
            save.Hygiene = Math.Clamp(save.Hygiene + w.Hygiene, 0, 100);
            NeedsSystem.AdjustMood(save, w.Mood);
            // Clamping keeps the gain between half and all of the base Fitness. Strength's 8 at
            // quality 0.5 gives 8 × 0.75 = 6.
            quality = Math.Clamp(quality, 0, 1);
            var fit = w.Fitness * (0.5 + 0.5 * quality);
            HealthService.Exercise(save, fit);
            QuestService.Instance.Report("exercised");

            // The "0" format rounds, so a gain of 6.4 shows as "6".
            var worked = "Good workout! Fitness +" + fit.ToString("0") + ", mood up.";
            if (cost > 0) worked += " (Day pass $" + cost.ToString("0") + ".)";

            // Injury: a roll against the risk, seeded on the day and time.
            var rng = new Random(today * 31337 + h.WorkoutsToday * 17 + (int)(save.GameTimeSeconds / 60.0) % 991);
            // The seed is today × 31337 plus WorkoutsToday × 17 plus the whole game minutes modulo
            // 991, so the same day, count and minute always give the same roll.
            if (rng.NextDouble() < risk)
            {
                // The fitness gain and any day-pass charge are already applied. The injury message
                // replaces the normal one, so it has no day-pass note.
                h.InjuryDaysLeft = InjuryDays;
                NeedsSystem.AdjustMood(save, -8);
                NotificationCenter.Post(save, NotificationKind.Info, "You hurt yourself",
                    "You pulled something while exercising. Rest for a few days, and next time warm up, sleep well and take rest days.");
                return "Ouch! You injured yourself. Fitness +" + fit.ToString("0") + ", but you must rest for " + InjuryDays + " days.";
            }
            // The rest-day reminder starts at a streak of 4, one below the streak level that adds
            // injury risk.
            return worked + (h.ExerciseStreak >= 4 ? " Remember to take a rest day." : "");
        }

        /// <summary>Join the gym with a monthly membership. The day pass price then does not apply.</summary>
        public static string JoinGym(SaveModel save)
        {
            if (save.Health.GymMember) return "You are already a member.";
            // The fixed id "bill_gym" is how CancelGym and NewDay find this bill again.
            var bill = BillService.AddBill(save, "bill_gym", "Gym membership", MembershipPrice, save.Days + 28, 28, false, null, "Health");
            save.Health.GymMember = true;
            return "You joined the gym for " + Money.Format(MembershipPrice) + " a month. Workouts at the gym are now free. The bill (" + bill.Name + ") is in the Budget app.";
        }

        public static string CancelGym(SaveModel save)
        {
            if (!save.Health.GymMember) return "You are not a member.";
            save.Health.GymMember = false;
            var bill = save.Finance.Bills.FirstOrDefault(b => b.Id == "bill_gym");
            // A bill with money still owed stays active here, and NewDay deactivates it once Owed
            // reaches 0.
            if (bill != null && bill.Owed <= 0) bill.Active = false;
            return "Membership cancelled. You pay the day pass again.";
        }

        /// <summary>Called at the turn over to a new day.</summary>
        public static void NewDay(SaveModel save, int day)
        {
            var h = save.Health;
            if (!h.GymMember)
            {
                // A gym bill kept active after cancelling stops once what was owed is paid.
                var gymBill = save.Finance.Bills.FirstOrDefault(b => b.Id == "bill_gym");
                if (gymBill != null && gymBill.Active && gymBill.Owed <= 0) gymBill.Active = false;
            }
            if (h.InjuryDaysLeft > 0)
            {
                // With InjuryDays 3, an injury on day 10 drops to 2, then 1, then reaches 0 on day
                // 13, and the healed notice is posted only on that step to 0.
                h.InjuryDaysLeft--;
                if (h.InjuryDaysLeft == 0) NotificationCenter.Post(save, NotificationKind.Info, "Your injury has healed", "You can exercise again. Ease back in.");
            }
            // Day 12 with the last workout on day 10 resets the streak, while a last workout on
            // day 11 keeps it.
            if (h.LastExerciseDay < day - 1) h.ExerciseStreak = 0;       // streak broken by not exercising

            // Dirty laundry accumulates.
            h.DirtyLaundry++;
            // From the eighth uncleaned day onward, each day costs 3 mood and 8 hygiene. The
            // notice is posted only once, when the count first reaches LaundryLimit + 1.
            if (h.DirtyLaundry > LaundryLimit)
            {
                NeedsSystem.AdjustMood(save, -3);
                save.Hygiene = Math.Max(0, save.Hygiene - 8);
                if (h.DirtyLaundry == LaundryLimit + 1) NotificationCenter.Post(save, NotificationKind.Info, "Laundry day", "You are running out of clean clothes. Do a load of laundry from the Health app.");
            }

            // Mental health check-in: a gentle nudge when low.
            if (save.Mood < 25 && day - h.LastNudgeDay >= 3)
            {
                // Recording the day makes the next nudge wait at least 3 days. The default of -1
                // lets the first nudge come at once.
                h.LastNudgeDay = day;
                NotificationCenter.Post(save, NotificationKind.Info, "Feeling low?",
                    "It is normal to feel down sometimes. Do something you enjoy, get outside, sleep and eat well, and talk to someone you trust. The clinic counsellor is free to talk to.");
            }
        }

        // ----- Laundry and downtime -----
        public static bool LaundryOverdue(SaveModel save) => save.Health.DirtyLaundry > LaundryLimit;

        public static string DoLaundry(SaveModel save)
        {
            if (save.Health.DirtyLaundry <= 0) return "You have no dirty laundry.";
            var pay = Payments.Charge(save, LaundryPrice, "Laundry", "Home");
            if (!pay.Approved) return pay.Message;
            // The count is cleared only after the payment is approved, so a declined charge keeps
            // the laundry dirty.
            save.Health.DirtyLaundry = 0;
            GameState.Instance.Clock.AdvanceGameMinutes(60);
            save.Hygiene = Math.Min(100, save.Hygiene + 8);
            NeedsSystem.AdjustMood(save, 3);
            QuestService.Instance.Report("laundry");
            return "Fresh, clean clothes. You feel better.";
        }

        /// <summary>A short mindfulness break.</summary>
        public static string Relax(SaveModel save)
        {
            // Relax costs no money and has no daily limit in this code.
            GameState.Instance.Clock.AdvanceGameMinutes(15);
            NeedsSystem.AdjustMood(save, 8);
            QuestService.Instance.Report("relaxed");
            return "You breathe slowly for a few minutes and feel calmer.";
        }

        /// <summary>Talking to someone (the clinic counsellor, who is free).</summary>
        public static string TalkToSomeone(SaveModel save)
        {
            GameState.Instance.Clock.AdvanceGameMinutes(40);
            // The boost is 15 when Mood is below 40 and 8 otherwise, so talking helps most when
            // the player feels worst.
            NeedsSystem.AdjustMood(save, save.Mood < 40 ? 15 : 8);
            save.Health.Talked++;
            return "You talk it through with the counsellor. Sharing a problem makes it smaller. They remind you to sleep, eat, move and keep in touch with people you trust.";
        }
    }
}

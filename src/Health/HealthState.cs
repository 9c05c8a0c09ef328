using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelneLia.Core.Health
{
    /// <summary>
    /// Health: your body as a whole, and how you look after it.
    /// </summary>
    public sealed class HealthState
    {
        /// <summary>Sick with something, and for how many days.</summary>
        public string Illness { get; set; } = "";
        /// <summary>
        /// Derived from Illness and left out of JSON. An empty string means healthy, so clearing
        /// Illness is how an illness ends.
        /// </summary>
        [JsonIgnore] public bool IsSick => Illness != "";
        public int SickDaysLeft { get; set; }
        /// <summary>The day you started being ill.</summary>
        public int SickSinceDay { get; set; } = -1;
        /// <summary>The day you last called in sick.</summary>
        public int CalledInSickDay { get; set; } = -1;
        /// <summary>A doctor has seen you about this illness.</summary>
        public bool Treated { get; set; }
        public int MedicalVisits { get; set; }
        public int TimesSick { get; set; }
        /// <summary>
        /// Running totals that are kept across illnesses, unlike SickDaysLeft, which belongs to the
        /// current illness.
        /// </summary>
        public int SickDaysTotal { get; set; }

        /// <summary>Nutrition score.</summary>
        public double Nutrition { get; set; } = 60;
        /// <summary>Fitness score, raised by exercise.</summary>
        public double Fitness { get; set; } = 40;

        /// <summary>Injured from exercising: rest before the next workout.</summary>
        public int InjuryDaysLeft { get; set; }
        /// <summary>Exercise done today and the day it was last done (for streaks and worrying about rest days).</summary>
        public int WorkoutsToday { get; set; }
        /// <summary>
        /// The -99 default is far from any real day, so the first workout never counts as following
        /// on from yesterday.
        /// </summary>
        public int LastExerciseDay { get; set; } = -99;
        public int ExerciseStreak { get; set; }
        /// <summary>Medicine on hand at home.</summary>
        public int Medicine { get; set; }

        // Laundry and downtime.
        public int DirtyLaundry { get; set; }
        /// <summary>
        /// Counts the times the player has talked to the counsellor.
        /// </summary>
        public int Talked { get; set; }

        /// <summary>Food you have cooked for yourself.</summary>
        public List<StockBatch> Pantry { get; set; } = new();
        /// <summary>
        /// Cooking experience points.
        /// </summary>
        public int CookingXp { get; set; }
        /// <summary>Do not roll for an illness twice in the same day.</summary>
        public int LastRollDay { get; set; } = -1;
        /// <summary>The last time a GP check-over was done.</summary>
        public int LastCheckupDay { get; set; } = -999;
        /// <summary>
        /// The -1 default means no nudge has been given yet.
        /// </summary>
        public int LastNudgeDay { get; set; } = -1;
        /// <summary>Has a gym membership (a monthly recurring bill).</summary>
        public bool GymMember { get; set; }
    }

    /// <summary>One area of health, its score and advice for it.</summary>
    public sealed record HealthArea(string Name, double Value, string Advice);

}

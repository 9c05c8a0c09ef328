using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelneLia.Core.Driving
{
    /// <summary>
    /// The player's place on the road to a licence, and the state of the licence itself.
    /// </summary>
    public sealed class DrivingState
    {
        // Written test / permit
        public bool DocumentsDone { get; set; }
        public bool StudyDone { get; set; }
        public HashSet<string> Documents { get; set; } = new();
        public HashSet<string> LessonsRead { get; set; } = new();
        public int WrittenAttempts { get; set; }
        public bool WrittenPassed { get; set; }
        /// <summary>
        /// Day fields default to -1 to mean "not set". For example, -1 here never blocks, because
        /// the day count is never below -1.
        /// </summary>
        public int NextWrittenDay { get; set; } = -1;
        public int LastWrittenPercent { get; set; } = -1;

        public bool HasPermit { get; set; }
        public int PermitIssuedDay { get; set; } = -1;
        public int PermitExpiresDay { get; set; } = -1;

        // Supervised practice
        public bool PracticeDone { get; set; }
        public bool NightDone { get; set; }
        public double PracticeMinutes { get; set; }
        public double NightMinutes { get; set; }

        // Road test
        public bool RoadTestPassed { get; set; }
        public int RoadTestAttempts { get; set; }
        public int NextRoadTestDay { get; set; } = -1;
        public int LastRoadTestScore { get; set; } = -1;
        /// <summary>
        /// Replaced on each road test, so only the latest examiner notes are kept.
        /// </summary>
        public List<string> LastRoadTestReport { get; set; } = new();

        // The licence
        public bool HasLicence { get; set; }
        public string LicenceNumber { get; set; } = "";
        public int LicenceIssuedDay { get; set; } = -1;
        /// <summary>
        /// Stays -1 until IssueLicence runs. LicenceExpired and OnNewDay treat a negative value as
        /// having no expiry.
        /// </summary>
        public int LicenceExpiresDay { get; set; } = -1;

        // Points and suspension
        public int TotalViolations { get; set; }
        public int TimesSuspended { get; set; }
        /// <summary>Set true until the player pays the reinstatement fee at the DMV.</summary>
        public bool ReinstatementDue { get; set; }
        /// <summary>Game day the suspension lifts. -1 while not suspended.</summary>
        public int SuspendedUntilDay { get; set; } = -1;
        public List<DrivingViolation> Violations { get; set; } = new();

        /// <summary>Practice hours logged so far, in hours rather than minutes.</summary>
        [JsonIgnore]
        public double PracticeHours => PracticeMinutes / 60.0;

        /// <summary>Night practice hours logged so far.</summary>
        [JsonIgnore]
        public double NightHours => NightMinutes / 60.0;
    }
}

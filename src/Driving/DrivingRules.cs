using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Driving
{
    /// <summary>
    /// The rule book the DMV teaches from (Content/Driving/rules_us.json). Ages, the point
    /// thresholds and the fees differ between states, which is what the "State" setting changes.
    /// </summary>
    public sealed class DrivingRules
    {
        public const string ContentPath = "Content/Driving/rules_us.json";

        public string State { get; set; } = "United States (typical)";
        public int MinPermitAge { get; set; } = 15;
        public int MinLicenceAge { get; set; } = 16;

        // Written test (knowledge test)
        public int WrittenQuestions { get; set; } = 25;
        public int WrittenPassPercent { get; set; } = 80;
        public int WrittenRetakeWaitDays { get; set; } = 1;
        public double PermitFee { get; set; } = 25.0;
        public double WrittenRetakeFee { get; set; } = 10.0;

        // Permit and supervised practice
        public int PermitHoldDays { get; set; } = 3;
        public int PermitValidDays { get; set; } = 90;
        public int RequiredLessons { get; set; } = 9;
        public double PracticeHours { get; set; } = 12.0;
        public double NightHours { get; set; } = 3.0;
        /// <summary>The 24-hour clock hour at which night driving starts.</summary>
        public int NightStartHour { get; set; } = 20;
        /// <summary>The hour at which night driving ends the next morning.</summary>
        public int NightEndHour { get; set; } = 6;

        // Road test
        public double RoadTestFee { get; set; } = 20.0;
        public double RoadTestRetakeFee { get; set; } = 20.0;
        public int RoadTestRetakeWaitDays { get; set; } = 2;
        public int RoadTestPassScore { get; set; } = 80;

        // Licence
        public double LicenceFee { get; set; } = 40.0;
        public double RenewalFee { get; set; } = 40.0;
        /// <summary>
        /// In game days. Renewal adds this on top of the later of today and the current expiry.
        /// </summary>
        public int LicenceValidDays { get; set; } = 672;
        /// <summary>
        /// A violation counts towards ActivePoints while its day is no more than this many days
        /// before today. With 14, a ticket from day 10 still counts on day 24 and drops off on day
        /// 25.
        /// </summary>
        public int PointsExpireDays { get; set; } = 14;
        /// <summary>Active points at which the licence is suspended.</summary>
        public int SuspensionPoints { get; set; } = 6;
        public int SuspensionDays { get; set; } = 7;
        public double ReinstatementFee { get; set; } = 100.0;

        public double FuelPrice { get; set; } = 3.50;     // dollars per US gallon
        /// <summary>Miles counted for each world unit driven, for fuel use.</summary>
        public double MilesPerUnit { get; set; } = 0.02;
        public double LowFuelShare { get; set; } = 0.15;

        public int RenewalReminderDays { get; set; } = 28;

        public List<DocumentDef> Documents { get; set; } = new();
        public List<ViolationDef> Violations { get; set; } = new();

        public ViolationDef? Violation(string code) =>
            Violations.FirstOrDefault(v => v.Code == code);

        /// <summary>True when the given 24-hour hour falls in the state's night-driving window.</summary>
        public bool IsNight(double hour)
        {
            // When the window does not wrap past midnight, night is a plain range. The stock 20 to
            // 6 wraps, so the second test applies: 22.5 is night, 5.9 is night, 6.0 and 19.99 are
            // not. Equal start and end gives an empty window, so no hour counts as night.
            if (NightStartHour <= NightEndHour)
                return hour >= NightStartHour && hour < NightEndHour;
            return hour >= NightStartHour || hour < NightEndHour;
        }

        static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
        static DrivingRules _current = new();

        /// <summary>The rules currently in force. A stock default until content is loaded.</summary>
        public static DrivingRules Current => _current;

        /// <summary>
        /// Replaces the rules for every later call through Current. DrivingService reads Current on
        /// each access, so a swap takes effect at once, even mid-flow.
        /// </summary>
        public static void Set(DrivingRules rules) => _current = rules;

        /// <summary>
        /// A JSON literal null yields the stock defaults instead of a null rule book. Properties
        /// missing from the file keep their initialiser values, and names match regardless of case.
        /// </summary>
        public static DrivingRules Load(Stream stream) =>
            System.Text.Json.JsonSerializer.Deserialize<DrivingRules>(stream, Json) ?? new DrivingRules();

        public static void LoadFromContent()
        {
            using var s = TitleContainer.OpenStream(ContentPath);
            _current = Load(s);
        }

        public static void LoadFromFile(string path)
        {
            using var stream = File.OpenRead(path);
            _current = Load(stream);
        }
    }
}

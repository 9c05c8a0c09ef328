using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.State;

namespace WelneLia.Core.Driving
{
    /// <summary>Where the player stands on the road to a licence, drawn from their DrivingState.</summary>
    public enum DrivingStage
    {
        /// <summary>No licence and no valid permit.</summary>
        NoPermit,
        /// <summary>Holds a learner's permit.</summary>
        Permit,
        /// <summary>Holds a licence.</summary>
        Licensed,
        /// <summary>Holds a licence but it is suspended.</summary>
        Suspended,
    }

    /// <summary>
    /// The driver's licence: the DMV road to one, keeping it, and the tickets that can cost it.
    /// </summary>
    public static class DrivingService
    {
        static DrivingRules Rules => DrivingRules.Current;
        static DrivingState D(SaveModel save) => save.Driving;

        // ---------------- state ----------------

        /// <summary>True while the licence is suspended.</summary>
        public static bool IsSuspended(SaveModel save) =>
            save.Days < D(save).SuspendedUntilDay || D(save).ReinstatementDue;

        /// <summary>True when the suspension period is over but the reinstatement fee is unpaid.</summary>
        public static bool AwaitingReinstatement(SaveModel save) =>
            D(save).HasLicence && D(save).ReinstatementDue && save.Days >= D(save).SuspendedUntilDay;

        /// <summary>True while the learner's permit is valid.</summary>
        public static bool HasValidPermit(SaveModel save) =>
            D(save).HasPermit && !D(save).HasLicence && save.Days <= D(save).PermitExpiresDay;

        /// <summary>True when the licence has an expiry date that has passed.</summary>
        public static bool LicenceExpired(SaveModel save) =>
            D(save).HasLicence && D(save).LicenceExpiresDay >= 0 && save.Days > D(save).LicenceExpiresDay;

        /// <summary>The stage the player is at right now.</summary>
        public static DrivingStage Stage(SaveModel save)
        {
            if (D(save).HasLicence)
                return IsSuspended(save) ? DrivingStage.Suspended : DrivingStage.Licensed;
            return HasValidPermit(save) ? DrivingStage.Permit : DrivingStage.NoPermit;
        }

        /// <summary>
        /// Why the player may not drive a car of their own, or null when their licence is good.
        /// A learner's permit alone is still "no licence" for taking the wheel alone.
        /// </summary>
        public static string? LicenceProblem(SaveModel save)
        {
            var d = D(save);
            if (!d.HasLicence)
                return d.HasPermit && HasValidPermit(save)
                    ? "You only have a learner's permit. You can drive with an adult, but you need a licence to drive alone. Pass the road test at the DMV."
                    : "You need a driver's licence. Start at the DMV.";
            // Checked before IsSuspended, because IsSuspended is also true in the fee-only phase
            // and would show a suspension date that has already passed.
            if (AwaitingReinstatement(save))
                return $"Your suspension is over, but your licence is not valid again until you pay the {Money(Rules.ReinstatementFee)} reinstatement fee at the DMV.";
            if (IsSuspended(save))
                return $"Your licence is suspended until {DateText(d.SuspendedUntilDay)}. Driving now would be a serious offence.";
            if (LicenceExpired(save))
                return "Your licence has expired. Renew it at the DMV.";
            return null;
        }

        /// <summary>True when the player's licence allows driving a vehicle of their own right now.</summary>
        public static bool MayDriveAlone(SaveModel save) => LicenceProblem(save) == null;

        /// <summary>Demerit points still active (older ones expire after <see cref="DrivingRules.PointsExpireDays"/>).</summary>
        public static int ActivePoints(SaveModel save) =>
            D(save).Violations.Where(v => v.Day >= save.Days - Rules.PointsExpireDays).Sum(v => v.Points);

        // ---------------- fees and dates ----------------

        static bool Pay(SaveModel save, double amount, string memo) =>
            amount <= 0 || Payments.Charge(save, amount, memo, "Fees").Approved;

        /// <summary>A formatted number of driving hours to one decimal, independent of culture.</summary>
        public static string H(double hours) => hours.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>A formatted date with the year included, for wait periods and expiries.</summary>
        public static string DateText(int day) =>
            $"{GameCalendar.Label(day)}, year {GameCalendar.Year(day) + 1}";

        static string Money(double amount) => WelneLia.Core.Finance.Money.FormatDouble(amount);

        static void Tell(SaveModel save, string title, string body) =>
            NotificationCenter.Post(save, NotificationKind.Info, title, body);

        // ---------------- documents ----------------

        /// <summary>The documents the DMV asks for on this save.</summary>
        public static IReadOnlyList<DocumentDef> RequiredDocuments(SaveModel save) =>
            Rules.Documents.Where(d => !d.MinorsOnly || save.Finance.PlayerAge < 18).ToList();

        /// <summary>How many pieces of mail are in the player's inbox right now.</summary>
        public static int MailCount(SaveModel save) =>
            save.Notifications.Count(n => n.Kind is NotificationKind.Info or NotificationKind.Bill or NotificationKind.Story);

        /// <summary>Why the player cannot gather a document yet, or null when they can.</summary>
        public static string? GatherBlocker(SaveModel save, string id)
        {
            var doc = RequiredDocuments(save).FirstOrDefault(d => d.Id == id);
            if (doc == null)
                return "The DMV does not ask for that.";
            if (D(save).Documents.Contains(id))
                return "You already have this one.";
            if (doc.NeedsMail > MailCount(save))
                return $"You need {doc.NeedsMail} pieces of mail with your name and address (bills or statements). They arrive in your inbox over the first weeks in your home.";
            if (doc.Fee > 0 && !Payments.CanAfford(save, doc.Fee))
                return Payments.ShortfallText(save, doc.Fee) + $" ({Money(doc.Fee)}).";
            return null;
        }

        /// <summary>Gathers a document at the counter, paying its fee. Null on success.</summary>
        public static string? Gather(SaveModel save, string id)
        {
            var blocker = GatherBlocker(save, id);
            if (blocker != null)
                return blocker;
            // GatherBlocker has just confirmed the id is in this list, so First cannot throw here.
            var doc = RequiredDocuments(save).First(d => d.Id == id);
            if (!Pay(save, doc.Fee, doc.Name))
                return "The payment was declined.";
            D(save).Documents.Add(id);
            // The DocumentsDone flag makes the "driving_docs" event fire once, even if documents
            // are added later. The required list depends on age, so it is read again at this
            // point.
            if (RequiredDocuments(save).All(d => D(save).Documents.Contains(d.Id)) && !D(save).DocumentsDone)
            {
                D(save).DocumentsDone = true;
                FinanceEvents.Raise("driving_docs");
                return doc.Name + ": ready. You have everything the DMV asks for.";
            }
            return doc.Name + ": ready.";
        }

        /// <summary>Records that one handbook lesson has been read.</summary>
        public static void ReadLesson(SaveModel save, string lessonId)
        {
            D(save).LessonsRead.Add(lessonId);
            // LessonsRead is a set, so reading the same lesson twice does not move the count.
            // StudyDone and its event are set once and never reset here.
            if (!D(save).StudyDone && D(save).LessonsRead.Count >= Rules.RequiredLessons)
            {
                D(save).StudyDone = true;
                FinanceEvents.Raise("driving_study");
            }
        }

        /// <summary>The fee for the next written test. Retakes are cheaper than the first application.</summary>
        public static double WrittenFee(SaveModel save) =>
            D(save).WrittenAttempts == 0 ? Rules.PermitFee : Rules.WrittenRetakeFee;

        /// <summary>Why the player cannot take the written test yet, or null when they can.</summary>
        public static string? WrittenBlocker(SaveModel save)
        {
            var d = D(save);
            if (d.HasLicence)
                return "You already have a licence.";
            if (HasValidPermit(save))
                return "You already have a valid learner's permit.";
            if (save.Finance.PlayerAge < Rules.MinPermitAge)
                return $"You must be at least {Rules.MinPermitAge} to apply for a learner's permit.";
            if (!d.DocumentsDone)
                return "Bring the documents the DMV asks for first.";
            if (!d.StudyDone)
                return $"Read the driver's handbook first ({d.LessonsRead.Count} of {Rules.RequiredLessons} lessons read).";
            if (save.Days < d.NextWrittenDay)
                return "You can retake the written test on " + DateText(d.NextWrittenDay) + ". Use the wait to review the handbook.";
            double fee = WrittenFee(save);
            if (!Payments.CanAfford(save, fee))
                return $"{Payments.ShortfallText(save, fee)} ({Money(fee)} {(d.WrittenAttempts == 0 ? "application fee" : "retake fee")}).";
            return null;
        }

        /// <summary>Pays the written-test fee and starts the attempt. Null on success.</summary>
        public static string? BeginWritten(SaveModel save)
        {
            var blocker = WrittenBlocker(save);
            if (blocker != null)
                return blocker;
            // The memo is chosen before WrittenAttempts is raised, so the first payment reads as
            // the application and later ones as retakes, matching WrittenFee.
            if (!Pay(save, WrittenFee(save), D(save).WrittenAttempts == 0 ? "DMV permit application" : "DMV written test retake"))
                return "The payment was declined.";
            D(save).WrittenAttempts++;
            // A new attempt voids any earlier permit result until FinishWritten decides the
            // outcome.
            D(save).HasPermit = false;
            D(save).WrittenPassed = false;
            return null;
        }

        /// <summary>Records the result of a sat written test and says what happens next.</summary>
        public static bool FinishWritten(SaveModel save, double percent)
        {
            var d = D(save);
            d.LastWrittenPercent = (int)Math.Round(percent);
            // The tolerance makes a rounding result just under the mark, such as 79.9999999999
            // against 80, count as a pass.
            if (percent + 1e-9 >= Rules.WrittenPassPercent)
            {
                d.WrittenPassed = true;
                d.HasPermit = true;
                d.PermitIssuedDay = save.Days;
                d.PermitExpiresDay = save.Days + Rules.PermitValidDays;
                Tell(save, "Learner's permit issued",
                    $"You passed the written test with {d.LastWrittenPercent}%. Your learner's permit is valid for {Rules.PermitValidDays} days. You may drive only with an adult. Log {H(Rules.PracticeHours)} hours of practice (at least {H(Rules.NightHours)} at night) and hold the permit {Rules.PermitHoldDays} days before the road test.");
                FinanceEvents.Raise("driving_written_passed");
                FinanceEvents.Raise("driving_permit");
                return true;
            }
            // A fail only sets the wait. It does not change WrittenAttempts, which BeginWritten
            // already raised, so the next fee is the retake fee.
            d.NextWrittenDay = save.Days + Rules.WrittenRetakeWaitDays;
            Tell(save, "Written test: not passed",
                $"You scored {d.LastWrittenPercent}%. The pass mark is {Rules.WrittenPassPercent}%. Review the handbook and try again on {DateText(d.NextWrittenDay)} (retake fee {Money(Rules.WrittenRetakeFee)}).");
            return false;
        }

        // ---------------- practice ----------------

        /// <summary>Practice hours still needed before the road test can be taken.</summary>
        public static double HoursStillNeeded(SaveModel save) =>
            Math.Max(0, Rules.PracticeHours - D(save).PracticeHours);

        /// <summary>Night hours still needed before the road test can be taken.</summary>
        public static double NightHoursStillNeeded(SaveModel save) =>
            Math.Max(0, Rules.NightHours - D(save).NightHours);

        /// <summary>Logs supervised practice. Only counts while a valid permit is held.</summary>
        public static void LogPractice(SaveModel save, double minutes, bool night)
        {
            // Minutes are stored rather than hours, and every logged minute adds to the total.
            // Night minutes also add to the night count, so night practice counts toward both
            // targets.
            if (!HasValidPermit(save) || minutes <= 0)
                return;
            var d = D(save);
            d.PracticeMinutes += minutes;
            if (night)
            {
                d.NightMinutes += minutes;
            }
            // Each target sets its flag and raises its event once. The flags stay set even if the
            // minutes are later edited lower.
            if (!d.PracticeDone && d.PracticeHours >= Rules.PracticeHours)
            {
                d.PracticeDone = true;
                FinanceEvents.Raise("driving_practice_done");
            }
            if (!d.NightDone && d.NightHours >= Rules.NightHours)
            {
                d.NightDone = true;
                FinanceEvents.Raise("driving_night_done");
            }
        }

        // ---------------- road test ----------------

        /// <summary>The fee for the next road test.</summary>
        public static double RoadTestFee(SaveModel save) =>
            D(save).RoadTestAttempts == 0 ? Rules.RoadTestFee : Rules.RoadTestRetakeFee;

        /// <summary>Why the player cannot take the road test yet, or null when they can.</summary>
        public static string? RoadTestBlocker(SaveModel save)
        {
            var d = D(save);
            if (d.HasLicence)
                return "You already have a licence.";
            if (!HasValidPermit(save))
                return "You need a valid learner's permit first.";
            if (save.Finance.PlayerAge < Rules.MinLicenceAge)
                return $"You must be at least {Rules.MinLicenceAge} to take the road test.";
            // Whole game days since issue. With a 3-day hold and issue on day 10, the test opens
            // on day 13.
            int held = save.Days - d.PermitIssuedDay;
            if (held < Rules.PermitHoldDays)
                return $"You must hold your permit for {Rules.PermitHoldDays} days ({Rules.PermitHoldDays - held} more).";
            if (!d.PracticeDone)
                return "Log " + H(HoursStillNeeded(save)) + " more hours of supervised practice first.";
            if (!d.NightDone)
                return "Log " + H(NightHoursStillNeeded(save)) + " more hours of night driving first.";
            if (save.Days < d.NextRoadTestDay)
                return "You can retake the road test on " + DateText(d.NextRoadTestDay) + ".";
            double fee = RoadTestFee(save);
            if (!Payments.CanAfford(save, fee))
                return Payments.ShortfallText(save, fee) + $" ({Money(fee)} road test fee).";
            return null;
        }

        /// <summary>Pays the road-test fee and starts the test. Null on success.</summary>
        public static string? BeginRoadTest(SaveModel save)
        {
            var blocker = RoadTestBlocker(save);
            if (blocker != null)
                return blocker;
            if (!Pay(save, RoadTestFee(save), "DMV road test"))
                return "The payment was declined.";
            D(save).RoadTestAttempts++;
            return null;
        }

        /// <summary>Records a scored road test and says what happens next. True when it was passed.</summary>
        public static bool FinishRoadTest(SaveModel save, RoadTestSheet sheet)
        {
            var d = D(save);
            d.LastRoadTestScore = sheet.Score;
            d.LastRoadTestReport = sheet.Report().ToList();
            if (sheet.Passed)
            {
                d.RoadTestPassed = true;
                Tell(save, "Road test: passed",
                    $"You passed the road test with {sheet.Score} points. Collect your licence at the DMV ({Money(Rules.LicenceFee)}).");
                FinanceEvents.Raise("driving_road_passed");
                return true;
            }
            d.NextRoadTestDay = save.Days + Rules.RoadTestRetakeWaitDays;
            string why = sheet.AutoFailed ? "An automatic-fail mistake ended the test." : $"You scored {sheet.Score}; the pass mark is {Rules.RoadTestPassScore}.";
            Tell(save, "Road test: not passed",
                $"{why} You can try again on {DateText(d.NextRoadTestDay)} (fee {Money(Rules.RoadTestRetakeFee)}). The examiner's notes are at the DMV.");
            return false;
        }

        // ---------------- the licence itself ----------------

        /// <summary>Why the player cannot be issued a licence yet, or null when they can.</summary>
        public static string? LicenceBlocker(SaveModel save)
        {
            var d = D(save);
            if (d.HasLicence)
                return "You already have a licence.";
            if (!d.RoadTestPassed)
                return "Pass the road test first.";
            if (!Payments.CanAfford(save, Rules.LicenceFee))
                return Payments.ShortfallText(save, Rules.LicenceFee) + $" ({Money(Rules.LicenceFee)} licence fee).";
            return null;
        }

        /// <summary>Pays the licence fee and issues the licence. Null on success.</summary>
        public static string? IssueLicence(SaveModel save)
        {
            var blocker = LicenceBlocker(save);
            if (blocker != null)
                return blocker;
            if (!Pay(save, Rules.LicenceFee, "DMV driver's licence"))
                return "The payment was declined.";
            var d = D(save);
            d.HasLicence = true;
            d.LicenceIssuedDay = save.Days;
            d.LicenceExpiresDay = save.Days + Rules.LicenceValidDays;
            d.LicenceNumber = MakeLicenceNumber(save);
            Tell(save, "Driver's licence issued",
                $"Congratulations! Your licence number is {d.LicenceNumber}, valid until {DateText(d.LicenceExpiresDay)}. To drive a car of your own you also need to register it and buy auto insurance. Drive safely: points from tickets can get a licence suspended.");
            FinanceEvents.Raise("driving_licence");
            return null;
        }

        /// <summary>Why the licence cannot be renewed yet, or null when it can.</summary>
        public static string? RenewBlocker(SaveModel save)
        {
            if (!D(save).HasLicence)
                return "You do not have a licence to renew.";
            if (IsSuspended(save))
                return "A suspended licence cannot be renewed. Wait out the suspension first.";
            if (!Payments.CanAfford(save, Rules.RenewalFee))
                return Payments.ShortfallText(save, Rules.RenewalFee) + $" ({Money(Rules.RenewalFee)}).";
            return null;
        }

        /// <summary>Pays the renewal fee and extends the licence. Null on success.</summary>
        public static string? RenewLicence(SaveModel save)
        {
            var blocker = RenewBlocker(save);
            if (blocker != null)
                return blocker;
            if (!Pay(save, Rules.RenewalFee, "DMV licence renewal"))
                return "The payment was declined.";
            // Renewing early adds to the existing expiry, so unused days are kept. A lapsed
            // licence starts counting from today. For example, expiry 700, today 650 and 672 days
            // valid gives 1372. Renewal does not check ReinstatementDue on its own, but
            // IsSuspended already covers it.
            D(save).LicenceExpiresDay = Math.Max(save.Days, D(save).LicenceExpiresDay) + Rules.LicenceValidDays;
            return null;
        }

        /// <summary>Why a suspended licence cannot be reinstated yet, or null when it can.</summary>
        public static string? ReinstateBlocker(SaveModel save)
        {
            var d = D(save);
            if (!d.HasLicence || !d.ReinstatementDue)
                return "Your licence is not suspended.";
            if (save.Days < d.SuspendedUntilDay)
                return "You must wait until " + DateText(d.SuspendedUntilDay) + ": the suspension has not ended.";
            if (!Payments.CanAfford(save, Rules.ReinstatementFee))
                return Payments.ShortfallText(save, Rules.ReinstatementFee) + $" ({Money(Rules.ReinstatementFee)} reinstatement fee).";
            return null;
        }

        /// <summary>Pays the reinstatement fee, clears the suspension and the points. Null on success.</summary>
        public static string? Reinstate(SaveModel save)
        {
            var blocker = ReinstateBlocker(save);
            if (blocker != null)
                return blocker;
            if (!Pay(save, Rules.ReinstatementFee, "DMV licence reinstatement"))
                return "The payment was declined.";
            var d = D(save);
            d.ReinstatementDue = false;
            d.SuspendedUntilDay = -1;
            // Reinstatement clears the whole record, so ActivePoints falls to zero.
            // TotalViolations and TimesSuspended are kept.
            d.Violations.Clear();
            Tell(save, "Licence reinstated",
                "Your driver's licence is valid again and your points are cleared. Keep to the rules: another suspension will be harder to recover from.");
            FinanceEvents.Raise("driving_reinstated");
            return null;
        }

        static string MakeLicenceNumber(SaveModel save)
        {
            int seed = 17;
            // Rolling string hash with 31 as the multiplier. Integer overflow wraps in the default
            // unchecked context, and the mask then clears the sign bit. The same UserId always
            // gives the same number.
            foreach (char c in save.UserId ?? "player")
                seed = seed * 31 + c;
            seed &= int.MaxValue;
            // The modulo and offset keep the digits in the range 10000000 to 99999999, so the
            // number is always "D" plus eight digits.
            return $"D{seed % 90000000 + 10000000}";
        }

        // ---------------- violations ----------------

        /// <summary>
        /// Records a violation and applies its points, suspension and fine. The fine is paid now
        /// when the player can afford it, otherwise it becomes a bill due later.
        /// </summary>
        public static DrivingViolation? RecordViolation(SaveModel save, string code)
        {
            var def = Rules.Violation(code);
            if (def == null)
                return null;
            var d = D(save);
            var record = new DrivingViolation
            {
                Day = save.Days,
                Code = def.Code,
                Label = def.Label,
                Points = def.Points,
                Fine = def.Fine,
            };
            d.Violations.Add(record);
            d.TotalViolations++;
            // Keeps only the 40 most recent records, dropping the oldest first. Points on dropped
            // records stop counting, though they would be far past a 14-day expiry in any normal
            // game.
            while (d.Violations.Count > 40)
                d.Violations.RemoveAt(0);

            if (def.Fine > 0)
            {
                if (Payments.CanAfford(save, def.Fine))
                {
                    Payments.Charge(save, def.Fine, "Traffic fine: " + def.Label, "Fees");
                    NotificationCenter.Post(save, NotificationKind.Bill, "Traffic ticket: " + def.Label,
                        $"{def.Rule} Fine of {Money(def.Fine)} paid. {def.Points} point(s) on your licence.");
                }
                else
                {
                    // The bill id includes the lifetime violation count, so two tickets on the
                    // same day get different ids. The count keeps rising after the list is
                    // trimmed.
                    BillService.AddBill(save, $"bill_fine_{save.Days}_{d.TotalViolations}", "Traffic fine: " + def.Label,
                        (decimal)def.Fine, save.Days + 7, 7 * 48, false, null, "Fees", true);
                    NotificationCenter.Post(save, NotificationKind.Bill, "Traffic ticket: " + def.Label,
                        $"{def.Rule} Fine of {Money(def.Fine)} is due in 7 days: pay it in the Budget app. {def.Points} point(s) on your licence.");
                }
            }

            // Points are checked after the new record is added, so the ticket that reaches the
            // threshold triggers the suspension. A licence already suspended is not suspended
            // again, and a permit holder never is.
            if (d.HasLicence && !IsSuspended(save) && ActivePoints(save) >= Rules.SuspensionPoints)
            {
                d.SuspendedUntilDay = save.Days + Rules.SuspensionDays;
                d.TimesSuspended++;
                d.ReinstatementDue = true;
                // The message gives the limit as one less than the threshold: reaching
                // SuspensionPoints is what suspends.
                Tell(save, "Licence suspended",
                    $"You have {ActivePoints(save)} points on your licence (the limit is {Rules.SuspensionPoints - 1}). Your licence is suspended for {Rules.SuspensionDays} days. When that is over, pay the {Money(Rules.ReinstatementFee)} reinstatement fee at the DMV to get it back. Driving while suspended is a serious offence.");
                FinanceEvents.Raise("driving_suspended");
            }
            return record;
        }

        // ---------------- touched every game day ----------------

        /// <summary>Driving domain hook: reminds the player when the licence is about to expire.</summary>
        public static void OnNewDay(SaveModel save)
        {
            var d = D(save);
            if (!d.HasLicence || d.LicenceExpiresDay < 0)
                return;
            int left = d.LicenceExpiresDay - save.Days;
            // Exact equality fires each reminder on one day only, and only if OnNewDay runs on
            // that day. Skipped days miss the reminder.
            if (left == Rules.RenewalReminderDays || left == 7)
                Tell(save, "Renew your driver's licence",
                    $"Your licence expires on {DateText(d.LicenceExpiresDay)}. Renew it at the DMV ({Money(Rules.RenewalFee)}) before then: driving with an expired licence is an offence.");
            else if (left == -1)
                Tell(save, "Your driver's licence has expired", "You may not drive until you renew it at the DMV.");
        }

        /// <summary>A short sentence about what to do next on the road to a licence.</summary>
        public static string NextStep(SaveModel save)
        {
            var d = D(save);
            if (d.HasLicence)
                return LicenceProblem(save) ?? "You are a licensed driver. Register and insure a car to drive of your own.";
            if (!d.DocumentsDone)
                return "Gather the documents the DMV asks for.";
            if (!d.StudyDone)
                return $"Read the driver's handbook ({d.LessonsRead.Count} of {Rules.RequiredLessons} lessons).";
            // With no valid permit, either the written-test blocker or the prompt to take the test
            // is shown.
            if (!HasValidPermit(save))
                return WrittenBlocker(save) ?? "Take the written knowledge test to earn your learner's permit.";
            // Checked before practice, because a passed road test means practice was already
            // finished.
            if (d.RoadTestPassed)
                return "Collect your driver's licence at the DMV.";
            if (!d.PracticeDone)
                return "Practice driving with an adult: " + H(HoursStillNeeded(save)) + " more hours.";
            if (!d.NightDone)
                return "Practice night driving with an adult: " + H(NightHoursStillNeeded(save)) + " more hours.";
            return RoadTestBlocker(save) ?? "Book your road test at the DMV.";
        }
    }

    /// <summary>One traffic violation, kept for the driving record.</summary>
    public sealed class DrivingViolation
    {
        public int Day { get; set; }
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
        public int Points { get; set; }
        public double Fine { get; set; }
    }
}

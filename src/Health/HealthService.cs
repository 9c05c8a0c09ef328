using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Jobs;
using WelneLia.Core.School;
using WelneLia.Core.State;

namespace WelneLia.Core.Health;

/// <summary>
/// The medical life simulation. Health is computed from habits: it is never a
/// single hard-coded score, so an educator can show the player why it changed.
///
///   Health score = nutrition 25% + rest 20% + hygiene 15% + exercise 20% + mood 20%
///
/// Falling sick is driven by how unhealthy you have been, so bad habits visibly lead to more
/// sickness. While sick you can stay at home instead of attending school or
/// work, and a visit to the clinic helps you recover sooner.
/// </summary>
public static class HealthService
{
    public const double WeightNutrition = 0.25;
    public const double WeightSleep = 0.20;
    public const double WeightHygiene = 0.15;
    public const double WeightFitness = 0.20;
    public const double WeightMood = 0.20;

    /// <summary>How fast nutrition drains without food.</summary>
    public const double NutritionLossPerDay = 8d;
    /// <summary>How fast fitness drains when you stop exercising, once a day.</summary>
    public const double FitnessLossPerDay = 2d;
    /// <summary>Days after the start during which you cannot fall sick, while settling in.</summary>
    public const int GracePeriodDays = 3;

    public static IllnessDef? IllnessOf(string id) =>
        Illnesses.FirstOrDefault(i => i.Id == id);

    public static IllnessDef? Current(SaveModel save) => IllnessOf(save.Health.Illness);

    public static int DayNow(SaveModel save) => ShiftService.DayOf(ShiftService.NowMinute(save));

    /// <summary>How well you are eating: how you feel, and how full you are.</summary>
    public static double NutritionValue(SaveModel save) =>
        Math.Clamp(0.65 * save.Health.Nutrition + 0.35 * save.Hunger, 0, 100);

    public static IReadOnlyList<HealthArea> Areas(SaveModel save)
    {
        var health = save.Health;
        return new[]
        {
            new HealthArea("Nutrition", NutritionValue(save),
                NutritionValue(save) < 45 ? "Eat real meals: cooking at home is cheaper and healthier than snacks." : "Good eating habits. Keep cooking at home."),
            new HealthArea("Sleep", save.Sleep,
                save.Sleep < 40 ? "Teens need 8 to 10 hours. Go to bed on time." : "Well rested."),
            new HealthArea("Hygiene", save.Hygiene,
                save.Hygiene < 40 ? "Shower and keep your things clean." : "Fresh and clean."),
            new HealthArea("Exercise", health.Fitness,
                health.Fitness < 40 ? "Get moving: a run in the park or a gym visit helps." : "Nice and fit. Remember rest days too."),
            new HealthArea("Mood", save.Mood,
                save.Mood < 40 ? "Take time for friends, fun and relaxing. Ask for help if it stays low." : "Feeling good.")
        };
    }

    /// <summary>
    /// The weights add up to 1.0, so inputs from 0 to 100 already give 0 to 100. The clamp only
    /// matters if an input leaves that range.
    /// </summary>
    public static double Score(SaveModel save) =>
        Math.Clamp(WeightNutrition * NutritionValue(save) + WeightSleep * save.Sleep + WeightHygiene * save.Hygiene
            + WeightFitness * save.Health.Fitness + WeightMood * save.Mood, 0, 100);

    public static string Rating(double score) => score switch
    {
        >= 80 => "Excellent",
        >= 65 => "Good",
        >= 50 => "Fair",
        >= 35 => "Poor",
        _ => "Unwell"
    };

    /// <summary>Chance of falling sick on a given day. Healthy habits make it very low.</summary>
    public static double IllnessChance(double score) => 0.02 + (score < 65 ? (65 - score) / 65 * 0.28 : 0);

    /// <summary>
    /// Performance penalty from being sick or injured. Treating the illness halves its part.
    /// </summary>
    public static double SickPenalty(SaveModel save)
    {
        // An injury adds a flat 0.08 on top of any illness. For example, untreated flu with an
        // injury gives 0.08 + 0.25 = 0.33, and treated it gives 0.08 + 0.125 = 0.205.
        double penalty = save.Health.InjuryDaysLeft > 0 ? 0.08 : 0;
        var def = Current(save);
        if (def == null) return penalty;
        return penalty + (save.Health.Treated ? def.PerformancePenalty * 0.5 : def.PerformancePenalty);
    }

    public static double SickMoodPenalty(SaveModel save)
    {
        return Current(save)?.MoodPenalty ?? 0;
    }

    public static void Eat(SaveModel save, double nutrition)
    {
        save.Health.Nutrition = Math.Clamp(save.Health.Nutrition + nutrition, 0, 100);
    }

    /// <summary>A workout, a run or a gym session. <paramref name="fitness"/> is the gain.</summary>
    public static void Exercise(SaveModel save, double fitness)
    {
        save.Health.Fitness = Math.Clamp(save.Health.Fitness + fitness, 0, 100);
        save.Health.LastExerciseDay = DayNow(save);
    }

    // ---- sickness and recovery ----

    public static bool Fall(SaveModel save, string illnessId, string reason = "")
    {
        var def = IllnessOf(illnessId);
        // Only one illness can exist at a time. An unknown id, or being sick already, changes
        // nothing and returns false.
        if (def == null || save.Health.IsSick) return false;
        var health = save.Health;
        health.Illness = def.Id;
        health.SickDaysLeft = def.Days;
        health.SickSinceDay = DayNow(save);
        health.Treated = false;
        health.TimesSick++;
        NeedsSystem.AdjustMood(save, -def.MoodPenalty);
        NotificationCenter.Post(save, NotificationKind.Info, "You are sick: " + def.Name,
            (reason.Length > 0 ? reason + " " : "") + def.Blurb +
            " You can stay home: school and work are excused when you are ill. " +
            "A visit to the clinic or some medicine helps you get better sooner.");
        return true;
    }

    public static void Recover(SaveModel save, bool early = false)
    {
        var def = Current(save);
        if (def == null) return;
        var health = save.Health;
        // This counts whole days since falling sick. Recovering on the same day adds 0, and the
        // Max guards against a clock behind SickSinceDay.
        health.SickDaysTotal += Math.Max(0, DayNow(save) - health.SickSinceDay);
        // An early recovery comes from treatment, which already set Treated, so it never rolls a
        // complication.
        if (!early)
        {
            // A neglected Flu can turn into a complication with a bill of its own: the visible
            // lesson behind "seeing a doctor early saves money".
            MedicalService.MaybeComplication(save, def);
        }
        // Treated is reset so that the next illness starts untreated.
        health.Illness = "";
        health.SickDaysLeft = 0;
        health.Treated = false;
        NeedsSystem.AdjustMood(save, 6);
        NotificationCenter.Post(save, NotificationKind.Info, "You are better",
            early ? "The treatment worked and you feel well again." : def.Name + " has passed and you feel like yourself again.");
    }

    /// <summary>Medicine takes a day off the illness, a doctor two.</summary>
    public static string Treat(SaveModel save, bool doctor)
    {
        var health = save.Health;
        if (!health.IsSick) return "You are not ill.";
        health.Treated = true;
        // A doctor can push SickDaysLeft below zero. For example, 1 day left minus 2 gives -1,
        // which the check below still treats as recovered.
        health.SickDaysLeft -= doctor ? 2 : 1;
        if (health.SickDaysLeft <= 0)
        {
            // The early flag skips the complication roll and picks the treatment message.
            Recover(save, early: true);
            return "You feel much better already.";
        }
        return "The treatment helps. You should be well in " + (health.SickDaysLeft == 1 ? "a day." : health.SickDaysLeft + " days.");
    }

    // ---- periodic biology ----

    /// <summary>Rolls health per day from where we last looked, so skipped days are processed together.</summary>
    public static void CatchUp(SaveModel save)
    {
        var health = save.Health;
        int today = DayNow(save);
        // A negative LastRollDay means health has never been rolled. The first call only records
        // today, so the player is not judged for days before they arrived.
        if (health.LastRollDay < 0) { health.LastRollDay = today; return; }   // the day you arrive is not judged
        int guard = 0;
        // At most 60 days are processed per call. LastRollDay only moves forward one day per
        // iteration, so a longer gap is not lost: the remaining days are processed on the next
        // call.
        while (health.LastRollDay < today && guard++ < 60)
        {
            health.LastRollDay++;
            NewDay(save, health.LastRollDay, health.LastRollDay == today);
        }
    }

    private static void NewDay(SaveModel save, int day, bool isToday)
    {
        var health = save.Health;
        // Nutrition drains every day that is processed, including days skipped in a catch-up, and
        // it never goes below 0.
        health.Nutrition = Math.Max(0, health.Nutrition - NutritionLossPerDay);
        Cooking.Spoil(save);

        // Fitness fades once you stop exercising for more than two days.
        ExerciseService.NewDay(save, day);
        // Fitness drains only when the gap is three days or more. If you exercised on day 7, day 9
        // is free and day 10 loses FitnessLossPerDay.
        if (day - health.LastExerciseDay > 2)
        {
            health.Fitness = Math.Max(0, health.Fitness - FitnessLossPerDay);
        }

        // A sick day only counts down. It returns before the grace check and the roll, so you can
        // never catch a second illness while ill.
        if (health.IsSick)
        {
            health.SickDaysLeft--;
            if (health.SickDaysLeft <= 0) Recover(save);
            return;
        }

        if (day < GracePeriodDays) return;   // settling in is not judged

        // A per-day chance, but seeded from the day so it cannot be reloaded away.
        var rng = new Random(day * 7919 + 17);
        // For example, a score of 65 or more gives 0.02. A score of 40 gives 0.02 + 25/65 * 0.28 ≈
        // 0.128. A score of 0 gives the maximum of 0.30.
        if (rng.NextDouble() >= IllnessChance(Score(save))) return;

        // This uses the same seeded generator, so which illness you catch is also fixed for that
        // day.
        var def = Illnesses[rng.Next(Illnesses.Count)];
        string cause = Score(save) < 50 ? "Run down and not looking after yourself, you caught something." : "A bug is going around.";
        Fall(save, def.Id, cause);
    }

    // ---- sick days that do not cost hours ----

    public static bool StayedHomeToday(SaveModel save) => save.Health.CalledInSickDay == DayNow(save);

    /// <summary>
    /// Calling in sick: school that day is excused and so is any shift, and neither costs XP or
    /// money. Absence rules always make allowances for illness, so staying home
    /// while you are unwell is the sensible thing to do and is never punished.
    /// </summary>
    public static string CallInSick(SaveModel save)
    {
        if (!save.Health.IsSick) return "You are not sick, so you cannot call in sick.";
        int today = DayNow(save);
        save.Health.CalledInSickDay = today;
        var notes = new List<string>();

        // today % 7 is the weekday index that the timetable expects.
        if (save.School.Active && Timetable.IsSchoolDay(today % 7))
        {
            var log = SchoolService.Log(save, today);
            // School is excused only when there is no attendance at all that day. A closed day or
            // one already attended is left alone.
            if (!log.Closed && !log.Present && log.Attended.Count == 0)
            {
                log.Excused = true;
                notes.Add("school is excused");
            }
        }

        // Today's own shifts are cancelled without penalty, because you are genuinely unwell.
        long startOfDay = (long)today * ShiftService.MinutesPerDay;
        // ToList takes a snapshot first, so cancelling does not change the sequence being
        // enumerated. Each cancelled shift adds its own note.
        foreach (var slot in ShiftService.Active(save).Where(s => s.StartMinute >= startOfDay && s.StartMinute < startOfDay + ShiftService.MinutesPerDay).ToList())
        {
            ShiftService.Cancel(save, slot, sick: true);
            notes.Add("your shift was cancelled without penalty");
        }

        return notes.Count == 0
            ? "You are resting at home today."
            : "You are resting at home: " + string.Join(" and ", notes) + ".";
    }

    public static void RecordVisit(SaveModel save)
    {
        save.Health.MedicalVisits++;
        save.Health.LastCheckupDay = DayNow(save);
    }

    // ---- the illness catalogue ----

    public static readonly IReadOnlyList<IllnessDef> Illnesses = new[]
    {
        new IllnessDef("cold", "A cold", 2, 0.10, 6, "A runny nose and a sore throat. Rest, drink water and it passes in a couple of days.", 40),
        new IllnessDef("flu", "The flu", 3, 0.25, 12, "Fever, aches and no energy. Stay in bed, and see a doctor if it drags on.", 70),
        new IllnessDef("stomach", "A stomach bug", 2, 0.18, 10, "Cramps and nausea. Small sips of water, simple food and plenty of rest.", 55),
    };
}

/// <summary>An affordable item from the pharmacy.</summary>
public sealed record PharmacyItem(string Id, string Name, string Blurb, double Price, string Lesson);

/// <summary>What a doctor visit costs you, after insurance.</summary>
public sealed record VisitQuote(double FullPrice, double YouPay, string PlanName);

/// <summary>The doctor, the pharmacy, complications, and the bills that follow.</summary>
public static class MedicalService
{
    /// <summary>Price of an ordinary checkup when not ill.</summary>
    public const double CheckupPrice = 45;

    /// <summary>Chance that a neglected Flu becomes a complication.</summary>
    public const double ComplicationChance = 0.35;

    public static PharmacyItem? Item(string id) => Pharmacy.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// What your doctor visit costs, using the cost of the actual illness (or a plain
    /// checkup) and then your insurance.
    /// </summary>
    public static VisitQuote Quote(SaveModel save)
    {
        var current = HealthService.Current(save);
        double full = current?.DoctorPrice ?? CheckupPrice;
        var plan = InsuranceService.ActivePlan(save.Finance, InsuranceKind.Health);
        return new VisitQuote(full, InsuranceService.ClinicCost(save, full), plan?.Name ?? "");
    }

    /// <summary>
    /// The advice behind the visit: name the weakest area and why it matters, so going to the
    /// doctor is a lesson rather than a transaction.
    /// </summary>
    public static string Advice(SaveModel save)
    {
        // OrderBy is stable, so on a tie the area listed first in Areas wins, with Nutrition
        // before Sleep.
        var weakest = HealthService.Areas(save).OrderBy(a => a.Value).First();
        return "Your " + weakest.Name.ToLowerInvariant() + " is the weakest area. " + weakest.Advice;
    }

    public static string SeeDoctor(SaveModel save)
    {
        var quote = Quote(save);
        // Nothing is recorded or treated unless the charge is approved. A declined payment returns
        // only the payment message.
        var result = Payments.Charge(save, quote.YouPay, "Doctor visit", "Health");
        if (!result.Approved) return result.Message;
        HealthService.RecordVisit(save);
        GameState.Instance.Clock.AdvanceGameMinutes(45d);   // one clock: the visit costs time too
        if (save.Health.InjuryDaysLeft > 0)
        {
            // A doctor visit takes two days off an injury, with a floor of 0.
            save.Health.InjuryDaysLeft = Math.Max(0, save.Health.InjuryDaysLeft - 2);
            // An injured player who is not sick gets the injury message only, with no mood bonus
            // and no advice.
            if (!save.Health.IsSick)
                return (result.Message + (save.Health.InjuryDaysLeft == 0 ? " The doctor treats your injury: it is healed." : " The doctor treats your injury: it will heal sooner.")).Trim();
        }
        if (save.Health.IsSick)
        {
            return (result.Message + " " + HealthService.Treat(save, doctor: true)).Trim();
        }
        // The mood bonus and advice apply only to a visit made while healthy and uninjured.
        NeedsSystem.AdjustMood(save, 3);
        return (result.Message + " You are healthy. " + Advice(save)).Trim();
    }

    public static string Buy(SaveModel save, string itemId)
    {
        var item = Item(itemId);
        if (item == null) return "That is not sold here.";
        var result = Payments.Charge(save, item.Price, item.Name, "Health");
        if (!result.Approved) return result.Message;
        switch (item.Id)
        {
            case "medicine":
                save.Health.Medicine++;
                return "You bought " + item.Name.ToLowerInvariant() + ". Take it from the Health app when you are ill.";
            case "vitamins":
                HealthService.Eat(save, 10);
                NeedsSystem.AdjustMood(save, 2);
                return "You take your vitamins.";
            default:
                // Every item other than medicine and vitamins falls through to this branch, which
                // adds 25 hygiene capped at 100.
                save.Hygiene = Math.Min(100, save.Hygiene + 25);
                return "You feel fresher already.";
        }
    }

    /// <summary>Medicine helps you recover a day sooner.</summary>
    public static string TakeMedicine(SaveModel save)
    {
        if (!save.Health.IsSick) return "You are not ill, so you do not need medicine.";
        if (save.Health.Medicine <= 0) return "You have no medicine. The pharmacy sells it.";
        save.Health.Medicine--;
        return HealthService.Treat(save, doctor: false);
    }

    /// <summary>
    /// Flu left untreated can turn into a complication with its own bill, which arrives as a real
    /// bill in Budget. It can only happen when the player chose rest over help.
    /// </summary>
    public static void MaybeComplication(SaveModel save, IllnessDef def)
    {
        // Only untreated flu can become a complication. Any treatment, even one dose of medicine,
        // rules it out.
        if (save.Health.Treated || def.Id != "flu") return;
        int today = HealthService.DayNow(save);
        // The seed is based on the day, with a different prime from the illness roll, so reloading
        // cannot reroll the outcome. At 0.35, roughly one untreated flu in three ends in a bill.
        var rng = new Random(today * 104729 + 5);
        if (rng.NextDouble() >= ComplicationChance) return;

        // Same price for everyone; insurance decides how much of it you pay.
        var plan = InsuranceService.Policy(save.Finance, InsuranceKind.Health);
        // The gross cost is the same for everyone. Only the patient's share after the plan goes on
        // the bill.
        decimal due = InsuranceService.PatientShare(save, plan, ComplicationCost);

        // The bill id includes the day, so there is at most one flu bill per day. It is due 7 days
        // later, which matches the message below.
        BillService.AddBill(save, "bill_flu_" + today, "Urgent care after the flu",
            due, today + 7, 336, false, null, "Health", oneTime: true);
        NotificationCenter.Post(save, NotificationKind.Bill, "A bill from urgent care",
            "Your flu got worse and you went to urgent care. The visit cost " + Finance.Money.Format(ComplicationCost) +
            ". " + (plan == null ? "You have no health insurance, so you pay all of it. "
                : "Your insurance covered part: you pay " + Finance.Money.Format(due) + ". ") +
            "Seeing a doctor early costs less than waiting. The bill is due in 7 days: pay it in the Budget app.");
        FinanceEvents.Raise("life_event");
    }

    /// <summary>
    /// Gross cost of the complication, before insurance. One number for everyone; cover decides
    /// what you pay.
    /// </summary>
    public static readonly decimal ComplicationCost = 320m;

    /// <summary>What the pharmacy sells.</summary>
    public static readonly IReadOnlyList<PharmacyItem> Pharmacy = new[]
    {
        new PharmacyItem("medicine", "Cold and flu medicine", "Eases the symptoms so you recover a day sooner. Always read the label and the dose.", 12, "Medicine helps you feel better, but rest does the real work."),
        new PharmacyItem("vitamins", "Daily vitamins", "A little nutrition boost.", 9, "Vitamins cannot replace real meals."),
        new PharmacyItem("toiletries", "Toiletries", "Soap, shampoo and toothpaste.", 7, "Clean hands stop germs spreading."),
    };
}

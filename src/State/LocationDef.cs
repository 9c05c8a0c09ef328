using System.Globalization;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;

namespace WelneLia.Core.State;

/// <summary>Opening hours: index 0 = Sunday ... 6 = Saturday; null = closed.</summary>
public sealed class OpeningHours(params (double open, double close)?[] days)
{
    /// <summary>
    /// Exactly seven entries are required because Day and Summary index the array by weekday.
    /// </summary>
    private readonly (double open, double close)?[] _days = days.Length == 7
        ? days : throw new ArgumentException("Seven days expected.", nameof(days));

    public static OpeningHours Daily(double open, double close) =>
        new(Enumerable.Repeat<(double, double)?>((open, close), 7).ToArray());

    public static OpeningHours Weekdays(double open, double close) =>
        Week((open, close), null, null);

    /// <summary>
    /// The argument order follows the array layout, with Sunday at index 0 and Saturday at index 6.
    /// </summary>
    public static OpeningHours Week((double open, double close)? weekday,
        (double open, double close)? saturday, (double open, double close)? sunday) =>
        new(sunday, weekday, weekday, weekday, weekday, weekday, saturday);

    public static OpeningHours Always { get; } = Daily(0, 24);

    /// <summary>
    /// Folds any day index, including negatives, into 0..6, so -1 maps to 6 (Saturday) and 8 maps
    /// to 1 (Monday).
    /// </summary>
    public (double open, double close)? Day(int dayIndex) => _days[((dayIndex % 7) + 7) % 7];

    public bool IsOpen(int dayIndex, double hour) =>
        Day(dayIndex) is { } d && hour >= d.open && hour < d.close;

    /// <summary>Status text: "Open until 5:00 PM", "Closed - opens tomorrow 9:00 AM",
    /// "Closed - opens Wed 9:00 AM", or "Open all night".</summary>
    public string Status(int dayIndex, double hour)
    {
        // A close of 24 or later reads as "Open all night" and no closing time is shown.
        if (Day(dayIndex) is { } d && hour >= d.open && hour < d.close)
            return d.close >= 24 ? "Open all night" : $"Open until {FormatHour(d.close)}";
        for (int k = 0; k < 8; k++)
        {
            int day = ((dayIndex + k) % 7 + 7) % 7;
            // On the start day (k == 0) an opening only counts if it is still ahead; k runs to 7
            // so the same weekday next week is reached, e.g. a Monday-only place checked Monday at
            // 10 AM after closing says "opens Mon".
            if (Day(day) is { } nd && !(k == 0 && hour >= nd.open))
            {
                string when = k == 0 ? "today" : k == 1 ? "tomorrow" : SaveModel.DaysOfWeek[day];
                return $"Closed - opens {when} {FormatHour(nd.open)}";
            }
        }
        return "Closed";
    }

    /// <summary>"Mon-Fri 8:00 AM - 5:00 PM   Sat 8:00 AM - 2:00 PM".</summary>
    public string Summary()
    {
        // Every day must run from 0 or earlier to 24 or later; one closed day falls through to the
        // grouped or per-day list.
        if (_days.All(d => d is { } x && x.open <= 0 && x.close >= 24))
            return "Open 24 hours";
        // Monday to Friday must match exactly before hours are grouped; otherwise each open day is
        // listed on its own.
        if (_days[1] is { } w && _days[1] == _days[2] && _days[2] == _days[3]
            && _days[3] == _days[4] && _days[4] == _days[5])
        {
            var parts = new List<string>();
            // Weekend days equal to the weekday hours collapse the whole week into one "Daily"
            // entry.
            if (_days[0] == w && _days[6] == w) parts.Add("Daily " + Range(w));
            else
            {
                parts.Add("Mon-Fri " + Range(w));
                if (_days[6] is { } sat) parts.Add("Sat " + Range(sat));
                if (_days[0] is { } sun) parts.Add("Sun " + Range(sun));
            }
            return string.Join("   ", parts);
        }
        var single = new List<string>();
        for (int i = 0; i < 7; i++)
            if (_days[i] is { } d) single.Add($"{SaveModel.DaysOfWeek[i]} {Range(d)}");
        return string.Join("   ", single);
    }

    private static string Range((double open, double close) d) =>
        $"{FormatHour(d.open)} - {FormatHour(d.close)}";

    public static string FormatHour(double hour)
    {
        // Wraps the hour into 0..24 first, so 24 prints as 12:00 AM and 17.5 as 5:30 PM.
        hour = ((hour % 24) + 24) % 24;
        int h = (int)Math.Floor(hour);
        // Rounding can yield 60 minutes, e.g. 9.999 prints "9:60 AM".
        int m = (int)Math.Round((hour - h) * 60);
        string ampm = h < 12 ? "AM" : "PM";
        int h12 = h % 12 == 0 ? 12 : h % 12;
        return string.Create(CultureInfo.InvariantCulture, $"{h12}:{m:00} {ampm}");
    }
}

/// <summary>A clickable action at a location.</summary>
/// <param name="Spend">Spend category.</param>
public sealed record PlaceAction(
    string Label,
    string Description,
    double Minutes,
    double Cost = 0,
    double Hunger = 0,
    double Sleep = 0,
    double Hygiene = 0,
    double Mood = 0,
    SpendKind Spend = SpendKind.None,
    string? QuestEvent = null,
    string Result = "",
    string? GoToScreen = null,
    double MinSleepRequired = 0,
    double? FromHour = null,
    double? ToHour = null,
    // Gross wages for gigs that pay; the tax engine decides net.
    double PayGross = 0,
    string? Employer = null)
{
    /// <summary>What this will actually cost: a nurse visit is priced by the
    /// insurance service.</summary>
    public double EffectiveCost(SaveModel save) =>
        Label == "See the nurse" ? InsuranceService.ClinicCost(save, Cost) : Cost;

    /// <summary>Reason this action cannot be done, or null if available.</summary>
    public string? Blocker(SaveModel save, double hour)
    {
        // The time window applies only when both FromHour and ToHour are set; ToHour itself is
        // outside the window.
        if (FromHour is { } f && ToHour is { } t && (hour < f || hour >= t))
            return $"Only {OpeningHours.FormatHour(f)} - {OpeningHours.FormatHour(t)}";
        // Affordability uses the insurance-adjusted price, so a nurse visit is checked against
        // what will really be charged.
        if (!Payments.CanAfford(save, EffectiveCost(save))) return Payments.ShortfallText(save, EffectiveCost(save));
        if (save.Sleep < MinSleepRequired) return "You are too tired";
        return null;
    }

    /// <summary>Applies the action; returns the result message.</summary>
    public string Apply(SaveModel save)
    {
        // Each need stays within 0..100 however large the action's change.
        save.Hunger = Math.Clamp(save.Hunger + Hunger, 0, 100);
        save.Sleep = Math.Clamp(save.Sleep + Sleep, 0, 100);
        save.Hygiene = Math.Clamp(save.Hygiene + Hygiene, 0, 100);
        if (Spend == SpendKind.Food && Hunger > 0)
            HealthService.Eat(save, Hunger * 0.3);
        // Every purchase goes through the ledger.
        PayResult charge = Payments.Charge(save, EffectiveCost(save), Label,
            SpendCategory.ForPlaceAction(Label, Spend == SpendKind.Food));
        // Spend by category -> Budget "Your Spend" actual.
        if (Spend == SpendKind.Food && Cost > 0)
            BudgetCalculator.RecordFoodSpend(save, Cost);
        NeedsSystem.AdjustMood(save, Mood);
        // Paid gigs return here, so the clinic branch below never runs for an action with
        // PayGross.
        if (PayGross > 0)
        {
            // Doing the gig executes its employer's paycheck run, and the stub goes to the Inbox.
            PayStub stub = Payroll.Run(save, Employer ?? Label, (decimal)PayGross);
            string how = stub.DirectDeposit
                ? $"{Money.Format(stub.Net)} was deposited into your account."
                : $"You were handed a {Money.Format(stub.Net)} cheque. Deposit it at the bank.";
            return $"{charge.Message} {how} Your pay stub is in the Inbox.".Trim();
        }
        // A clinic visit treats an illness.
        if (Label == "See the nurse" && charge.Approved)
        {
            // The visit is logged only when the charge was approved, and treatment follows only if
            // the player is sick.
            HealthService.RecordVisit(save);
            if (save.Health.IsSick)
                return $"{charge.Message} {HealthService.Treat(save, true)}".Trim();
        }
        return charge.Message;
    }

    /// <summary>"Hunger +10  Sleep -5", for status displays.</summary>
    public string EffectsText()
    {
        var parts = new List<string>();
        // Changes of 0.01 or less are left out and values print rounded to whole numbers, e.g. 2.6
        // shows as "+3".
        void Add(string name, double v) { if (Math.Abs(v) > 0.01) parts.Add(string.Create(CultureInfo.InvariantCulture, $"{name} {(v > 0 ? "+" : "")}{v:0}")); }
        Add("Hunger", Hunger); Add("Sleep", Sleep); Add("Hygiene", Hygiene); Add("Mood", Mood);
        return string.Join("  ", parts);
    }
}

/// <summary>A walk-in location rendered as a building with named doors.</summary>
/// <param name="ClickToEnter">Whether clicking the building enters it.</param>
public sealed record LocationDef(
    string Key,
    string Blurb,
    OpeningHours Hours,
    IReadOnlyList<PlaceAction> Actions,
    bool ClickToEnter = true);

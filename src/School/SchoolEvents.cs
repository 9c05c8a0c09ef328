using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WelneLia.Core.Finance;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>
/// Situational school scenarios, authored in Content/School/school_events.json.
/// Choices feed the life systems (mood, wallet, needs) and the classroom
/// (participation, study boost).
/// </summary>
public sealed class EventChoice
{
    public string Text { get; set; } = "";
    public string Result { get; set; } = "";
    public double Mood { get; set; }
    public double Hunger { get; set; }
    public double Sleep { get; set; }
    public double Hygiene { get; set; }
    public double Cash { get; set; }            // negative charges the wallet
    public double? Part { get; set; }           // participation earned 0..1
    public double Study { get; set; }           // study boost (capped)
}

public sealed class SchoolEventDef
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public List<EventChoice> Choices { get; set; } = new();
}

public static class SchoolEvents
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    public const string Path = "Content/School/school_events.json";
    /// <summary>Chance a scenario surfaces on an attended school day.</summary>
    public const double Chance = 0.5;
    /// <summary>Ids kept in save and not repeated within this many scenarios.</summary>
    public const int NoRepeat = 6;

    private static List<SchoolEventDef> _events = new();
    public static IReadOnlyList<SchoolEventDef> All => _events;
    public static SchoolEventDef? Get(string id) => _events.FirstOrDefault(e => e.Id == id);

    public static void Load(Stream stream)
    {
        var file = JsonSerializer.Deserialize<EventFile>(stream, Json) ?? new EventFile();
        // A file without an "events" array leaves the list empty, which turns off every scenario.
        _events = file.Events;
    }

    public static void LoadFromContent()
    {
        using var s = Microsoft.Xna.Framework.TitleContainer.OpenStream(Path);
        Load(s);
    }

    public static void LoadFromDirectory(string folder)
    {
        using var s = System.IO.File.OpenRead(System.IO.Path.Combine(folder, "school_events.json"));
        Load(s);
    }

    private sealed class EventFile
    {
        public List<SchoolEventDef> Events { get; set; } = new();
    }

    /// <summary>The pending scenario, if any.</summary>
    public static SchoolEventDef? Pending(SaveModel save)
        => save.School.PendingEventId.Length > 0 ? Get(save.School.PendingEventId) : null;

    /// <summary>The scenario text, with {class} spoken as that class's name.</summary>
    public static string TextOf(SaveModel save, SchoolEventDef e)
        => e.Text.Replace("{class}", SchoolService.ClassName(save.School.PendingEventClass));

    /// <summary>Maybe raise a scenario on an attended school day: at most once a
    /// day, before minute 700, and only while none is pending.</summary>
    public static SchoolEventDef? MaybeTrigger(SaveModel save)
    {
        var st = save.School;
        // With no enrolment or no scenarios loaded, a scenario already pending is still returned
        // so it can be answered.
        if (!st.Enrolled || _events.Count == 0) return Pending(save);
        if (st.PendingEventId.Length > 0) return Pending(save);

        int day = SchoolService.GameDay(save);
        // Day 0 of the game is treated as weekday 0 of the timetable.
        if (!Timetable.IsSchoolDay(day % 7)) return null;
        // The day is marked only once the attendance and time checks pass, so a later check the
        // same day can still raise a scenario.
        if (st.LastEventDay == day) return null;
        var log = SchoolService.Log(save, day);
        if (log.Attended.Count == 0 || !log.Present || log.Skipped) return null;
        if (SchoolService.MinuteOfDay(save) >= 700) return null;

        // Set before the coin toss, so a failed roll also uses up the day's one chance.
        st.LastEventDay = day;
        // Seeded by the day, so the roll, the chosen scenario and the class come out the same on
        // every try that day.
        var rng = new Random(day * 7919 + 13);
        if (rng.NextDouble() >= Chance) return null;

        // Prefer scenarios not seen recently.
        var pool = _events.Where(e => !st.EventHistory.Contains(e.Id)).ToList();
        // Once every scenario is in the recent history, any of them can come back rather than
        // none.
        if (pool.Count == 0) pool = _events.ToList();
        var ev = pool[rng.Next(pool.Count)];

        // Which of today's attended classes it belongs to.
        var subjects = log.Attended
            .Select(i => SchoolService.Today(save).ElementAtOrDefault(i))
            .Where(p => p is { Kind: PeriodKind.Class })
            .Select(p => p!.ClassId)
            .ToList();
        st.PendingEventId = ev.Id;
        // When no attended class period is found, the scenario is tied to "english".
        st.PendingEventClass = subjects.Count > 0 ? subjects[rng.Next(subjects.Count)] : "english";

        st.EventHistory.Add(ev.Id);
        while (st.EventHistory.Count > NoRepeat) st.EventHistory.RemoveAt(0);
        return ev;
    }

    /// <summary>Whether the wallet covers the choice's cost.</summary>
    public static bool CanChoose(SaveModel save, EventChoice c)
        => c.Cash >= 0 || Payments.CanAfford(save, -c.Cash);

    /// <summary>Apply a choice and clear the scenario. Returns the result text.</summary>
    public static string Choose(SaveModel save, int index)
    {
        var ev = Pending(save);
        if (ev == null || index < 0 || index >= ev.Choices.Count) return "";
        var c = ev.Choices[index];
        // The scenario stays pending, so the student can pick a different choice.
        if (!CanChoose(save, c)) return "You cannot afford that.";

        var st = save.School;
        string subject = st.PendingEventClass;
        // Cleared before the effects apply, so the same choice cannot be applied twice.
        st.PendingEventId = "";
        st.PendingEventClass = "";

        if (c.Cash < 0) Payments.Charge(save, -c.Cash, ev.Title, "Other");
        else if (c.Cash > 0) save.Wallet += c.Cash;

        NeedsSystem.AdjustMood(save, c.Mood);
        // Needs are held within 0 to 100; mood is left to NeedsSystem.
        save.Hunger = Math.Clamp(save.Hunger + c.Hunger, 0, 100);
        save.Sleep = Math.Clamp(save.Sleep + c.Sleep, 0, 100);
        save.Hygiene = Math.Clamp(save.Hygiene + c.Hygiene, 0, 100);

        var rec = SchoolService.Record(save, subject);
        // Participation and study only take effect when a gradebook exists for the scenario's
        // class.
        if (rec != null)
        {
            if (c.Part.HasValue)
                SchoolService.AddParticipation(save, subject, Math.Clamp(c.Part.Value, 0, 1), 1);
            // The boost never goes above 15, so a boost of 12 plus 5 becomes 15.
            if (c.Study > 0) rec.StudyBoost = Math.Min(
                Coursework.MaxStudyBoost, rec.StudyBoost + c.Study);
        }
        return c.Result;
    }
}

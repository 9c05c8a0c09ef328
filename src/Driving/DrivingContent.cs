using System.Text.Json;
using WelneLia.Core.School;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Driving;

public sealed class HandbookLesson
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Paragraphs { get; set; } = new();
}

/// <summary>
/// The driving-school study material: the handbook the players read for their
/// learner's permit, and the permit question bank, loaded from handbook.json
/// and questions_permit.json.
/// </summary>
public static class DrivingContent
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    static List<HandbookLesson> _lessons = new();
    static List<SchoolQuestion> _questions = new();

    public const string HandbookPath = "Content/Driving/handbook.json";
    public const string QuestionsPath = "Content/Driving/questions_permit.json";

    public static IReadOnlyList<HandbookLesson> Lessons => _lessons;
    public static IReadOnlyList<SchoolQuestion> Questions => _questions;

    public static HandbookLesson? Lesson(string id) => _lessons.FirstOrDefault(l => l.Id == id);

    public static void Load(Stream handbook, Stream questions)
    {
        // A JSON null document gives an empty list rather than a null one.
        _lessons = (JsonSerializer.Deserialize<HandbookFile>(handbook, Json) ?? new HandbookFile()).Lessons;
        _questions = (JsonSerializer.Deserialize<QuestionFile>(questions, Json) ?? new QuestionFile()).Questions;
    }

    /// <summary>Load from the XNA content pipeline — the shipping path.</summary>
    public static void LoadFromContent()
    {
        using var h = TitleContainer.OpenStream(HandbookPath);
        using var q = TitleContainer.OpenStream(QuestionsPath);
        Load(h, q);
    }

    /// <summary>Load from a plain folder.</summary>
    public static void LoadFromDirectory(string folder)
    {
        using var h = File.OpenRead(Path.Combine(folder, "handbook.json"));
        using var q = File.OpenRead(Path.Combine(folder, "questions_permit.json"));
        Load(h, q);
    }

    /// <summary>
    /// The written test: two questions from every unit, topped up to
    /// <paramref name="count"/>, in a shuffled order. The options of each
    /// question keep their original order.
    /// </summary>
    public static List<SchoolQuestion> BuildWrittenTest(Random rng, int count)
    {
        var chosen = new List<SchoolQuestion>();
        // The bank is shuffled once, so Take(2) picks random questions from each unit.
        var all = _questions.OrderBy(_ => rng.Next()).ToList();
        // Units are taken lowest first; if count runs out, the higher units get no guaranteed
        // questions.
        foreach (int unit in all.Select(q => q.Unit).Distinct().OrderBy(u => u))
        {
            chosen.AddRange(all.Where(q => q.Unit == unit).Take(2));
            if (chosen.Count >= count) break;
        }
        // Remaining slots are filled with questions not yet chosen; if the bank is smaller than
        // count, the test is shorter.
        chosen.AddRange(all.Where(q => !chosen.Contains(q)).Take(Math.Max(0, count - chosen.Count)));
        // Shuffling the displayed order does not touch options — see note above.
        return chosen.Take(count).OrderBy(_ => rng.Next()).ToList();
    }

    sealed class HandbookFile
    {
        public List<HandbookLesson> Lessons { get; set; } = new();
    }

    sealed class QuestionFile
    {
        public List<SchoolQuestion> Questions { get; set; } = new();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>
/// One step of a lesson's exercise. Steps that carry a Question are what the lesson
/// is passed on.
/// </summary>
public sealed class TelnelinStep
{
 public string Kind
{
get;
 set; } = "think";
 public string Heading { get; set; } = "";
 public string Text { get; set; } = "";
 public string Button
{
get;
 set; } = "Continue";
 public SchoolQuestion? Question { get; set; }
}

/// <summary>One page of the lesson's text.</summary>
public sealed class TelnelinPage
{
 public string Heading { get; set; } = "";
 public List<string> Paragraphs { get; set; } = new();
}

/// <summary>
/// One of the short lessons from the Learning Achievement Software: what the strategy is,
/// how to do it step by step, a moment to practise it, and a last exercise to check that
/// it worked.
/// </summary>
public sealed class TelnelinLesson
{
 public string Title { get; set; } = "";
 public string Objective
{
get;
 set; } = "";
 public List<TelnelinPage> Pages { get; set; } = new();
 public string Takeaway { get; set; } = "";
 public List<TelnelinStep> Exercise
{
get;
 set; } = new();

 /// <summary>The questions of the exercise's steps that carry one.</summary>
 public IEnumerable<SchoolQuestion> Questions => Exercise.Where(s => s.Question != null).Select(s => s.Question!);
}

/// <summary>
/// The lessons themselves live in Content/School/telnelin_lessons.json. A lesson's index is the
/// strategy it teaches and boosts.
/// </summary>
public static class TelnelinCatalog
{
 /// <summary>Where a deployment keeps the file.</summary>
 public const string Path = "Content/School/telnelin_lessons.json";

 /// <summary>
 /// Case-insensitive, so "title" and "Title" in the file fill the same property.
 /// </summary>
 private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

 /// <summary>A score an exercise has to pass with.</summary>
 public const double PassPercent = 60;

 private sealed class TelnelinFile
 {
  public List<TelnelinLesson> Lessons
{
get;
 set; } = new();
 }

 private static List<TelnelinLesson> _lessons = new();
 public static IReadOnlyList<TelnelinLesson> Lessons => _lessons;

 /// <summary>Reads the lessons from a stream. One place, so every deployment reads them the same way.</summary>
 public static void Load(Stream stream)
 {
  // Replaces the whole list; a file that parses to null leaves an empty catalog rather than the
  // previous lessons.
  _lessons = (JsonSerializer.Deserialize<TelnelinFile>(stream, Json) ?? new TelnelinFile()).Lessons;
 }

 public static void LoadFromContent()
 {
  using var stream = Microsoft.Xna.Framework.TitleContainer.OpenStream(Path);
  Load(stream);
 }

 public static void LoadFromDirectory(string folder)
 {
  using var stream = File.OpenRead(System.IO.Path.Combine(folder, "telnelin_lessons.json"));
  Load(stream);
 }

 public static bool IsDone(SaveModel save, int lesson)
 => save.School.StrategyLessons.Contains(lesson);

 /// <summary>
 /// Records a passed exercise and returns a message for the student, naming the boost
 /// the strategy gives.
 /// </summary>
 public static string Complete(SaveModel save, int lesson, double percent)
 {
  // An index outside the catalog records nothing and gives an empty message.
  if (lesson < 0 || lesson >= _lessons.Count) return "";
  // Pass is checked before completion, so a failed retry of a learned lesson still reads as a
  // failure. Exactly 60 passes.
  if (percent < PassPercent) return "Not quite yet. Read the lesson again and then try the exercise once more.";
  if (IsDone(save, lesson)) return "You already know this strategy. Good revision!";

  // The lesson index is stored as the strategy itself, so reordering the file changes which
  // strategies saved games hold.
  save.School.StrategyLessons.Add(lesson);
  // An empty effect still records the lesson; only the wording changes.
  string effect = StrategyBoosts.EffectOf(lesson);
  NotificationCenter.Post(save, NotificationKind.School, "Strategy learned: " + _lessons[lesson].Title,
   effect.Length > 0 ? "Your grades will now get a boost: " + effect + "." : "Well done.");
  return "Strategy learned!" + (effect.Length > 0 ? " " + effect + "." : "");
 }
}

using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Quests;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>One condition for graduation, whether it is met, and a line of detail.</summary>
public sealed record GradRequirement(string Label, bool Met, string Detail);

/// <summary>A path the student can choose for after school, with the steps it takes.</summary>
public sealed record CareerPlan(string Id, string Name, string Summary, string[] Steps);

public static class Graduation
{
 public const double CoreClassMinimum = 60;
 public const int SeriesRequired = 12;
 public const double GpaMinimum = 2.0;
 public const string GateId = "graduation";

 /// <summary>
 /// The life-skills tasks the graduation gate requires, leaving out the school tasks and
 /// the college plan, which are requirements of their own. GateDef.Requires is the single
 /// place that says what graduation consists of, so the requirements and the task
 /// checklist cannot drift.
 /// </summary>
 public static IEnumerable<QuestTaskDef> LifeSkillTasks()
 {
  // The sequence is lazy, so the gate and tasks are read each time it is enumerated. Without a
  // gate it yields nothing.
  var gate = QuestService.Instance.Gates.FirstOrDefault(g => g.Id == GateId);
  if (gate == null) yield break;
  foreach (var id in gate.Requires)
  {
   // School tasks and the college plan are left out because they appear as their own requirements.
   if (id.StartsWith("school_") || id == "college_plan") continue;
   var task = QuestService.Instance.GetTask(id);
   // Ids with no matching task are skipped instead of counted as unfinished.
   if (task != null) yield return task;
  }
 }
 public static readonly IReadOnlyList<CareerPlan> Plans = new[]
 {
  new CareerPlan("college", "College",
   "Four years studying for a degree. A degree opens more jobs and higher pay, but it costs money, so plan how to pay.",
   new[] { "Look at the semester price at the town college (Pay tuition).", "Check the student loan limit before borrowing.", "Keep your GPA up: colleges and scholarships look at it.", "Budget for books, housing and food." }),
  new CareerPlan("technical", "Technical school",
   "One to two years learning a trade, such as electrical work, plumbing or IT support. Shorter and cheaper than college, with good pay at the end.",
   new[] { "Visit the workshops at the technical school.", "Ask about the certificate you want and how long it takes.", "Look for an apprenticeship that pays while you learn.", "Budget for tools and fees." }),
  new CareerPlan("work", "Go straight to work",
   "Start earning right away and build experience, promotions and savings. You can still study later, in the evenings or online.",
   new[] { "Keep your job going and aim for the next level.", "Save an emergency fund of three months of costs.", "Build your credit with a card you pay off in full.", "Keep learning: the strategies lessons still help." }),
 };

 /// <summary>How many series exist in the core classes, counting every available level.</summary>
 public static int SeriesAvailable() => ClassCatalog.Core.Sum(c => c.AvailableLevels.Count());

 /// <summary>The series a student must pass, never more than exist.</summary>
 public static int SeriesNeeded() => Math.Min(SeriesRequired, SeriesAvailable());

 /// <summary>Core series passed at 60% or more, each class and level counted once.</summary>
 public static int CoreSeriesPassed(SaveModel save)
 {
  // Only results at 60% or more count, and each class and level pair counts once. Passing level 1
  // of one class twice and level 2 once gives 2.
  return save.School.Classes
   .Where(c => ClassCatalog.Get(c.ClassId) is { Core: true })
   .SelectMany(c => c.Results.Where(r => r.Percent >= CoreClassMinimum).Select(r => (c.ClassId, r.Level)))
   .Distinct().Count();
 }

 /// <summary>True once the student has passed at least one series of the given class.</summary>
 public static bool CoreClassPassed(SaveModel save, ClassDef def)
 {
  var record = save.School.Classes.FirstOrDefault(c => c.ClassId == def.Id);
  return record != null && record.Results.Any(r => r.Percent >= CoreClassMinimum);
 }

 /// <summary>True once enough core series have been passed. Nothing counts until the student is at a school.</summary>
 public static bool CoreClassesPassed(SaveModel save)
 {
  // Requiring SeriesNeeded() above zero keeps an empty catalog from passing the requirement for
  // free.
  return save.School.Enrolled && SeriesNeeded() > 0 && CoreSeriesPassed(save) >= SeriesNeeded();
 }

 /// <summary>True once the cumulative GPA has reached the pass mark, and not before the student has finished any terms.</summary>
 public static bool GpaMet(SaveModel save)
 {
  // An empty transcript fails the check before any GPA is computed.
  return save.School.Enrolled && save.School.Transcript.Count > 0 && Grading.CumulativeGpa(save.School) >= GpaMinimum;
 }

 /// <summary>Refreshes the cached requirement flags and lets the quest gate re-check its tasks.</summary>
 public static void Refresh(SaveModel save)
 {
  var school = save.School;
  // The cached flags are set before Evaluate, so the gate re-checks against current values.
  school.CoreClassesPassed = CoreClassesPassed(save);
  school.GpaMet = GpaMet(save);
  QuestService.Instance.Evaluate();
 }

 /// <summary>Every graduation condition, each with its current status.</summary>
 public static IReadOnlyList<GradRequirement> Requirements(SaveModel save)
 {
  var school = save.School;
  var result = new List<GradRequirement>();
  var passed = CoreSeriesPassed(save);
  var needed = SeriesNeeded();
  // The label and detail use the same numbers as the Met test, so the screen matches the status.
  result.Add(new GradRequirement(
   $"Pass {needed} class series in your core classes (60% or more on the final exam of each)",
   needed > 0 && passed >= needed,
   $"{passed} of {needed} series passed"));
  // Null, not zero, until a term is finished, so the detail shows a message in place of a GPA.
  double? gpa = school.Transcript.Count == 0 ? null : Grading.CumulativeGpa(school);
  result.Add(new GradRequirement(
   $"Cumulative GPA of {GpaMinimum:0.0} or more",
   GpaMet(save),
   gpa == null ? "No term finished yet" : "GPA " + Grading.GpaText(gpa)));
  result.Add(new GradRequirement("Choose a college or career plan", school.HasPlan,
   school.HasPlan ? Plans.First(p => p.Id == school.PlanChosen).Name : "Not chosen yet"));
  var life = LifeSkillTasks().ToList();
  var lifeDone = life.Count(t => QuestService.Instance.IsCompleted(t.Id));
  result.Add(new GradRequirement("Finish the life-skills tasks (banking, budgeting, tax and jobs)",
   life.Count > 0 && lifeDone == life.Count,
   $"{lifeDone} of {life.Count} done"));
  return result;
 }

 /// <summary>True when every requirement is already met and the graduation task is unlocked.</summary>
 public static bool CanGraduate(SaveModel save)
 {
  var school = save.School;
  // An unlocked gate alone is not enough; every listed requirement is re-checked here as well.
  return school.Enrolled && !school.Graduated
   && QuestService.Instance.IsUnlocked(GateId)
   && Requirements(save).All(r => r.Met);
 }

 /// <summary>Records the student's college or career choice.</summary>
 public static string ChoosePlan(SaveModel save, string planId)
 {
  var plan = Plans.FirstOrDefault(p => p.Id == planId);
  // Both an unknown plan id and a student who is not enrolled give an empty message with nothing
  // changed.
  if (plan == null || !save.School.Enrolled) return "";
  save.School.PlanChosen = plan.Id;
  // Refresh lets the gate notice the newly chosen plan straight away.
  Refresh(save);
  return $"You chose: {plan.Name}.";
 }

 /// <summary>
 /// Marks the student as a graduate once every requirement is met, and tells the
 /// student and the quests about it.
 /// </summary>
 public static string Graduate(SaveModel save)
 {
  // Guards a second graduation too, since CanGraduate is false once Graduated is set.
  if (!CanGraduate(save)) return "You have not met every requirement yet.";
  var school = save.School;
  school.Graduated = true;
  // Records the day of the save on which graduation happened.
  school.GraduatedDay = save.Days;
  NeedsSystem.AdjustMood(save, 20);
  QuestService.Instance.Report("graduated", 1);
  NotificationCenter.Post(save, NotificationKind.School, "You graduated!",
   $"Congratulations! You finished high school with a cumulative GPA of {Grading.GpaText(Grading.CumulativeGpa(school))}. Renting and mortgages open up as adult life begins.");
  return "Congratulations, you graduated!";
 }

 /// <summary>
 /// Posts a note from the student's parent about the overall grade, naming the best
 /// class when grades are high and the weakest class otherwise.
 /// </summary>
 public static void ProgressNote(SaveModel save)
 {
  var school = save.School;
  var overall = Grading.Overall(school);
  // With no overall grade yet, no note is sent.
  if (overall == null) return;
  var cleared = school.Classes.Select(c => (c.ClassId, Grading.Percent(c)))
   .Where(t => t.Item2 != null).OrderBy(t => t.Item2).ToList();
  var worst = cleared.FirstOrDefault();
  var best = cleared.LastOrDefault();

  string heading; string text;
  // Bands from the top down: 85 and over is proud, 70 to 84 steady, 60 to 69 a bare pass, and
  // below 60 worried. Only the top band raises mood.
  if (overall >= 85)
  {
   heading = "A proud note from your parent";
   text = $"Your parent saw your grades this week ({overall.Value:0}% overall) and is very proud. Your best class is {SchoolService.ClassName(best.ClassId)}. Keep it up!";
   NeedsSystem.AdjustMood(save, 3);
  }
  else if (overall >= 70)
  {
   heading = "A note from your parent";
   text = $"Your grades are steady at {overall.Value:0}%. {SchoolService.ClassName(worst.ClassId)} has the most room to grow. A short study session helps.";
  }
  else if (overall >= Graduation.CoreClassMinimum)
  {
   heading = "A note from your parent";
   text = $"Your grades are {overall.Value:0}%, which is a pass, but only just. Let's work on {SchoolService.ClassName(worst.ClassId)}. The strategies lessons in the School app, or the TELNELIN app, can help you learn how to learn.";
  }
  else
  {
   heading = "Your parent is worried";
   text = $"Your grades are {overall.Value:0}%, below a pass. Please hand in your homework, go to every class and use study sessions before tests. The TELNELIN app and the strategies lessons are there to help. You can turn this around.";
  }
  NotificationCenter.Post(save, NotificationKind.School, heading, text);
 }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>
/// A short activity that practises one skill from class.
/// Four kinds, all read from data and played offline:
///   sort     drag each item into the correct group
///   build    arrange pieces in the correct order (a recipe, a sentence, a chain)
///   scenario choose the best decision at each step of a short scenario, where the
///            final score is the percentage of points available
///   estimate pick a value on a scale and land within the tolerance of the answer
/// </summary>
public sealed class SortItemDef
{
 public int Group
 {
get;
 set; }
 public string Text { get; set; } = "";
}

public sealed class BuildRoundDef
{
 public string Prompt { get; set; } = "";
 public List<string> Pieces
{
get;
 set; } = new();
 /// <summary>
 /// Extra pieces are not counted toward a round's minimum of three.
 /// </summary>
 public List<string> Extra { get; set; } = new(); // pieces that do not belong (may be empty)
}

public sealed class ScenarioOptionDef
{
 public string Text { get; set; } = "";
 public string Feedback { get; set; } = "";
 public int Points
{
get;
 set; }
}

public sealed class ScenarioStepDef
{
 public string Text { get; set; } = "";
 public List<ScenarioOptionDef> Options { get; set; } = new();
}

public sealed class EstimateDef
{
 public string Prompt { get; set; } = "";
 public string Unit { get; set; } = "";
 public double Min
{
get;
 set; }
 public double Max { get; set; }
 public double Answer { get; set; }
 public double Tolerance { get; set; }
 public string Explain { get; set; } = "";
 public double Step { get; set; }
}

public sealed class ActivityDef
{
 public int Level
{
get;
 set; }
 public int Lesson { get; set; }
 public string Class { get; set; } = "";
 public string Kind { get; set; } = "";
 public string Title { get; set; } = "";
 public string Prompt { get; set; } = "";
 public List<string> Groups { get; set; } = new();
 public List<SortItemDef> Items { get; set; } = new();
 public List<BuildRoundDef> Rounds { get; set; } = new();
 public List<ScenarioStepDef> Steps { get; set; } = new();
 public List<EstimateDef> Estimates { get; set; } = new();
}

/// <summary>The logic of a running activity, with no drawing or input at all.</summary>
public abstract class ActivityRun
{
 protected ActivityRun(ActivityDef def)
 {
Def = def; }
 public ActivityDef Def { get; }
 public string Title => Def.Title;
 public string Prompt => Def.Prompt;
 public abstract int
Count
 {
get;
 }
 public int Index
{
get;
 protected set; }
 /// <summary>
 /// A run whose Count is zero is finished from the start.
 /// </summary>
 public bool Finished => Index >= Count;

 /// <summary>Percentage of points earned (0..100), known when the activity is finished.</summary>
 public abstract double Percent
{
get;
 }

 /// <summary>Whether the current round has been answered, so the player must go on.</summary>
 public bool Resolved
{
get;
 protected set; }

 public virtual void Next()
 {
  // Only an answered round can advance, and a finished run stays put, so repeated calls cannot
  // push Index past Count.
  if (!Resolved || Finished) return;
  Index++;
  Resolved = false;
  // Runs after Index and Resolved change, so an override sees the new round and an unanswered
  // state.
  OnAdvance();
 }

 protected virtual void OnAdvance()
 {
 }

 /// <summary>Builds a run, rejecting anything that lacks enough material.</summary>
 public static ActivityRun Create(ActivityDef def, Random rng)
 {
  // Returns null for an unknown kind or too little material, so callers must check the result
  // before playing.
  return def.Kind switch
   {
"sort" when def.Items.Count >= 3 && def.Groups.Count >= 2 => new SortRun(def, rng),
"build" when def.Rounds.Count > 0 && def.Rounds.All(r => r.Pieces.Count >= 3) => new BuildRun(def, rng),
"scenario" when def.Steps.Count == 0 => null,
"scenario" when def.Steps.All(s => s.Options.Count >= 2) => new ScenarioRun(def),
"estimate" when def.Estimates.Count > 0 => new EstimateRun(def),
  _ => null,
  };
 }
}

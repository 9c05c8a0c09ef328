using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.State;

/// <summary>
/// One stage of the player's house: its id, display name, description,
/// content version and the fixtures it starts with.
/// </summary>
public sealed record HouseStage(
    string Id,
    string Name,
    string Description,
    int Version,
    IReadOnlyList<DecorInstance> StartingFixtures);

/// <summary>
/// A catalogue of house stages. It currently holds only the starter home, and every lookup falls
/// back to it.
/// </summary>
public static class HouseStages
{
    /// <summary>
    /// Stored in saves as HouseStageId, so changing this text would stop existing saves from
    /// matching it; they would still get the starter stage through the fallback in Get.
    /// </summary>
    public const string StarterId = "starter";

    /// <summary>
    /// The starting fixtures are the PlayerHomeLayout.FixedDecor list itself, passed by reference,
    /// so this stage holds no copy of its own.
    /// </summary>
    public static readonly HouseStage Starter = new(
        StarterId,
        "Starter Home",
        "Your first place: a small house with a bedroom, kitchen, bathroom and living area. Make it yours.",
        10,
        PlayerHomeLayout.FixedDecor);

    /// <summary>
    /// Lookup order: Get returns the first stage with a matching id, so a duplicate id later in
    /// this list would never be found.
    /// </summary>
    public static readonly IReadOnlyList<HouseStage> All = new[] { Starter };

    /// <summary>
    /// An unknown, null or renamed id quietly yields the starter stage instead of throwing, so a
    /// bad save value still loads a house.
    /// </summary>
    public static HouseStage Get(string id) =>
        All.FirstOrDefault(s => s.Id == id) ?? Starter;

    public static HouseStage Current(SaveModel save) => Get(save.HouseStageId);
}

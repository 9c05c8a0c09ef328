namespace WelneLia.Core.Health;

/// <summary>
/// One product the shop sells and the fridge can hold.
///
/// A shelf of single tins is not how a shop is actually bought. Everybody has seen
/// a case of ten tomatoes and a box of 24 eggs. So every ingredient carries a
/// <see cref="Pack"/> — what one purchase gives you — and <see cref="Price"/> is
/// what that whole purchase costs. Cook one tomato and the fridge is still holding
/// nine of them.
/// </summary>
public sealed record IngredientDef(
    string Id,
    string Name,
    double Price,
    int ShelfDays,
    bool Fridge,
    string Group,
    string Fact,
    string PackLabel,
    int Pack,
    string Unit,
    string Units)
{
    /// <summary>Atlas key for this product's picture.</summary>
    public string Sprite => "ing_" + Id;

    /// <summary>How the shelf names the pack: "Box of 24 eggs".</summary>
    public string PackText => $"{PackLabel} of {Pack} {Units}";

    /// <summary>Amount line for a recipe: "6 cups".</summary>
    public string Amount(int portions) => $"{portions} {(portions == 1 ? Unit : Units)}";
}

/// <summary>
/// One ingredient in a recipe, and how many units of it the dish needs.
/// </summary>
public sealed record RecipeLine(string Ingredient, int Qty);

/// <summary>
/// A dish the player can cook. Each line's Qty is counted in individual units, not packs. Correct
/// is presumably an index into Options, the answer to Question.
/// </summary>
public sealed record RecipeDef(
    string Id,
    string Name,
    string Dish,
    RecipeLine[] Lines,
    int Rank,
    double Hunger,
    double Nutrition,
    double Mood,
    int Minutes,
    int Difficulty,
    bool Raw,
    string Tip,
    string Question,
    string[] Options,
    int Correct);

/// <summary>
/// One run of an ingredient.
///
/// Kept apart from the ingredient itself because a shop does not buy one
/// tin: it buys a pack. Two packs of the same product bought a week apart are
/// <b>two</b> batches — a different age and a different best-before date —
/// even though they are the same thing on the shelf.
/// </summary>
public sealed class StockBatch
{
    /// <summary>The ingredient's Id.</summary>
    public string Id { get; set; } = "";

    /// <summary>How many individual tins this run holds: the pack less what has been cooked.</summary>
    public int Qty { get; set; }

    /// <summary>Day this batch was bought.</summary>
    public int BoughtDay { get; set; }

    /// <summary>
    /// Chopped and in the fridge rather than whole on the shelf.
    /// </summary>
    public bool Portioned { get; set; }
}

/*
 * Runs cooking as a small per-frame state machine: menu, prep quiz, heat timing task, result. The
 * menu pages through Cooking.Recipes six at a time and shows, for each recipe, its rank lock,
 * ingredient counts and what is missing. Picking one moves to Prep, where a ChoiceTask is scored.
 * That score is kept in _prep while a TimingTask scores the heat step. The two scores are blended
 * into a quality passed to Cooking.Cook, whose CookResult drives the result view. The save is
 * written after cooking and at other points where it changes.
 */
using System.Linq;
using WelneLia.Core.Health;
using WelneLia.Core.Jobs;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.Health;

/// <summary>
/// The kitchen. Cooking is a prep quiz followed by a timing task.
/// </summary>
public sealed class KitchenScreen : ImmediateScreen
{
    /// <summary>
    /// Phases advance Menu → Prep → Heat → Result, and from Result back to Menu.
    /// </summary>
    private enum Phase { Menu, Prep, Heat, Result }
    private Phase _phase = Phase.Menu;
    private RecipeDef? _recipe;
    private WorkView? _view;
    /// <summary>
    /// Holds the prep quiz score between the end of Prep and the end of Heat, where it is blended
    /// into quality.
    /// </summary>
    private double _prep;
    private string _prepNote = "";
    private CookResult _result;
    /// <summary>
    /// Zero-based recipe page. It is not reset when returning from a result, so the menu reopens on
    /// the same page.
    /// </summary>
    private int _page;
    private const int PerPage = 6;

    protected override UiArea Area => UiArea.Health;
    protected override void OnLoaded() => JobSprites.Initialize(Content);

    public override void Update(GameTime gameTime)
    {
        BeginFrame();
        var save = GameState.Instance.Save;
        var panel = PanelBounds;
        // In the menu the title is always "Kitchen". In the other phases it is the chosen recipe's
        // name.
        string title = _phase == Phase.Menu ? "Kitchen" : (_recipe?.Name ?? "Kitchen");

        if (!Frame(title, $"Cooking rank: {Cooking.RankName(Cooking.Rank(save))}  ({save.Health.CookingXp} practice points)"))
            return;

        switch (_phase)
        {
            case Phase.Menu:
                UpdateMenu(save, panel);
                break;
            case Phase.Prep:
            case Phase.Heat:
                UpdateTask(gameTime, save, panel);
                break;
            case Phase.Result:
                UpdateResult(save, panel);
                break;
        }
    }

    private void UpdateMenu(SaveModel save, Rectangle p)
    {
        int x = p.X + 30;
        int w = p.Width - 60;
        int gap = 8;
        int perRow = 2;
        // Two columns share the width minus one gap. Rows are PerPage/perRow = 3, and row height
        // splits the space between top and 100 px above the bottom, minus two gaps.
        int cw = (w - gap) / perRow;
        int top = p.Y + 84;
        int rows = PerPage / perRow;
        int ch = (p.Bottom - 100 - top - gap * (rows - 1)) / rows;
        // Ceiling division: 13 recipes give (13+5)/6 = 3 pages, and the last page shows only the
        // 13th recipe.
        int pages = (Cooking.Recipes.Count + PerPage - 1) / PerPage;

        var shown = Cooking.Recipes.Skip(_page * PerPage).Take(PerPage).ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            var r = shown[i];
            // Index i fills left to right, then top to bottom. For example, i = 3 lands in column
            // 1, row 1.
            var box = new Rectangle(x + (i % perRow) * (cw + gap),
                                    top + (i / perRow) * (ch + gap), cw, ch);
            bool unlocked = Cooking.Unlocked(save, r);
            var missing = Cooking.Missing(save, r);
            // Cooking needs both the rank unlock and an empty missing-ingredient list.
            bool canCook = unlocked && missing.Count == 0;
            Card(box);
            var dish = new Rectangle(box.X + 8, box.Y + 8, 80, 66);
            string dishKey = r.Dish;
            // The sprite key is copied into a local so that the deferred draw callback uses this
            // card's dish. Locked recipes are drawn at 40% opacity.
            AddDraw(sb => SpriteDraw.Fit(sb, dishKey, dish, unlocked ? Color.White : Color.White * 0.4f));
            Text(r.Name, box.X + 98, box.Y + 8, unlocked ? Theme.Text : Theme.TextMuted);
            int rx = box.X + 98;
            foreach (var line in r.Lines)
            {
                // Icons are 34 px wide and step 38 px apart. An icon dims when the amount held is
                // below the line's quantity.
                int have = Cooking.Count(save, line.Ingredient);
                string key = "ing_" + line.Ingredient;
                var ibox = new Rectangle(rx, box.Y + 8 + Font.LineSpacing + 6, 34, 34);
                bool enough = have >= line.Qty;
                AddDraw(sb => SpriteDraw.Fit(sb, key, ibox, enough ? Color.White : Color.White * 0.35f));
                // A quantity badge appears only for quantities above one, green when enough is
                // held and red otherwise.
                if (line.Qty > 1)
                    Text("x" + line.Qty, rx + 22, ibox.Bottom - 14, enough ? Theme.Success : Theme.Danger);
                rx += 38;
            }
            string note;
            // A rank lock takes priority over missing ingredients, which in turn take priority
            // over the nutrition summary.
            if (!unlocked) note = "Needs rank: " + Cooking.RankName(r.Rank);
            else if (missing.Count > 0)
                note = "Missing: " + string.Join(", ", missing.Select(m => $"{Cooking.Ingredient(m.Ingredient).Name.ToLowerInvariant()} (need {m.Qty}, have {Cooking.Count(save, m.Ingredient)})"));
            else note = $"Fills {r.Hunger:0}  Nutrition {r.Nutrition:0}  {r.Minutes} min";
            // The width leaves 130 px on the right for the 106 px Cook button and its margin.
            Wrapped(note, box.X + 98, box.Y + 8 + Font.LineSpacing + 46,
                    box.Width - 98 - 130, (!unlocked || missing.Count > 0) ? Theme.Warning : Theme.TextMuted);
            if (Btn("cook" + r.Id, "Cook",
                    new Rectangle(box.Right - 118, box.Bottom - 50, 106, 42),
                    ButtonStyle.Primary, canCook))
            {
                // Clears _view so the Prep phase builds a fresh view instead of reusing one from
                // an earlier cook.
                _recipe = r;
                _view = null;
                _phase = Phase.Prep;
                Message = "";
            }
        }

        if (pages > 1)
        {
            if (Btn("prev", "Previous", new Rectangle(x, p.Bottom - 80, 140, 42),
                    ButtonStyle.Secondary, _page > 0)) _page--;
            if (Btn("next", "More recipes", new Rectangle(x + 150, p.Bottom - 80, 170, 42),
                    ButtonStyle.Secondary, _page < pages - 1)) _page++;
        }
        // The snack button sits 10 px left of the 190 px shopping button, both aligned 30 px in
        // from the panel's right edge.
        if (Btn("snack", "Quick snack  $5", new Rectangle(p.Right - 30 - 190 - 10 - 200, p.Bottom - 80, 200, 42),
                ButtonStyle.Secondary))
        {
            Say(Cooking.QuickSnack(save));
            GameState.Instance.SaveToDisk();
        }
        if (Btn("shop", "Go shopping", new Rectangle(p.Right - 30 - 190, p.Bottom - 80, 190, 42),
                ButtonStyle.Secondary))
            Screens.Push("Grocery");
        Wrapped("Cooking fills you up, boosts nutrition and mood, and raises your cooking rank so harder recipes open.",
            x, p.Bottom - 34, w, Theme.TextMuted);
    }

    private void UpdateTask(GameTime gameTime, SaveModel save, Rectangle p)
    {
        var r = _recipe!;
        int x = p.X + 30;
        int w = p.Width - 60;
        int y = p.Y + 84;

        // A new task object is built every frame, but _view is created only from the first frame's
        // task through ??=. Later instances only supply the title and prompt text.
        WorkTask task;
        if (_phase == Phase.Prep)
            task = new ChoiceTask($"Prep: {r.Name}", r.Question, r.Options, r.Correct, r.Tip) { TimeLimit = 25 };
        else
            task = new TimingTask($"Cook: {r.Name}", "Stop the marker in the green zone: not raw, not burnt.",
                Cooking.Zone(save, r).Min, Cooking.Zone(save, r).Max,
                Cooking.Speed(save, r), r.Tip) { TimeLimit = 40 };

        Text(task.Title, x, y, Theme.Text);
        y += Font.LineSpacing + 6;
        y += Wrapped(task.Prompt, x, y, w, Theme.TextMuted) + 6;
        _view ??= WorkViews.Create(Font, task);
        _view.Area = new Rectangle(x, y, w, p.Bottom - 22 - y);
        _view.Update(gameTime);
        var view = _view;
        AddDraw(sb => view.DrawAll(sb));
        // Until the view reports Done, the phase stays the same and the next frame continues the
        // task.
        if (!_view.Done)
            return;

        double score = _view.Score;
        // Clearing the view makes the next phase build its own view from its own task.
        _view = null;
        if (_phase == Phase.Prep)
        {
            _prep = score;
            // Only a score of 0.99 or more counts as correct prep. Anything less appends the
            // recipe's tip.
            _prepNote = score >= 0.99 ? "Good food skills." : "Not quite: " + r.Tip;
            _phase = Phase.Heat;
        }
        else
        {
            // Heat counts three times as much as prep. For example, prep 1.0 and heat 0.6 give
            // 0.25 + 0.45 = 0.70.
            double quality = 0.25 * _prep + 0.75 * score;
            _result = Cooking.Cook(save, r, quality);
            _phase = Phase.Result;
            GameState.Instance.SaveToDisk();
        }
    }

    private void UpdateResult(SaveModel save, Rectangle p)
    {
        int x = p.X + 30;
        int w = p.Width - 60;
        var res = _result;
        var r = _recipe!;
        // Burnt and undercooked outcomes show fixed failure sprites. Every other outcome shows the
        // recipe's own dish.
        string key = res.Outcome == "burnt" ? "dish_burnt" : res.Outcome == "undercooked" ? "dish_raw" : r.Dish;
        var dish = new Rectangle(x, p.Y + 96, 220, 160);
        AddDraw(sb => SpriteDraw.Fit(sb, key, dish));
        int ty = p.Y + 100, left = x + 250;
        // Known outcome strings get their own headline, and any other value reads "Cannot cook".
        Text(res.Outcome switch
        {
            "perfect" => "Perfect!",
            "good" => "Well done",
            "burnt" => "Burnt",
            "undercooked" => "Undercooked",
            _ => "Cannot cook"
        }, left, ty, res.Outcome is "burnt" or "undercooked" ? Theme.Danger : Theme.Success);
        ty += Font.LineSpacing + 8;
        ty += Wrapped(res.Message, left, ty, w - 250, Theme.Text) + 8;
        if (_prepNote.Length > 0)
            ty += Wrapped(_prepNote, left, ty, w - 250, Theme.TextMuted) + 8;
        Wrapped($"Hunger {save.Hunger:0}   Nutrition {HealthService.NutritionValue(save):0}   Mood {save.Mood:0}",
            left, ty, w - 250, Theme.TextMuted);

        if (Btn("again", "Cook something else", new Rectangle(x, p.Bottom - 80, 260, 48), ButtonStyle.Primary))
        {
            // Returning to the menu clears the prep note so it does not carry over to the next
            // result. The recipe stays set until the next Cook press replaces it.
            _phase = Phase.Menu;
            _prepNote = "";
        }
        if (Btn("done", "Done", new Rectangle(x + 272, p.Bottom - 80, 160, 48), ButtonStyle.Secondary))
        {
            GameState.Instance.SaveToDisk();
            Screens.Pop();
        }
    }
}

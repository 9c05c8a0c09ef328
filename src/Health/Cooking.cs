/*
 * Holds the food catalogue and the pantry logic behind shopping, eating and cooking. Pantry stock
 * is a list of StockBatch entries counted in servings. Buy and BuyBasket charge through Payments
 * and add one batch per ingredient, converting packs to servings. Count, Consume, DaysLeft and
 * Spoil each call Normalize first, so batches saved as pack counts are converted before any
 * quantity is compared. Cook first checks the rank unlock, then removes ingredients oldest-first.
 * It then advances the game clock and applies hunger, nutrition, mood and cooking XP, scaled by
 * the minigame quality that Zone and Speed help shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Quests;
using WelneLia.Core.State;

namespace WelneLia.Core.Health
{
    /// Item normalisation, stock handling, spoilage and quick snacks.
    public static class Cooking
    {
        public const double SnackPrice = 5d;

        /// <summary>
        /// Positional shorthand for RecipeDef, so the argument order must match its constructor.
        /// Cook scales hunger, nutrition and mood, Minutes is the clock time spent, Difficulty
        /// feeds Zone and Speed, and raw enables the food-poisoning branch.
        /// </summary>
        private static RecipeDef R(string id, string name, string dish, RecipeLine[] lines, int rank,
            double hunger, double nutrition, double mood, int minutes, int difficulty, bool raw,
            string tip, string q, string[] opts, int correct) =>
            new(id, name, dish, lines, rank, hunger, nutrition, mood, minutes, difficulty, raw, tip, q, opts, correct);

        /// <summary>
        /// Builds a recipe line whose quantity is in servings, defaulting to one, and is compared
        /// directly against the serving totals from Count.
        /// </summary>
        private static RecipeLine L(string id, int qty = 1) => new(id, qty);

        // Food is bought in retail packs: 1kg rice, 12 eggs, loaf of bread. These
        // are charged per pack and stocked as servings (Pack of them per pack).
        public static readonly IReadOnlyList<IngredientDef> Ingredients = new[]
        {
            new IngredientDef("egg", "Eggs", 3.0, 14, true, "Protein",
                "Protein for energy and muscles. Keep them in the fridge.", "carton", 12, "egg", "eggs"),
            new IngredientDef("milk", "Milk", 2.50, 10, true, "Dairy",
                "Calcium for strong bones. Check the use-by date.", "carton", 8, "cup", "cups"),
            new IngredientDef("bread", "Bread", 2.00, 7, false, "Grains",
                "Wholegrain bread keeps you full longer.", "loaf", 12, "slice", "slices"),
            new IngredientDef("rice", "Rice", 2.50, 120, false, "Grains",
                "Cheap and filling. Dry rice lasts for months.", "bag", 10, "serving", "servings"),
            new IngredientDef("pasta", "Pasta", 2.00, 120, false, "Grains",
                "A cheap staple. Dry pasta keeps for months.", "packet", 5, "serving", "servings"),
            new IngredientDef("tomato", "Tomatoes", 2.00, 8, true, "Vegetables",
                "Vitamin C. Fresh produce spoils quickly.", "pack", 4, "tomato", "tomatoes"),
            new IngredientDef("lettuce", "Lettuce", 2.00, 8, true, "Vegetables",
                "Fibre and water. Wash it before eating.", "head", 4, "serving", "servings"),
            new IngredientDef("carrot", "Carrots", 1.50, 14, true, "Vegetables",
                "Vitamin A for your eyes. Keeps for weeks.", "bag", 6, "carrot", "carrots"),
            new IngredientDef("potato", "Potatoes", 2.00, 30, false, "Vegetables",
                "Energy from starch. Store somewhere cool and dark.", "bag", 6, "potato", "potatoes"),
            new IngredientDef("onion", "Onions", 1.50, 30, false, "Vegetables",
                "Adds flavour to almost anything.", "bag", 4, "onion", "onions"),
            new IngredientDef("broccoli", "Broccoli", 2.50, 10, true, "Vegetables",
                "Packed with vitamins and fibre.", "head", 3, "serving", "servings"),
            new IngredientDef("chicken", "Chicken", 6.00, 7, true, "Protein",
                "Lean protein. Raw chicken must be cooked right through.", "pack", 4, "portion", "portions"),
            new IngredientDef("beef", "Beef mince", 6.50, 7, true, "Protein",
                "Rich in iron. Cook it until no pink is left.", "pack", 4, "portion", "portions"),
            new IngredientDef("fish", "Fish fillet", 7.00, 7, true, "Protein",
                "Healthy fats. Fresh fish spoils fast, so eat it soon.", "pack", 2, "fillet", "fillets"),
            new IngredientDef("cheese", "Cheese", 3.50, 21, true, "Dairy",
                "Calcium and protein, but high in fat and salt.", "block", 8, "slice", "slices"),
            new IngredientDef("butter", "Butter", 3.00, 30, true, "Dairy",
                "A little goes a long way: it is mostly fat.", "block", 10, "serving", "servings"),
            new IngredientDef("apple", "Apples", 2.00, 14, false, "Fruit",
                "A snack with fibre and no added sugar.", "bag", 5, "apple", "apples"),
            new IngredientDef("banana", "Bananas", 1.50, 7, false, "Fruit",
                "Quick energy and potassium.", "bunch", 5, "banana", "bananas"),
            new IngredientDef("beans", "Beans", 1.50, 365, false, "Protein",
                "Cheap protein and fibre. Tinned beans last for years.", "tin", 3, "serving", "servings"),
            new IngredientDef("oil", "Cooking oil", 4.00, 180, false, "Pantry",
                "Used for frying. Heat it gently so it does not smoke.", "bottle", 15, "use", "uses"),
        };

        /// <summary>
        /// The rank values 0, 1 and 2 match the levels from Rank. For example, chickenrice needs
        /// rank 1, which means at least 60 CookingXp. Every line id must also appear in
        /// Ingredients, because Buy rejects unknown ids, so such a line could never be stocked.
        /// </summary>
        public static readonly IReadOnlyList<RecipeDef> Recipes = new[]
        {
            R("toast", "Buttered toast", "dish_toast",
                new[] { L("bread", 2), L("butter") }, 0,
                30, 10, 3, 10, 1, false,
                "Toast browns quickly: watch it.",
                "Why should you keep the butter in the fridge?",
                new[] { "It stays fresh and safe to eat", "It tastes sweeter", "It melts faster" }, 0),

            R("eggs", "Scrambled eggs", "dish_eggs",
                new[] { L("egg", 2), L("butter") }, 0,
                45, 20, 5, 12, 1, false,
                "Stir gently over a medium heat.",
                "Before cooking, what should you do after touching raw egg?",
                new[] { "Wash your hands with soap", "Wipe them on your jeans", "Nothing, it is fine" }, 0),

            R("sandwich", "Toasted cheese sandwich", "dish_toast",
                new[] { L("bread", 2), L("cheese"), L("tomato") }, 0,
                50, 22, 6, 12, 1, false,
                "Toast it on a medium heat until the cheese melts.",
                "What makes a sandwich a balanced meal?",
                new[] { "Bread for energy, cheese for protein and a vegetable", "Only bread", "Extra butter and nothing else" }, 0),

            R("fruit", "Fruit bowl", "dish_salad",
                new[] { L("apple"), L("banana") }, 0,
                30, 25, 5, 5, 1, false,
                "No cooking needed. Wash fruit first.",
                "What is a good reason to eat whole fruit?",
                new[] { "It has fibre and vitamins", "It is the same as candy", "It has no calories" }, 0),

            R("pasta", "Tomato pasta", "dish_pasta",
                new[] { L("pasta"), L("tomato", 2), L("onion") }, 0,
                60, 30, 6, 20, 2, false,
                "Boil pasta until it is soft but still has a little bite.",
                "How do you stop pasta sticking together?",
                new[] { "Stir it in the boiling water", "Add cold milk", "Leave the lid off the box" }, 0),

            R("salad", "Fresh salad", "dish_salad",
                new[] { L("lettuce"), L("tomato"), L("carrot") }, 0,
                35, 40, 5, 10, 1, false,
                "Wash the vegetables and use a clean board.",
                "Why use a separate cutting board for raw meat?",
                new[] { "To avoid spreading germs to food you will not cook", "It makes the knife sharper", "Boards are cheaper that way" }, 0),

            R("ricebeans", "Rice and beans", "dish_rice_chicken",
                new[] { L("rice"), L("beans"), L("onion") }, 0,
                65, 35, 5, 25, 1, false,
                "Cheap, filling and full of fibre.",
                "Why are rice and beans a smart budget meal?",
                new[] { "Cheap, filling and long-lasting", "They need no cooking", "They are only for special days" }, 0),

            R("omelette", "Cheese omelette", "dish_eggs",
                new[] { L("egg", 2), L("cheese"), L("butter") }, 1,
                55, 28, 7, 15, 2, false,
                "Fold it when the edges set.",
                "How long can cooked leftovers stay in the fridge?",
                new[] { "About three days", "A month", "As long as they smell fine" }, 0),

            R("soup", "Vegetable soup", "dish_soup",
                new[] { L("potato", 2), L("carrot", 2), L("onion") }, 1,
                55, 45, 6, 30, 2, false,
                "Simmer, do not boil hard.",
                "What does simmering mean?",
                new[] { "Cooking gently just below boiling", "Frying quickly", "Cooling quickly" }, 0),

            R("stirfry", "Veggie stir-fry", "dish_stirfry",
                new[] { L("broccoli"), L("carrot"), L("onion"), L("oil"), L("rice") }, 1,
                70, 50, 7, 25, 2, false,
                "Keep the food moving in a hot pan.",
                "Why is a stir-fry usually healthy?",
                new[] { "It is mostly fresh vegetables cooked fast", "It is deep fried", "It has lots of sugar" }, 0),

            R("chickenrice", "Chicken and rice", "dish_rice_chicken",
                new[] { L("chicken"), L("rice"), L("broccoli") }, 1,
                85, 55, 7, 35, 3, true,
                "Chicken must reach 75 degrees C all the way through.",
                "How can you tell chicken is cooked safely?",
                new[] { "No pink meat and the juices run clear", "It is brown on the outside", "It has cooked for five minutes" }, 0),

            R("fishpotato", "Fish and potatoes", "dish_fish_potato",
                new[] { L("fish"), L("potato", 2), L("butter") }, 2,
                80, 55, 8, 35, 3, true,
                "Fish turns opaque and flakes when it is done.",
                "How should you thaw frozen fish safely?",
                new[] { "In the fridge overnight", "On the counter all day", "In hot water" }, 0),

            R("burger", "Homemade burger", "dish_burger",
                new[] { L("beef"), L("bread", 2), L("lettuce"), L("tomato"), L("cheese") }, 2,
                95, 45, 9, 40, 3, true,
                "Mince must be cooked right through, never pink.",
                "Why must burgers be cooked right through?",
                new[] { "Bacteria can be mixed all through minced meat", "It makes them taste sweeter", "It is just a rule for restaurants" }, 0),
        };

        /// <summary>
        /// Linear search that returns null for an unknown id; Buy, Subtotal, DaysLeft and Spoil
        /// check for that null before using the result.
        /// </summary>
        public static IngredientDef Ingredient(string id) => Ingredients.FirstOrDefault(i => i.Id == id);
        /// <summary>
        /// Returns null when no recipe has the id.
        /// </summary>
        public static RecipeDef Recipe(string id) => Recipes.FirstOrDefault(r => r.Id == id);

        /// Convert packs bought in older saves into servings, once.
        private static void Normalize(SaveModel save)
        {
            // Only batches without the Portioned flag are converted, and setting the flag stops a
            // second call from multiplying again. For example, an old batch of 2 egg cartons
            // becomes 24 servings.
            foreach (var b in save.Health.Pantry.Where(b => !b.Portioned))
            {
                // An id missing from Ingredients is multiplied by 1, so its quantity is kept
                // unchanged.
                b.Qty *= Ingredient(b.Id)?.Pack ?? 1;
                b.Portioned = true;
            }
        }

        public static int Count(SaveModel save, string id)
        {
            // Normalizing first keeps pack counts from older saves from being compared as if they
            // were servings.
            Normalize(save);
            // Adds up every batch of the id, bought on different days, and returns 0 when there is
            // none.
            return save.Health.Pantry.Where(b => b.Id == id).Sum(b => b.Qty);
        }

        /// <summary>
        /// qty counts packs and stock is stored as servings. Buying 2 rice charges 5.00 and adds
        /// one batch of 20 servings. Unlike BuyBasket, no sales tax is added here.
        /// </summary>
        public static string Buy(SaveModel save, string id, int qty = 1)
        {
            var item = Ingredient(id);
            if (item == null || qty <= 0) return "That is not sold here.";
            double cost = item.Price * qty;
            var pay = Payments.Charge(save, cost, "Groceries: " + item.Name, "Food");
            // A declined payment returns before spend is recorded or stock is added, so nothing
            // changes.
            if (!pay.Approved) return pay.Message;
            BudgetCalculator.RecordFoodSpend(save, cost);
            save.Health.Pantry.Add(new StockBatch
            {
                Id = id,
                Qty = qty * item.Pack,
                BoughtDay = HealthService.DayNow(save),
                Portioned = true
            });
            return $"You bought {item.Name.ToLowerInvariant()}.";
        }

        /// Sum the prices for a basket of quantities.
        public static decimal Subtotal(IReadOnlyDictionary<string, int> basket)
        {
            decimal total = 0m;
            foreach (var kv in basket)
            {
                var item = Ingredient(kv.Key);
                // Unknown ids and quantities of zero or less are skipped, using the same filter as
                // BuyBasket, so the subtotal covers exactly the lines that get stocked.
                if (item == null || kv.Value <= 0) continue;
                total += Money.FromDouble(item.Price) * kv.Value;
            }
            return total;
        }

        /// Buy every item in a basket for a single transaction so SalesTax applies.
        public static string BuyBasket(SaveModel save, IReadOnlyDictionary<string, int> basket)
        {
            // Materialised because it is read several times: the emptiness check, the stocking
            // loop and the message.
            var lines = basket.Where(b => b.Value > 0 && Ingredient(b.Key) != null).ToList();
            if (lines.Count == 0) return "Your basket is empty.";
            decimal subtotal = Subtotal(basket);
            // Tax is worked out once on the whole subtotal, and the total is charged as one
            // payment.
            decimal tax = SalesTax.On(subtotal);
            decimal total = subtotal + tax;
            var pay = Payments.Charge(save, (double)total, "Groceries", "Food");
            if (!pay.Approved) return pay.Message;
            BudgetCalculator.RecordFoodSpend(save, (double)total);
            int day = HealthService.DayNow(save);
            // Each basket line becomes its own batch dated today; quantity × Pack turns packs into
            // servings.
            foreach (var (ingredientId, quantity) in lines)
            {
                save.Health.Pantry.Add(new StockBatch
                {
                    Id = ingredientId,
                    Qty = quantity * Ingredient(ingredientId).Pack,
                    BoughtDay = day,
                    Portioned = true
                });
            }
            // The count is the total number of packs, not distinct ingredients. A single pack uses
            // "item" and any other total uses "items".
            return $"You bought {lines.Sum(i => i.Value)} item{(lines.Sum(i => i.Value) == 1 ? "" : "s")}: " +
                   $"{Money.Format(subtotal)} plus {Money.Format(tax)} sales tax = {Money.Format(total)}.";
        }

        /// Remove the oldest stock first. Returns false if there is not enough.
        public static bool Consume(SaveModel save, IEnumerable<RecipeLine> lines)
        {
            // Materialised because the lines are enumerated twice, first by the availability check
            // and then by the removal loop.
            var list = lines.ToList();
            Normalize(save);
            // All lines are checked before anything is removed, so a false result leaves the
            // pantry untouched.
            if (list.Any(l => Count(save, l.Ingredient) < l.Qty)) return false;
            foreach (var line in list)
            {
                int need = line.Qty;
                // Sorted by BoughtDay so the oldest stock goes first. ToList takes a copy because
                // emptied batches are removed from the pantry inside the loop.
                foreach (var b in save.Health.Pantry.Where(b => b.Id == line.Ingredient)
                                                    .OrderBy(b => b.BoughtDay).ToList())
                {
                    // Example: batches from day 3 with 1 serving and day 5 with 4 servings, need
                    // 2. One serving is taken from day 3, which is then removed, and one from day
                    // 5, which keeps 3.
                    int take = Math.Min(need, b.Qty);
                    b.Qty -= take;
                    need -= take;
                    if (b.Qty <= 0) save.Health.Pantry.Remove(b);
                    if (need == 0) break;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty result means every line is in stock; the rank unlock is checked separately in
        /// Cook.
        /// </summary>
        public static IReadOnlyList<RecipeLine> Missing(SaveModel save, RecipeDef r) =>
            r.Lines.Where(l => Count(save, l.Ingredient) < l.Qty).ToList();

        /// <summary>
        /// Measured from the oldest batch, because it spoils first. The result can be zero or
        /// negative, and it is null for an unknown id or when nothing is stocked.
        /// </summary>
        public static int? DaysLeft(SaveModel save, string id)
        {
            var item = Ingredient(id);
            Normalize(save);
            var batch = save.Health.Pantry.Where(b => b.Id == id).OrderBy(b => b.BoughtDay).FirstOrDefault();
            if (item == null || batch == null) return null;
            // Example: ShelfDays 7, bought on day 10, now day 15, gives 7 − 5 = 2.
            return item.ShelfDays - (HealthService.DayNow(save) - batch.BoughtDay);
        }

        /// Remove spoilt stock.
        public static void Spoil(SaveModel save)
        {
            Normalize(save);
            int day = HealthService.DayNow(save);
            var spoiled = new List<string>();
            // Iterates over a copy so that spoilt batches can be removed from the pantry during
            // the loop.
            foreach (var b in save.Health.Pantry.ToList())
            {
                var item = Ingredient(b.Id);
                // A batch goes off only when its age is strictly greater than ShelfDays. It is
                // still kept on the day DaysLeft reaches 0, and batches with unknown ids never
                // spoil.
                if (item == null || day - b.BoughtDay <= item.ShelfDays) continue;
                spoiled.Add(item.Name.ToLowerInvariant() + " (" + item.Amount(b.Qty) + ")");
                save.Health.Pantry.Remove(b);
            }
            // Posts a single notice listing every discarded batch, and posts nothing when no batch
            // went off.
            if (spoiled.Count > 0)
                NotificationCenter.Post(save, NotificationKind.Info, "Food went off",
                    $"You threw away {string.Join(", ", spoiled)} because it went past its shelf life. " +
                    "Buy only what you will use, and eat fresh food first.");
        }

        /// A quick snack from the corner shop. Filling but not healthy, so a diet
        /// of snacks slowly makes you unwell compared with cooking real meals.
        public static string QuickSnack(SaveModel save)
        {
            // Charges before any effect, so a declined payment leaves hunger, health and mood
            // unchanged.
            var pay = Payments.Charge(save, 5.0, "Snack at home", "Food");
            if (!pay.Approved) return pay.Message;
            BudgetCalculator.RecordFoodSpend(save, 5.0);
            // Passes a fixed nutrition of 8, which is below the base nutrition of every recipe
            // (the lowest is toast at 10).
            HealthService.Eat(save, 8);
            // Hunger is capped at 100, so a snack at 80 only reaches 100.
            save.Hunger = Math.Min(100, save.Hunger + 40);
            NeedsSystem.AdjustMood(save, 2);
            QuestService.Instance.Report("ate_meal");
            return "You ate a snack (-$5). A snack fills you up a little, but cooking real meals is cheaper and healthier.";
        }

        // ---- Cooking skill ---------------------------------------------------

        public const int RankHomeCook  = 60;
        public const int RankConfident = 160;

        /// <summary>
        /// Example: 100 XP is at least 60 but below 160, so the rank is 1.
        /// </summary>
        public static int Rank(SaveModel save)
        {
            if (save.Health.CookingXp >= RankConfident) return 2;
            return save.Health.CookingXp >= RankHomeCook ? 1 : 0;
        }

        /// <summary>
        /// Any value other than 0 or 1, including a negative one, maps to the top rank name.
        /// </summary>
        public static string RankName(int rank) => rank switch
        {
            0 => "Beginner",
            1 => "Home cook",
            _ => "Confident cook",
        };

        /// <summary>
        /// A recipe with rank 0 is open from the start.
        /// </summary>
        public static bool Unlocked(SaveModel save, RecipeDef r) => Rank(save) >= r.Rank;

        /// Zone where a good press lands. Narrower for harder recipes,
        /// widening with experience.
        public static (double Min, double Max) Zone(SaveModel save, RecipeDef r)
        {
            // The window is centred on 0.55. Difficulty 1 at rank 0 gives a width of 0.3, so the
            // zone runs from 0.40 to 0.70. Difficulty 3 at rank 0 gives 0.18, running from 0.46 to
            // 0.64. Difficulty 1 at rank 2 gives 0.38, the upper clamp.
            double width = Math.Clamp(0.3 - 0.06 * (r.Difficulty - 1) + 0.04 * Rank(save), 0.12, 0.38);
            double min = 0.55 - width / 2;
            return (min, min + width);
        }

        /// <summary>
        /// Rises with difficulty and falls with rank. Difficulty 1 at rank 0 gives 0.34, difficulty
        /// 3 at rank 0 gives 0.54, and difficulty 1 at rank 2 gives 0.26, all within the 0.2 to 0.6
        /// clamp.
        /// </summary>
        public static double Speed(SaveModel save, RecipeDef r) =>
            Math.Clamp(0.34 + 0.1 * (r.Difficulty - 1) - 0.04 * Rank(save), 0.2, 0.6);

        /// Finish a cook: consume ingredients, time passes, nutrition added.
        /// quality 0..1 from the timing of the minigame. Raw meat undercooked
        /// can land you with food poisoning.
        public static CookResult Cook(SaveModel save, RecipeDef r, double quality)
        {
            // The unlock is checked before Consume, so a locked recipe costs no ingredients. Both
            // early returns carry quality 0 and leave the clock and XP alone.
            if (!Unlocked(save, r))
                return new CookResult(false, "You need to be a " + RankName(r.Rank).ToLowerInvariant() + " to cook this.", 0, "locked");
            if (!Consume(save, r.Lines))
                return new CookResult(false, "You are missing ingredients.", 0, "missing");
            // The clamp happens after consumption, so out-of-range input still uses up the
            // ingredients and is then treated as 0 or 1.
            quality = Math.Clamp(quality, 0, 1);

            // Time passes and both quest events are reported even when the dish is then burnt or
            // undercooked.
            GameState.Instance.Clock.AdvanceGameMinutes(r.Minutes);
            QuestService.Instance.Report("cooked");
            QuestService.Instance.Report("ate_meal");

            // A failed cook gives only a quarter of the recipe's hunger, no nutrition, −5 mood and
            // 4 XP, with no rank-up message.
            if (quality < 0.35)
            {
                save.Hunger = Math.Min(100, save.Hunger + r.Hunger * 0.25);
                NeedsSystem.AdjustMood(save, -5);
                save.Health.CookingXp += 4;
                if (r.Raw)
                {
                    // The seed combines the current day, the length of the recipe id and the game
                    // minute modulo 997. The same recipe at the same day and minute therefore
                    // always gives the same roll.
                    double chance = new Random(HealthService.DayNow(save) * 9973 + r.Id.Length * 31 +
                                               (int)(save.GameTimeSeconds / 60) % 997).NextDouble();
                    // A roll below 0.6 tries to cause illness. If Fall returns false, the lucky
                    // message is returned instead.
                    if (chance < 0.6 && HealthService.Fall(save, "stomach", "You ate undercooked meat and got food poisoning."))
                        return new CookResult(true, "Undercooked. The meat was not cooked through and you feel awful: food poisoning.", quality, "undercooked");
                    return new CookResult(true, "Undercooked. You were lucky this time: undercooked meat can make you very sick.", quality, "undercooked");
                }
                return new CookResult(true, "Burnt! It is hardly edible. Watch the heat next time.", quality, "burnt");
            }

            // Quality 0.35 gives factor 0.74 and quality 1.0 gives 1.0. For example, chickenrice
            // at quality 0.8 and rank 1 gives factor 0.92, hunger +78.2 capped at 100, and
            // nutrition 55 × 0.92 × 1.05 ≈ 53.1.
            double factor = 0.6 + 0.4 * quality;
            save.Hunger = Math.Min(100, save.Hunger + r.Hunger * factor);
            HealthService.Eat(save, r.Nutrition * factor * (1 + 0.05 * Rank(save)));
            NeedsSystem.AdjustMood(save, r.Mood * factor);

            // Rank is captured before XP is added, so a threshold crossed by this cook can be
            // reported.
            int before = Rank(save);
            // Gives 10 to 30 XP. Quality 0.8 gives 10 + 16 = 26.
            save.Health.CookingXp += 10 + (int)(quality * 20);
            string msg = quality >= 0.9 ? "Perfect! " + r.Name + " came out great."
                       : quality >= 0.6 ? r.Name + " turned out well."
                       : r.Name + " is a bit off, but edible.";
            if (Rank(save) > before) msg += " You are now a " + RankName(Rank(save)).ToLowerInvariant() + ": new recipes are open.";
            // The outcome is "perfect" from 0.9 upward and "good" otherwise, even when the message
            // says the dish is a bit off.
            return new CookResult(true, msg, quality, quality >= 0.9 ? "perfect" : "good");
        }
    }

    /// <summary>
    /// Ok is false only for the "locked" and "missing" outcomes. The other outcomes are
    /// "undercooked", "burnt", "perfect" and "good".
    /// </summary>
    public sealed record CookResult(bool Ok, string Message, double Quality, string Outcome);
}

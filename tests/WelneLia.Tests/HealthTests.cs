using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes.Health;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The Health screens (grocery, kitchen, gym, clinic, overview) opened on the test game's screen
/// manager and clicked through the pointer, with positions worked out as the screens lay them out
/// on their panel; the rules behind them are tested on the services.
/// </summary>
[Collection(GameFixture.Collection)]
public sealed class HealthTests : IDisposable
{
    private readonly GameFixture _game;
    private readonly string _workoutPlace = WorkoutScreen.NextPlace;
    private SpriteBatch _batch = null!;
    private SpriteFont _font = null!;

    public HealthTests(GameFixture game)
    {
        _game = game;
        _game.Run(() =>
        {
            _batch = new SpriteBatch(_game.GraphicsDevice);
            _font = _game.Content.Load<SpriteFont>("Fonts/DebugFont");
        });
    }

    public void Dispose()
    {
        WorkoutScreen.NextPlace = _workoutPlace;
        PointerInput.SetStateForTests(0, 0, false);
        _game.Run(() => { while (_game.Screens.Depth > 0) _game.Screens.Pop(); _batch.Dispose(); });
    }

    /// <summary>A screen that stands in for one the screen under test opens.</summary>
    private sealed class Elsewhere : GameScreen
    {
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    /// <summary>ImmediateScreen.PanelBounds.</summary>
    private static Rectangle Panel => Layout.Panel(1040, 640);

    private static SaveModel NewGame()
    {
        GameState.Instance.ResetToNewGame();
        return GameState.Instance.Save;
    }

    private void Open(string name, Func<GameScreen> screen)
    {
        PointerInput.SetStateForTests(0, 0, false);
        _game.Run(() => { _game.Screens.Register(name, screen); _game.Screens.NavigateToNow(name); });
        Frame();
    }

    /// <summary>One frame, Update then Draw, of the given length (a marker on a task moves only with time).</summary>
    private void Frame(double seconds = 0) => _game.Run(() =>
    {
        var time = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
        _game.Screens.Update(time);
        _game.Screens.Draw(time, _batch);
    });

    /// <summary>A press and a release, then a frame for the screen to lay out what the click changed.</summary>
    private void Click(Point p)
    {
        PointerInput.SetStateForTests(p.X, p.Y, true);
        Frame();
        PointerInput.SetStateForTests(p.X, p.Y, false);
        Frame();
        Frame();
    }

    /// <summary>The top of a task's play area: the task title and wrapped prompt from the panel's
    /// content top (KitchenScreen and WorkoutScreen), then the view's 40 px timer row (WorkView.Play).</summary>
    private int PlayTop(string prompt) =>
        Panel.Y + 84 + _font.LineSpacing + 6
        + TextWrap.Lines(_font, prompt, Panel.Width - 60).Count * (_font.LineSpacing + 4) + 6 + 40;

    /// <summary>The timing view's Stop button, centred 260 px down its play area.</summary>
    private Point Stop(string prompt) => new(Panel.Center.X, PlayTop(prompt) + 260);

    private static void StockFor(SaveModel save, RecipeDef recipe)
    {
        var basket = recipe.Lines.ToDictionary(l => l.Ingredient, _ => 1);
        Cooking.BuyBasket(save, basket);
    }

    /// <summary>The Add button of an ingredient's card in the grocery's grid.</summary>
    private static Point Add(string id)
    {
        var items = Cooking.Ingredients.ToList();
        int i = items.FindIndex(it => it.Id == id);
        int w = Panel.Width - 60, cols = Math.Max(2, w / 190), cardW = (w - 8 * (cols - 1)) / cols;
        int rows = (items.Count + cols - 1) / cols, top = Panel.Y + 84;
        int cardH = Math.Min(130, (Panel.Bottom - 70 - top - 8 * (rows - 1)) / rows);
        return new Point(Panel.X + 30 + i % cols * (cardW + 8) + cardW - 30, top + i / cols * (cardH + 8) + cardH - 20);
    }

    /// <summary>The Cook button in the bottom right of a recipe's card, two cards a row, three rows.</summary>
    private static Point Cook(RecipeDef recipe)
    {
        int i = Cooking.Recipes.ToList().IndexOf(recipe), top = Panel.Y + 84;
        int cardW = (Panel.Width - 60 - 8) / 2, cardH = (Panel.Bottom - 100 - top - 16) / 3;
        return new Point(Panel.X + 30 + i % 2 * (cardW + 8) + cardW - 65, top + i / 2 * (cardH + 8) + cardH - 29);
    }

    /// <summary>Sees the doctor from the clinic. The Visit button straddles the middle of the first
    /// card, which is at least 80 px tall: a title and a line or two of wrapped text.</summary>
    private void SeeTheDoctor()
    {
        Open("Clinic", () => new ClinicScreen());
        Click(new Point(Panel.Right - 30 - 250 + 115, Panel.Y + 84 + 40));
    }

    [Fact]
    public void GroceryCheckoutStocksPacksAndChargesTax()
    {
        var save = NewGame();
        Open("Grocery", () => new GroceryScreen());
        Click(Add("egg"));
        Click(Add("bread"));
        Click(Add("bread"));
        Click(new Point(Panel.Right - 30 - 95, Panel.Bottom - 56 + 20));   // Check out
        Assert.Equal(12, Cooking.Count(save, "egg"));
        Assert.Equal(24, Cooking.Count(save, "bread"));
        Assert.Equal(500 - 7.49, save.Wallet, 2);   // (3 + 2 * 2) + 7% tax
    }

    [Fact]
    public void KitchenCookUsesIngredientsAndFeeds()
    {
        var save = NewGame();
        var eggs = Cooking.Recipe("eggs");
        StockFor(save, eggs);
        save.Hunger = 20;
        Open("Kitchen", () => new KitchenScreen());
        Click(Cook(eggs));
        // The prep question; its right answer is the first option, at the top of the play area.
        Click(new Point(Panel.Center.X, PlayTop(eggs.Question) + 4 + 23));
        // The heat: the marker leaves the raw end at the recipe's pace; it is stopped mid-zone.
        var (lo, hi) = Cooking.Zone(save, eggs);
        Frame((lo + hi) / 2 / Cooking.Speed(save, eggs));
        Click(Stop("Stop the marker in the green zone: not raw, not burnt."));
        Assert.Equal(10, Cooking.Count(save, "egg"));
        Assert.Equal(65, save.Hunger, 3);
        Assert.Equal(30, save.Health.CookingXp);   // a perfect cook
        Click(new Point(Panel.X + 30 + 272 + 80, Panel.Bottom - 80 + 24));   // Done
        Assert.Null(_game.Screens.Current);
    }

    [Fact]
    public void KitchenMissingOrLockedLeavesPantryAlone()
    {
        var save = NewGame();
        var burger = Cooking.Recipe("burger");
        StockFor(save, burger);
        Assert.Equal("locked", Cooking.Cook(save, burger, 1).Outcome);
        Assert.Equal(12, Cooking.Count(save, "bread"));
        Assert.Equal("missing", Cooking.Cook(save, Cooking.Recipe("pasta"), 1).Outcome);   // no pasta or onion
        Assert.Equal(4, Cooking.Count(save, "tomato"));
    }

    [Fact]
    public void WorkoutRaisesFitnessAndCostsADayPassAtTheGym()
    {
        var save = NewGame();
        double fitness = save.Health.Fitness;
        WorkoutScreen.NextPlace = "Gym";
        Open("Workout", () => new WorkoutScreen());
        // The gym's one workout; Start sits halfway down its card, on the right.
        Click(new Point(Panel.Right - 30 - 110, Panel.Y + 84 + Math.Max(96, _font.LineSpacing * 3 + 24) / 2));
        // Three reps, each marker a little faster from the left end; each is stopped mid-bar.
        for (int rep = 1; rep <= 3; rep++)
        {
            Frame(0.5 / (0.45 + 0.05 * rep));
            Click(Stop("Stop the marker in the green zone to keep good form."));
        }
        Assert.Equal(fitness + 8, save.Health.Fitness, 3);
        Assert.Equal(500 - ExerciseService.DayPassPrice, save.Wallet, 2);
        Assert.Equal(1, save.Health.ExerciseStreak);
    }

    [Fact]
    public void WorkoutBlockedWhileInjured()
    {
        var save = NewGame();
        save.Health.InjuryDaysLeft = 2;
        string msg = ExerciseService.Do(save, ExerciseService.Workout("jog")!, 1.0);
        Assert.StartsWith("You are injured", msg);
        Assert.Equal(40, save.Health.Fitness);
    }

    [Fact]
    public void ClinicWithoutInsurancePaysFullPriceAndTreats()
    {
        var save = NewGame();
        Assert.True(HealthService.Fall(save, "flu"));
        SeeTheDoctor();
        Assert.Equal(430, save.Wallet, 2);
        Assert.True(save.Health.Treated);
        Assert.Equal(1, save.Health.SickDaysLeft);
        Assert.Equal(1, save.Health.MedicalVisits);
    }

    [Fact]
    public void ClinicWithInsurancePaysTheCopay()
    {
        var save = NewGame();
        InsuranceService.Buy(save, InsuranceService.PlanOf("health_basic")!);
        HealthService.Fall(save, "cold");
        SeeTheDoctor();
        Assert.Equal(480, save.Wallet, 2);
        Assert.False(save.Health.IsSick);   // a cold lasts 2 days, a doctor takes 2 off
    }

    [Fact]
    public void HealthOverviewDoesTheLaundryRelaxesAndOpensTheKitchen()
    {
        var save = NewGame();
        save.Health.DirtyLaundry = 5;
        save.Hygiene = save.Mood = 50;
        _game.Run(() => _game.Screens.Register("Kitchen", () => new Elsewhere()));
        Open("Health", () => new HealthScreen());
        // The action row along the panel's bottom: Kitchen, Grocery list, Do laundry, Relax.
        int x = Panel.X + 30, row = Panel.Bottom - 70 + 22;
        Click(new Point(x + 364 + 95, row));
        Assert.Equal(0, save.Health.DirtyLaundry);
        Assert.Equal(58, save.Hygiene, 6);
        Assert.Equal(498, save.Wallet, 2);
        Click(new Point(x + 566 + 70, row));
        Assert.Equal(50 + 3 + 8, save.Mood, 6);
        Click(new Point(x + 80, row));
        Assert.IsType<Elsewhere>(_game.Screens.Current);
    }

    [Fact]
    public void HealthOverviewWeighsTheAreas()
    {
        var save = NewGame();
        save.Hunger = 100; save.Health.Nutrition = 100;
        save.Sleep = 100; save.Hygiene = 100; save.Mood = 100; save.Health.Fitness = 0;
        Assert.Equal(80, HealthService.Score(save), 6);
        Assert.Equal("Excellent", HealthService.Rating(HealthService.Score(save)));
        Assert.StartsWith("Your exercise is the weakest area.", MedicalService.Advice(save));
    }

    [Fact]
    public void NeedsFallWithGameTimeAndComeBackByEatingAndSleeping()
    {
        var save = NewGame();
        var needs = new NeedsSystem();
        needs.Tick(save, 600);   // ten game hours
        Assert.Equal(60, save.Hunger, 6);
        Assert.Equal(60, save.Sleep, 6);
        Assert.Equal(75, save.Hygiene, 6);

        Cooking.QuickSnack(save);
        Assert.Equal(100, save.Hunger, 6);
        GameState.Instance.Clock.Sleep();
        Assert.Equal(100, save.Sleep, 6);
    }

    [Fact]
    public void RunningOutOfSleepRequestsACollapse()
    {
        var save = NewGame();
        var needs = new NeedsSystem();
        needs.Tick(save, 20 * 60);
        Assert.False(needs.CollapseRequested);
        needs.Tick(save, 5 * 60);
        Assert.True(needs.CollapseRequested);
        Assert.True(save.Mood < 70);   // low needs wear the mood down
        Assert.Equal(NeedsSystem.CollapseHours, needs.ApplyCollapse(save));
        Assert.False(needs.CollapseRequested);
        Assert.Equal(NeedsSystem.CollapseSleep, save.Sleep);
    }

    [Fact]
    public void CatchUpRecoversFromIllnessAndDrainsNutritionDayByDay()
    {
        var save = NewGame();
        HealthService.CatchUp(save);   // the day you arrive is only recorded
        HealthService.Fall(save, "cold");
        double nutrition = save.Health.Nutrition;
        save.GameTimeSeconds += 2 * 86400;
        HealthService.CatchUp(save);
        Assert.False(save.Health.IsSick);
        Assert.Equal(2, save.Health.SickDaysTotal);
        Assert.Equal(nutrition - 2 * HealthService.NutritionLossPerDay, save.Health.Nutrition, 6);
    }

    [Fact]
    public void ACancelledGymBillStopsOnceWhatWasOwedIsPaid()
    {
        var save = NewGame();
        HealthService.CatchUp(save);
        ExerciseService.JoinGym(save);
        var bill = save.Finance.Bills.Single(b => b.Id == "bill_gym");
        bill.Owed = bill.Amount;   // the month's membership has fallen due
        ExerciseService.CancelGym(save);
        BillService.Pay(save, bill, PayMethod.Cash);
        save.GameTimeSeconds += 86400;
        HealthService.CatchUp(save);
        Assert.False(bill.Active);
    }

    [Fact]
    public void StaleFoodIsThrownAway()
    {
        var save = NewGame();
        Cooking.BuyBasket(save, new Dictionary<string, int> { ["fish"] = 1, ["rice"] = 1 });
        save.GameTimeSeconds += 8 * 86400;   // fish keeps 7 days, rice 120
        Cooking.Spoil(save);
        Assert.Equal(0, Cooking.Count(save, "fish"));
        Assert.Equal(10, Cooking.Count(save, "rice"));
    }

    [Fact]
    public void SicknessLowersWorkPerformance()
    {
        var save = NewGame();
        double well = NeedsSystem.PerformanceMultiplier(save);
        HealthService.Fall(save, "flu");
        Assert.True(NeedsSystem.PerformanceMultiplier(save) < well);
        Assert.Equal("You are not sick, so you cannot call in sick.", HealthService.CallInSick(NewGame()));
    }
}

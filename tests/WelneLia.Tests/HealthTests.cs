using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.State;
using Xunit;

namespace WelneLia.Tests;

// The Health screens need a window (fonts, canvas), so these drive the services the screens call.
public class HealthTests
{
    private static SaveModel NewGame()
    {
        GameState.Instance.ResetToNewGame();
        return GameState.Instance.Save;
    }

    private static void StockFor(SaveModel save, RecipeDef recipe)
    {
        var basket = recipe.Lines.ToDictionary(l => l.Ingredient, _ => 1);
        Cooking.BuyBasket(save, basket);
    }

    [Fact]
    public void GroceryCheckoutStocksPacksAndChargesTax()
    {
        var save = NewGame();
        var basket = new Dictionary<string, int> { ["egg"] = 1, ["bread"] = 2 };
        string msg = Cooking.BuyBasket(save, basket);
        Assert.Contains("sales tax", msg);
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
        var result = Cooking.Cook(save, eggs, 1.0);
        Assert.True(result.Ok);
        Assert.Equal("perfect", result.Outcome);
        Assert.Equal(10, Cooking.Count(save, "egg"));
        Assert.Equal(65, save.Hunger, 3);
        Assert.Equal(30, save.Health.CookingXp);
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
        ExerciseService.Do(save, ExerciseService.Workout("strength")!, 1.0);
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
        var quote = MedicalService.Quote(save);
        Assert.Equal(70, quote.YouPay);
        MedicalService.SeeDoctor(save);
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
        Assert.Equal(20, MedicalService.Quote(save).YouPay);
        string msg = MedicalService.SeeDoctor(save);
        Assert.Equal(480, save.Wallet, 2);
        Assert.False(save.Health.IsSick);   // a cold lasts 2 days, a doctor takes 2 off
        Assert.Contains("better", msg);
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

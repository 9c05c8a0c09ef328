/*
 * Checks the save and the services built on it: a disk round trip, refusing broken or newer JSON,
 * migration of old schemas, the notification inbox, build undo and redo with wallet checks,
 * catalog lookups and the game clock. The disk and migration tests go through the
 * GameState.Instance singleton. The rest build their own SaveModel, BuildHistory or GameClock,
 * apart from TimeControl, which is reset at the end.
 */
using WelneLia.Core.Quests;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using Xunit;

namespace WelneLia.Tests;

public class StateTests
{
    [Fact]
    public void ASaveWrittenToDiskIsReadBackWithItsFields()
    {
        GameState.Instance.ResetToNewGame();
        SaveModel save = GameState.Instance.Save;
        save.Wallet = 321.5;
        save.LastPlace = "Town2D";
        save.TownArea = "central";
        save.PlacedFurniture.Add(new PlacedItem { Kind = "TrashCan", Col = 2, Row = 3, RotationTurns = 1 });
        save.Finance.PreferDebit = true;
        NotificationCenter.Post(save, NotificationKind.Bill, "Rent", "Due Friday");
        // Written and then reset before loading, so each assertion below reads values that came
        // back from disk.
        GameState.Instance.SaveToDisk();

        GameState.Instance.ResetToNewGame();
        Assert.True(GameState.Instance.LoadFromDisk());
        SaveModel loaded = GameState.Instance.Save;
        Assert.Equal(321.5, loaded.Wallet);
        Assert.Equal(("Town2D", "central"), (loaded.LastPlace, loaded.TownArea));
        Assert.Equal(("TrashCan", 2, 3, 1), (loaded.PlacedFurniture[0].Kind, loaded.PlacedFurniture[0].Col, loaded.PlacedFurniture[0].Row, loaded.PlacedFurniture[0].RotationTurns));
        Assert.True(loaded.Finance.PreferDebit);
        Assert.Equal("Due Friday", loaded.Notifications.Single().Body);
        // The loaded GameTimeSeconds equals the clock's, so the clock and the save hold the same
        // time after loading.
        Assert.Equal(GameState.Instance.Clock.GameTimeSeconds, loaded.GameTimeSeconds);
    }

    [Fact]
    public void ANewerOrBrokenSaveIsRefusedAndAnOldOneIsMigrated()
    {
        GameState.Instance.ResetToNewGame();
        SaveModel current = GameState.Instance.Save;
        // Broken JSON and a schema one above the current version both return false, and
        // Assert.Same shows the live save object was not replaced.
        Assert.False(GameState.Instance.LoadFromJson("{ not json"));
        Assert.False(GameState.Instance.LoadFromJson($"{{\"SchemaVersion\": {SaveModel.CurrentSchemaVersion + 1}}}"));
        Assert.Same(current, GameState.Instance.Save);

        // A version-1 save from before finance, jobs, health and the tour, 40 days in.
        Assert.True(GameState.Instance.LoadFromJson("{\"SchemaVersion\": 1, \"Days\": 40, \"StartTutorialCompleted\": true}"));
        // Migration raises SchemaVersion to current and sets the finance, jobs and health day
        // markers to the save's Days, 40.
        SaveModel old = GameState.Instance.Save;
        Assert.Equal(SaveModel.CurrentSchemaVersion, old.SchemaVersion);
        Assert.Equal(40, old.Finance.LastFinanceDay);
        Assert.Equal(40, old.Jobs.LastProcessedDay);
        Assert.Equal(40, old.Health.LastRollDay);
        // The version-1 save gets -1 tour steps, the same value TourHomeStep holds after a home
        // tour is finished, and is marked as not offered.
        Assert.Equal((-1, -1, false), (old.TourHomeStep, old.TourTownStep, old.TourOffered));

        // A version-8 save is migrated differently: its tour steps start at 0 and it is marked as
        // offered.
        var fresh = new SaveModel { SchemaVersion = 8 };
        SaveMigrator.Migrate(fresh);
        Assert.Equal((0, 0, true), (fresh.TourHomeStep, fresh.TourTownStep, fresh.TourOffered));
    }

    [Fact]
    public void PostedNotificationsReachTheInboxUnreadUntilRead()
    {
        var save = new SaveModel { Days = 12 };
        NotificationCenter.Post(save, NotificationKind.PayStub, "Pay day", "You were paid.");
        NotificationCenter.Post(save, NotificationKind.Bill, "Phone bill", "$30 due.");
        Assert.Equal(2, NotificationCenter.UnreadCount(save));
        // Post stamps each notification with save.Days, here 12, and keeps the posting order.
        Assert.Equal((NotificationKind.PayStub, 12), (save.Notifications[0].Kind, save.Notifications[0].Day));

        NotificationCenter.MarkRead(save.Notifications[1]);
        Assert.Equal(1, NotificationCenter.UnreadCount(save));
        NotificationCenter.MarkAllRead(save);
        Assert.Equal(0, NotificationCenter.UnreadCount(save));
    }

    [Fact]
    public void BuildHistoryUndoesAndRedoesAndRefusesARedoThePlayerCantPay()
    {
        var save = new SaveModel { Wallet = 100 };
        var history = new BuildHistory();
        var bed = new PlacedItem { Kind = "TrashCan" };
        save.PlacedFurniture.Add(bed);
        // The test makes the purchase itself and only records it; Undo removes the item and
        // refunds the 80, taking the wallet from 20 back to 100.
        save.Wallet -= 80;
        history.Record(new PlaceItemsCommand(new[] { bed }, 80));

        Assert.Equal("Undid placing TrashCan.", history.Undo(save));
        Assert.Empty(save.PlacedFurniture);
        Assert.Equal(100, save.Wallet);

        save.Wallet = 50;
        // Redo charges the 80 again: with 50 it is refused and stays available, and with 100 it
        // goes through, leaving 20.
        Assert.Equal("Not enough money to redo that.", history.Redo(save));
        Assert.True(history.CanRedo);
        save.Wallet = 100;
        Assert.Equal("Redid placing TrashCan.", history.Redo(save));
        Assert.Same(bed, save.PlacedFurniture.Single());
        Assert.Equal(20, save.Wallet);
        // The one redo has been used, so the redo stack is empty.
        Assert.Equal("Nothing to redo.", history.Redo(save));
    }

    [Fact]
    public void CatalogsFindTheirEntriesById()
    {
        Assert.True(LocationCatalog.TryGet("Ezi's Grocery Store", out LocationDef grocery));
        Assert.Equal("shop", LocationCatalog.InteriorStyleOf("Ezi's Grocery Store"));
        Assert.Equal("ezis_grocery_store", LocationCatalog.PictureNameOf("Ezi's Grocery Store"));
        Assert.NotNull(grocery);
        // Lookups by display name are case-sensitive.
        Assert.False(LocationCatalog.TryGet("ezi's grocery store", out _));

        BuildItem wall = BuildCatalog.Get("wallpainted");
        Assert.Equal((BuildCategory.Walls, 40), (wall.Category, wall.Price));
        // Get throws on an unknown key, while Search trims its query and ignores case; a blank
        // query finds nothing.
        Assert.Throws<KeyNotFoundException>(() => BuildCatalog.Get("nothing"));
        Assert.Contains(BuildCatalog.Search(" WALLPAPER "), i => i.Key == "wallwallpaper");
        Assert.Empty(BuildCatalog.Search("  "));
    }

    [Fact]
    public void TheClockAdvancesByGameMinutesAndCountsEachNewDay()
    {
        // 23:30 plus 60 game minutes wraps to 00:30, firing OnNewDay once and raising Days from 0
        // to 1.
        var save = new SaveModel { GameTimeSeconds = 23 * 3600 + 30 * 60 };
        var clock = new GameClock(save);
        int newDays = 0;
        clock.OnNewDay += () => newDays++;

        clock.AdvanceGameMinutes(60);
        Assert.Equal((0, 30), (clock.Hour, clock.Minute));
        Assert.Equal((1, 1), (newDays, save.Days));

        try
        {
            TimeControl.Set(TimeSpeed.Paused);
            // While paused, 60 elapsed seconds add nothing.
            clock.Update(new Microsoft.Xna.Framework.GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(60)));
            Assert.Equal((0, 30), (clock.Hour, clock.Minute));
            TimeControl.Set(TimeSpeed.Fast);
            // At Fast, 10 elapsed seconds moved the clock 30 game minutes, from 00:30 to 01:00.
            clock.Update(new Microsoft.Xna.Framework.GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(10)));
            Assert.Equal((1, 0), (clock.Hour, clock.Minute));
        }
        finally
        {
            // TimeControl is global, so it is reset even when an assertion fails, leaving later
            // tests at normal speed.
            TimeControl.Reset();
        }
    }
}

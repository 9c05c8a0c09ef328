using Microsoft.Xna.Framework;
using WelneLia.Core;
using WelneLia.Core.Audio;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The phone menu, the tour, saved layouts and settings. The phone menu and the tour engine are
/// driven as the home and town screens drive them; the Layouts and Settings screens are pushed on
/// the test game's screen manager and clicked through the pointer, as the player would.
/// </summary>
[Collection(GameFixture.Collection)]
public class PhoneTests : IDisposable
{
    private readonly GameFixture _game;

    public PhoneTests(GameFixture game) => _game = game;

    private static void Press(Point p, bool down, Action frame)
    {
        PointerInput.SetStateForTests(p.X, p.Y, down);
        frame();
    }

    /// <summary>A press and a release at one point, one frame each.</summary>
    private static void Click(Point p, Action frame)
    {
        Press(p, true, frame);
        Press(p, false, frame);
    }

    private void Frame() => _game.Run(() => _game.Screens.Update(new GameTime()));

    private static Point Cell(Rectangle panel, int x, int y) => new(panel.X + x, panel.Y + y);

    [Fact]
    public void PhoneMenuOpensEachAppItLists()
    {
        var launched = new List<PhoneApp>();
        var phone = new PhoneMenu(launched.Add);
        // Every point of the open phone is tapped; the tiles are whatever launches.
        for (int y = phone.BodyBounds.Top; y < phone.BodyBounds.Bottom; y += 4)
            for (int x = phone.BodyBounds.Left; x < phone.BodyBounds.Right; x += 4)
            {
                if (!phone.IsOpen) Click(phone.IconBounds.Center, phone.Update);
                Assert.True(phone.IsOpen);
                int before = launched.Count;
                Click(new Point(x, y), phone.Update);
                Assert.Equal(launched.Count > before, !phone.IsOpen);
            }
        Assert.Equal(Enum.GetValues<PhoneApp>(), launched.Distinct().Order());

        // The icon folds an open phone; hidden, it neither opens nor covers anything.
        Click(phone.IconBounds.Center, phone.Update);
        Assert.False(phone.IsOpen);
        phone.Visible = false;
        Click(phone.IconBounds.Center, phone.Update);
        Assert.False(phone.IsOpen);
        Assert.Equal(Rectangle.Empty, phone.Covered);
    }

    [Fact]
    public void TourStepsThroughItsContentToTheEnd()
    {
        var save = new SaveModel();
        TourEngine.AcceptOffer(save);
        var home = new TourEngine(save, TourPart.Home, TourContent.HomeSteps(new HomeTourTargets()));
        int seen = 0;
        while (home.Current is { } step)
        {
            seen++;
            Assert.NotEmpty(step.Text(true));
            Assert.False(home.Report("no-such-event"));
            if (step.Advance == TourAdvance.Event) Assert.True(home.Report(step.Event!));
            else home.Next();
        }
        Assert.Equal(14, seen);
        Assert.Equal(-1, save.TourHomeStep);
        Assert.False(TourEngine.ShouldOffer(save));
        Assert.True(TourEngine.TownPartDue(save));

        var town = new TourEngine(save, TourPart.Town, TourContent.TownSteps(new TownTourTargets()));
        Assert.Equal("Step 1 of 6", town.Progress);
        for (int i = 0; i < 6; i++) { Assert.Equal(i == 5, town.IsLast); town.Next(); }
        Assert.False(town.IsActive);
        Assert.False(TourEngine.TownPartDue(save));
    }

    [Fact]
    public void SkippingATourEndsItForGood()
    {
        var save = new SaveModel();
        TourEngine.AcceptOffer(save);
        var home = new TourEngine(save, TourPart.Home, TourContent.HomeSteps(new HomeTourTargets()));
        home.Next();
        home.Skip();
        Assert.False(home.IsActive);
        Assert.False(TourEngine.TownPartDue(save));
        Assert.False(TourEngine.ShouldOffer(save));

        // The build part is due until it is finished or skipped once.
        var build = new TourEngine(save, TourPart.Build, TourContent.BuildSteps(new BuildTourTargets()));
        Assert.True(TourEngine.BuildTourDue(save));
        build.GoTo(0);
        Assert.Equal(TourAdvance.Manual, build.Current!.Advance);
        build.Skip();
        Assert.False(build.IsActive);
        Assert.False(TourEngine.BuildTourDue(save));
    }

    [Fact]
    public void SaveListQuoteAndApplyAHomeLayout()
    {
        GameState.Instance.ResetToNewGame();
        var save = GameState.Instance.Save;
        save.PlacedFurniture.AddRange(new[] { new PlacedItem { Kind = "single_bed" }, new PlacedItem { Kind = "TrashCan", Col = 3 } });
        PlatformBridge.UsesSoftKeyboard = true;
        _game.Run(() => { _game.Screens.Register("Layouts", () => new LayoutsScreen()); _game.Screens.NavigateToNow("Layouts"); });
        var panel = Layout.Panel(960, 580);
        Point nameBox = Cell(panel, 60, panel.Height - 60), saveButton = Cell(panel, 40 + panel.Width / 3 + 112, panel.Height - 60);
        void SaveAs(string name)
        {
            Click(nameBox, Frame);
            foreach (char c in name) PlatformBridge.CharacterInput!(c);
            Click(saveButton, Frame);
        }
        try
        {
            SaveAs("Small");
            save.PlacedFurniture.Clear();
            save.PlacedFurniture.AddRange(new[] { new PlacedItem { Kind = "queen_bed" }, new PlacedItem { Kind = "TrashCan" }, new PlacedItem { Kind = "TrashCan", Col = 1 } });
            SaveAs("Big");
            Assert.Equal(new[] { "Small", "Big" }, save.SavedLayouts.Select(l => l.Name));

            // Small needs a single bed and leaves the queen bed and one trash can spare.
            var small = save.SavedLayouts[0];
            Assert.Equal(new LayoutQuote(1, 250, 2, 385 + 18), LayoutLibrary.Quote(save, small));
            Click(Cell(panel, 100, 130), Frame);                                   // the first row
            Click(Cell(panel, panel.Width - 190 - 160 + 75, panel.Height - 60), Frame); // Switch to it
            Assert.Equal(new[] { "single_bed", "TrashCan" }, save.PlacedFurniture.Select(p => p.Kind));
            Assert.Equal(500 + 153, save.Wallet);
            Assert.Equal(default, LayoutLibrary.Quote(save, small));

            BuildHistory.Session.Undo(save);
            Assert.Equal(3, save.PlacedFurniture.Count);
            Assert.Equal(500, save.Wallet);

            // The list outlives a restart.
            GameState.Instance.ResetToNewGame();
            Assert.True(GameState.Instance.LoadFromDisk());
            Assert.Equal(new[] { "Small", "Big" }, GameState.Instance.Save.SavedLayouts.Select(l => l.Name));
            Assert.Equal(2, GameState.Instance.Save.SavedLayouts[0].Items.Count);
        }
        finally
        {
            _game.Run(() => _game.Screens.Pop());
            PlatformBridge.UsesSoftKeyboard = false;
        }
    }

    [Fact]
    public void LayoutSlotsNamesAndMoneyAreChecked()
    {
        var save = new SaveModel { Wallet = 0 };
        Assert.NotNull(LayoutLibrary.Save(save, "   "));
        for (int i = 0; i < LayoutLibrary.MaxSlots; i++) Assert.Null(LayoutLibrary.Save(save, "Room " + i));
        Assert.NotNull(LayoutLibrary.Save(save, "One more"));

        // A name in use is saved over in its slot.
        save.PlacedFurniture.Add(new PlacedItem { Kind = "Shower" });
        Assert.Null(LayoutLibrary.Save(save, "room 0"));
        Assert.Equal(LayoutLibrary.MaxSlots, save.SavedLayouts.Count);
        Assert.Single(save.SavedLayouts[0].Items);

        // Switching back sells the shower, and anyone can afford a sale; buying it back they can't.
        Assert.Null(LayoutLibrary.CanApply(save, save.SavedLayouts[1]));
        LayoutLibrary.Apply(save, save.SavedLayouts[1]);
        Assert.Equal(BuildCatalog.SellRefund(800), save.Wallet);
        Assert.NotNull(LayoutLibrary.CanApply(save, save.SavedLayouts[0]));

        LayoutLibrary.Delete(save, save.SavedLayouts[0]);
        Assert.Null(LayoutLibrary.Save(save, "One more"));
    }

    [Fact]
    public void EachSettingChangesAndIsKeptAfterARestart()
    {
        GameState.Instance.ResetToNewGame();
        new UiPreferences().Save();
        Theme.ColorBlindMode = false;
        _game.Run(() => { _game.Screens.Register("Settings", () => new SettingsScreen()); _game.Screens.NavigateToNow("Settings"); });
        var panel = Layout.CenterH(680, 600, 100);
        int unitsChanged = 0;
        Action onUnits = () => unitsChanged++;
        Units.Changed += onUnits;
        try
        {
            Click(Cell(panel, 250 + 33, 142), Frame);     // master 10%
            Click(Cell(panel, 250 + 231, 202), Frame);    // music 70%
            Click(Cell(panel, 250 + 297, 262), Frame);    // effects 90%
            Click(Cell(panel, 240, 400), Frame);          // colour-blind
            Click(Cell(panel, 240, 450), Frame);          // fullscreen
            Assert.True(WindowMode.ToggleRequested);      // the host toggles the window
            WindowMode.ToggleRequested = false;
            Click(Cell(panel, 240, 530), Frame);          // school level
            Click(Cell(panel, 545, 530), Frame);          // app tips
            Click(Cell(panel, 545, 486), Frame);          // units
            Assert.Equal(1, unitsChanged);
            Click(Cell(panel, 545, 400), Frame);          // replay tutorial, which closes Settings
        }
        finally { Units.Changed -= onUnits; }

        // A restart: the host applies the stored preferences and audio levels, then loads the save.
        Theme.ColorBlindMode = false;
        AudioService.Settings.Master = AudioService.Settings.Music = AudioService.Settings.Sfx = 1f;
        GameState.Instance.ResetToNewGame();
        UiPreferences.ApplyToTheme();
        AudioService.Initialize(_game.Content);
        Assert.True(GameState.Instance.LoadFromDisk());

        Assert.Equal(0.1f, AudioService.Settings.Master, 3);
        Assert.Equal(0.7f, AudioService.Settings.Music, 3);
        Assert.Equal(0.9f, AudioService.Settings.Sfx, 3);
        Assert.True(Theme.ColorBlindMode);
        Assert.Equal(UnitsSetting.Metric, UiPreferences.Load().Units);
        var s = GameState.Instance.Save;
        Assert.Equal(DifficultySetting.Easy, s.School.Difficulty);
        Assert.False(s.School.ShowAppTips);
        Assert.Equal(0, s.TourHomeStep);
        Assert.True(TourEngine.RestartRequested);
    }

    /// <summary>The settings test's choices are the device's: later tests start from the defaults.</summary>
    public void Dispose()
    {
        TourEngine.RestartRequested = false;
        Theme.ColorBlindMode = false;
        new UiPreferences().Save();
        var defaults = new AudioService.AudioSettings();
        (AudioService.Settings.Master, AudioService.Settings.Music, AudioService.Settings.Sfx) = (defaults.Master, defaults.Music, defaults.Sfx);
        AudioService.ApplySettings(true);
    }
}

using Microsoft.Xna.Framework;
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.World;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The DMV and the phone's driving app need a window (fonts) and join the build with the town, and
/// DriveHud loads textures; so these drive DrivingService, DrivingContent, DriveSession and FuelService,
/// which the screens and the HUD call, over the shipped rules, handbook and question bank.
/// </summary>
public class DrivingTests
{
    const float Dt = 1f / 30;

    static SaveModel NewGame()
    {
        GameState.Instance.ResetToNewGame();
        DrivingRules.LoadFromContent();
        DrivingContent.LoadFromContent();
        return GameState.Instance.Save;
    }

    /// <summary>A permit holder who has done the practice and held the permit long enough.</summary>
    static SaveModel ReadyForRoadTest()
    {
        var save = NewGame();
        var d = save.Driving;
        d.HasPermit = true;
        d.PermitIssuedDay = 0;
        d.PermitExpiresDay = 90;
        d.PracticeDone = d.NightDone = true;
        save.Days = 5;
        return save;
    }

    /// <summary>A main road west to east (nodes 0, 1, 2) with a short side road south from node 1 to node 3.</summary>
    static TownTraffic TJunction() => new(new RoadGraph(new[]
    {
        new[] { new Vector2(-60, 0), new Vector2(0, 0), new Vector2(60, 0) },
        new[] { new Vector2(0, 0), new Vector2(0, 30) },
    }));

    static void Drive(TownTraffic traffic, DriveSession s, Func<bool> until, double hour = 12, bool brake = false)
    {
        for (int i = 0; i < 3000 && !s.Finished && !until(); i++)
        {
            s.Control(Dt, false, brake, false);
            traffic.Update(Dt, hour);
            s.Monitor(Dt, Dt, hour);
        }
    }

    static double TakeWrittenTest(SaveModel save, bool answerRight)
    {
        Assert.Null(DrivingService.BeginWritten(save));
        var run = new QuizRun(DrivingContent.BuildWrittenTest(new Random(3), DrivingRules.Current.WrittenQuestions), new Random(4));
        while (run.Current is { } q)
        {
            q.Choice = answerRight ? q.CorrectIndex : (q.CorrectIndex + 1) % q.Options.Count;
            q.Submit();
            run.Next();
        }
        return run.Percent;
    }

    [Fact]
    public void ReadingTheHandbookAndPassingTheWrittenTestIssuesThePermit()
    {
        var save = NewGame();
        save.Driving.DocumentsDone = true;
        Assert.Contains("handbook", DrivingService.WrittenBlocker(save));
        foreach (var lesson in DrivingContent.Lessons) DrivingService.ReadLesson(save, lesson.Id);
        Assert.True(save.Driving.StudyDone);
        var paper = DrivingContent.BuildWrittenTest(new Random(1), DrivingRules.Current.WrittenQuestions);
        Assert.Equal(12, paper.Select(q => q.Id).Distinct().Count());
        Assert.Equal(DrivingContent.Lessons.Count, paper.Select(q => q.Unit).Distinct().Count());

        Assert.Equal(100, TakeWrittenTest(save, answerRight: true));
        Assert.True(DrivingService.FinishWritten(save, 100));
        Assert.Equal(500 - 25, save.Wallet, 2);
        Assert.Equal(DrivingStage.Permit, DrivingService.Stage(save));
        Assert.Equal(90, save.Driving.PermitExpiresDay);
    }

    [Fact]
    public void FailingTheWrittenTestMeansAWaitAndTheRetakeFee()
    {
        var save = NewGame();
        save.Driving.DocumentsDone = save.Driving.StudyDone = true;
        double percent = TakeWrittenTest(save, answerRight: false);
        Assert.False(DrivingService.FinishWritten(save, percent));
        Assert.False(DrivingService.HasValidPermit(save));
        Assert.Contains("retake", DrivingService.WrittenBlocker(save));

        save.Days++;
        Assert.Null(DrivingService.WrittenBlocker(save));
        Assert.Equal(10, DrivingService.WrittenFee(save));
    }

    [Fact]
    public void DocumentsNeedMailAndMinorsBringConsent()
    {
        var save = NewGame();
        Assert.Contains("consent", DrivingService.RequiredDocuments(save).Select(d => d.Id));
        Assert.Contains("mail", DrivingService.GatherBlocker(save, "residency"));
        NotificationCenter.Post(save, NotificationKind.Bill, "Phone bill", "");
        NotificationCenter.Post(save, NotificationKind.Bill, "Power bill", "");
        foreach (var doc in DrivingService.RequiredDocuments(save)) DrivingService.Gather(save, doc.Id);
        Assert.True(save.Driving.DocumentsDone);
        Assert.Equal(500 - 20, save.Wallet, 2);

        save.Finance.PlayerAge = 18;
        Assert.DoesNotContain("consent", DrivingService.RequiredDocuments(save).Select(d => d.Id));
    }

    [Fact]
    public void PracticeDriveWithAnAdultLogsNightHoursUntilItsTimeIsUp()
    {
        var save = ReadyForRoadTest();
        save.Driving.PracticeDone = save.Driving.NightDone = false;
        save.GameTimeSeconds = 21 * 3600;
        var traffic = TJunction();
        var car = traffic.AddPlayerCar(null, 2.4f, 0, 1, 5);
        var s = new DriveSession(traffic, save, DriveMode.Practice, car, 3);
        Drive(traffic, s, () => false, hour: 21);
        Assert.Equal("The practice session is over.", s.EndReason);
        Assert.Equal(3, save.Driving.NightMinutes, 1);
        Assert.Equal(save.Driving.PracticeMinutes, save.Driving.NightMinutes);
    }

    [Fact]
    public void BookingTheRoadTestWaitsOutThePermitHoldThenCharges()
    {
        var save = ReadyForRoadTest();
        save.Days = 2;
        Assert.Contains("1 more", DrivingService.RoadTestBlocker(save));
        save.Days = 3;
        Assert.Null(DrivingService.BeginRoadTest(save));
        Assert.Equal(500 - 20, save.Wallet, 2);
        Assert.Equal(1, save.Driving.RoadTestAttempts);
    }

    [Fact]
    public void RoadTestScoresAnUnsignalledTurnThenParallelParkingAndPasses()
    {
        var save = ReadyForRoadTest();
        var traffic = TJunction();
        var car = traffic.AddPlayerCar(null, 2.4f, 0, 1, 30, new[] { 3 });
        var s = new DriveSession(traffic, save, DriveMode.RoadTest, car, 0);
        s.SetTargetMph(20);
        Drive(traffic, s, () => car.Next >= 0);
        Assert.Equal(TurnKind.Right, s.Upcoming().turn);
        Drive(traffic, s, () => car.From == 1 && car.Distance > 8);
        Assert.Equal(DrivePhase.PullOver, s.Phase);
        Assert.Equal(95, s.Sheet.Score);
        Assert.Equal("no_signal", s.LastEvent.Code);

        s.Park();
        Drive(traffic, s, () => s.Phase == DrivePhase.Parking, brake: true);
        var parking = s.Parking;
        while (!parking.Done)
        {
            s.Monitor(Dt, Dt, 12);
            if (Math.Abs(parking.Marker - 0.5f) < 0.03f) s.ParkingTap();
        }
        s.Monitor(Dt, Dt, 12);
        Assert.True(parking.Ok);
        Assert.Equal("You passed the road test.", s.EndReason);

        Assert.True(DrivingService.FinishRoadTest(save, s.Sheet));
        Assert.Null(DrivingService.IssueLicence(save));
        Assert.Equal(DrivingStage.Licensed, DrivingService.Stage(save));
    }

    [Fact]
    public void RedLightOnTheRoadTestFailsItOutright()
    {
        var save = ReadyForRoadTest();
        var traffic = new TownTraffic(new RoadGraph(new[]
        {
            new[] { new Vector2(-60, 0), new Vector2(0, 0), new Vector2(60, 0) },
            new[] { new Vector2(0, -60), new Vector2(0, 0), new Vector2(0, 60) },
        }));
        var car = traffic.AddPlayerCar(null, 2.4f, 0, 1, 55, new[] { 2 });
        var s = new DriveSession(traffic, save, DriveMode.RoadTest, car, 0);
        var junction = traffic.JunctionAt(1);
        Assert.Equal(JunctionControl.Signal, junction.Control);
        while (traffic.LightFor(junction, TownTraffic.ApproachFrom(junction, 0)) != LightState.Red) traffic.Update(Dt, 12);

        car.Speed = 4;
        s.SetTargetMph(16);
        Drive(traffic, s, () => false);
        Assert.True(s.Sheet.AutoFailed);
        Assert.Contains("Ran a red light", s.EndReason);
        Assert.False(DrivingService.FinishRoadTest(save, s.Sheet));
        Assert.Equal(save.Days + 2, save.Driving.NextRoadTestDay);
    }

    [Fact]
    public void RunningAStopSignOnATripCostsAFineAndPoints()
    {
        var save = ReadyForRoadTest();
        save.Driving.HasLicence = true;
        var traffic = TJunction();
        var car = traffic.AddPlayerCar(null, 2.4f, 3, 1, 10);
        var s = new DriveSession(traffic, save, DriveMode.Trip, car, 0);
        s.SetIndicator(-1);
        s.SetTargetMph(20);
        Drive(traffic, s, () => car.From == 1 && car.Distance > 2);
        Assert.Equal(0, car.To);
        var ticket = Assert.Single(s.Events);
        Assert.Equal("stop_sign", ticket.Code);
        Assert.Equal("Fine $120, 3 point(s)", ticket.Cost);
        Assert.Equal(500 - 120, save.Wallet, 2);
        Assert.Equal(3, DrivingService.ActivePoints(save));
    }

    [Fact]
    public void SixPointsSuspendUntilTheWaitIsOverAndTheFeeIsPaid()
    {
        var save = ReadyForRoadTest();
        save.Wallet = 1000;
        save.Driving.HasLicence = true;
        DrivingService.RecordViolation(save, "stop_sign");
        Assert.False(DrivingService.IsSuspended(save));
        DrivingService.RecordViolation(save, "red_light");
        Assert.Equal(DrivingStage.Suspended, DrivingService.Stage(save));
        Assert.Contains("must wait", DrivingService.Reinstate(save));

        save.Days += DrivingRules.Current.SuspensionDays;
        Assert.False(DrivingService.MayDriveAlone(save));
        Assert.Null(DrivingService.Reinstate(save));
        Assert.Equal(0, DrivingService.ActivePoints(save));
        Assert.Equal(1000 - 120 - 150 - 100, save.Wallet, 2);
    }

    [Fact]
    public void TripsBurnFuelThatTheGasStationSellsByTheGallon()
    {
        var save = NewGame();
        var car = new OwnedCar { Name = "Used sedan" };
        save.Finance.Cars.Add(car);
        Assert.Equal("Your tank is already full.", FuelService.Fill(save));

        FuelService.Burn(save, 1500);    // 30 miles at 30 mpg
        Assert.Equal(13, FuelService.Level(car), 3);
        Assert.Equal("You put in 1.0 gallons for $3.50.", FuelService.Fill(save));
        Assert.Equal(500 - 3.5, save.Wallet, 2);
        Assert.Equal(1, FuelService.Share(car), 3);
    }

    [Fact]
    public void ATripNeedsLicenceInsuranceAndFuelAndStopsWhenTheTankRunsDry()
    {
        var save = ReadyForRoadTest();
        var car = new OwnedCar { Name = "Used hatchback", Fuel = 0.001 };
        save.Finance.Cars.Add(car);
        Assert.Contains("licence", FuelService.TripBlocker(save));
        save.Driving.HasLicence = true;
        Assert.Contains("insured", FuelService.TripBlocker(save));
        Assert.True(InsuranceService.Buy(save, InsuranceService.PlanOf("auto_liability")!).Ok);
        Assert.Null(FuelService.TripBlocker(save));

        var traffic = TJunction();
        var s = new DriveSession(traffic, save, DriveMode.Trip, traffic.AddPlayerCar(null, 2.4f, 0, 1, 5), 0);
        s.SetTargetMph(20);
        Drive(traffic, s, () => false);
        Assert.StartsWith("You ran out of fuel", s.EndReason);
        Assert.Contains("empty", FuelService.TripBlocker(save));
        Assert.False(FuelService.TripAvailability(save).Available);
    }
}

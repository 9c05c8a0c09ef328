/*
 * Checks that the clock scale multiplies the fast scale by the bus factor, that slowing to normal
 * succeeds once and fails while paused, and that reset returns the scale to 1.
 */
using WelneLia.Core.Time;
using Xunit;

namespace WelneLia.Tests;

public class TimeControlTests
{
    [Fact]
    public void ClockScaleFollowsSpeedAndBusTrip()
    {
        try
        {
            TimeControl.Set(TimeSpeed.Fast);
            TimeControl.OnBusTrip = true;
            Assert.Equal(TimeControl.FastScale * TimeControl.BusClockFactor, TimeControl.ClockScale, 6);

            Assert.True(TimeControl.SlowToNormal());
            Assert.False(TimeControl.SlowToNormal());
            TimeControl.TogglePause();
            Assert.True(TimeControl.IsPaused);
            Assert.False(TimeControl.SlowToNormal());
        }
        finally
        {
            TimeControl.Reset();
        }
        Assert.Equal(1, TimeControl.ClockScale);
    }
}

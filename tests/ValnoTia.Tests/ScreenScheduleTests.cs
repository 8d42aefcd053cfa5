using Xunit;

namespace ValnoTia.Tests;

public class ScreenScheduleTests
{
    private static readonly DateTime Monday = new(2026, 10, 19);

    [Fact]
    public void WeekdaysAreBusinessHoursFromSixUntilEighteen()
    {
        for (int day = 0; day < 5; day++)
        {
            DateTime date = Monday.AddDays(day);
            Assert.False(ScreenSchedule.IsBusinessHours(date.AddHours(6).AddTicks(-1)));
            Assert.True(ScreenSchedule.IsBusinessHours(date.AddHours(6)));
            Assert.True(ScreenSchedule.IsBusinessHours(date.AddHours(18).AddTicks(-1)));
            Assert.False(ScreenSchedule.IsBusinessHours(date.AddHours(18)));
        }
    }

    [Fact]
    public void TheWeekendIsNeverBusinessHours()
    {
        for (int hour = 0; hour < 48; hour++)
            Assert.False(ScreenSchedule.IsBusinessHours(Monday.AddDays(5).AddHours(hour)));
    }
}

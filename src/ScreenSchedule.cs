namespace ValnoTia;

/// <summary>When mouse movement may dismiss the animation: weekdays from 6:00 up to 18:00 local time.</summary>
internal static class ScreenSchedule
{
    internal static bool IsBusinessHours(DateTime local)
        => local.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && local.Hour is >= 6 and < 18;
}

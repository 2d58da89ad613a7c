/*
 * Retention choices with DoNotSave as the default 0; OneWeek equals SevenDays and OneMonth equals
 * OneCalendarMonth.
 */
namespace Mivatro.Application;

public enum HistoryRetentionPolicy
{
    DoNotSave,
    TwentyFourHours,
    SevenDays,
    OneCalendarMonth,
    Forever,
    Never = DoNotSave,
    OneWeek = SevenDays,
    OneMonth = OneCalendarMonth,
    NeverExpire = Forever,
    Nothing = DoNotSave,
    NeverDelete = DoNotSave
}

/*
 * Date helpers for schedule evaluation. They widen a date range to whole weeks around a schedule
 * entry's weekdays, test a date against calculated calendar dates, and map holidays and the two
 * days before them to substitute weekdays according to a device's DayRule. They also decide
 * whether a moment lies in the first or second half of a night running from sunset to the next
 * sunrise. The list overloads of the night-half checks look up the sun events for the previous,
 * current and next day, then call the set overloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;


namespace WelreRel.Server.BusinessAccess.Utils
{
    public static class CalendarUtils
    {
        #region Methods

        /// <summary>
        /// Moves a range start back so it covers the entry's earlier weekdays. For example, a
        /// Wednesday with days {Monday, Friday} steps back to Monday, then two more days to
        /// Saturday, and Saturday at midnight is returned.
        /// </summary>
        [Pure]
        public static DateTime GetSuitableFromDate(
            ref ScheduleEntry entry,
            DateTime fromDate)
        {
            // With an empty day set, fromDate is returned as given, time of day included.
            if (entry.DaysOfWeek.Count == 0)
                return fromDate;

            if (entry.DaysOfWeek.Contains(DayOfWeek.Saturday) || entry.DaysOfWeek.Contains(DayOfWeek.Sunday))
            {
                // A weekend day in the set shifts the start back exactly one week, keeping the
                // time of day.
                return fromDate.AddDays(-7);
            }

            // Should be a Friday, then.
            while (!entry.DaysOfWeek.Contains(fromDate.DayOfWeek))
            {
                // Ends within six steps, because the set holds at least one weekday here.
                fromDate = fromDate.AddDays(-1);
            }
            fromDate = fromDate.AddDays(-2);

            return fromDate.Date;
        }

        /// <summary>
        /// Mirrors GetSuitableFromDate forward. For example, a Wednesday with days {Monday, Friday}
        /// steps to Friday, adds two days to Sunday and returns Sunday 23:59:59.999.
        /// </summary>
        [Pure]
        public static DateTime GetSuitableToDate(
            ref ScheduleEntry entry,
            DateTime toDate)
        {
            if (entry.DaysOfWeek.Count == 0)
                return toDate;

            if (entry.DaysOfWeek.Contains(DayOfWeek.Saturday) || entry.DaysOfWeek.Contains(DayOfWeek.Sunday))
            {
                return toDate.AddDays(7);
            }

            // Should be a Monday, then.
            while (!entry.DaysOfWeek.Contains(toDate.DayOfWeek))
            {
                toDate = toDate.AddDays(1);
            }
            toDate = toDate.AddDays(2);

            // Returns the last millisecond of the day, so the range includes that whole day.
            return toDate.Date.AddDays(1).AddMilliseconds(-1);
        }

        /// <summary>
        /// Compares the date part of the input against each entry's Date; an empty array yields
        /// false.
        /// </summary>
        [Pure]
        public static Boolean DateIsDefinedDate(
            DateTime date,
            CalendarDate[] calculatedDates)
        {
            DateTime bareDate = date.Date;
            for (int index = 0; index < calculatedDates.Length; index++)
            {
                if (calculatedDates[index].Date.Equals(bareDate))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a date to the weekday used for scheduling. For example, with a holiday on Thursday
        /// and TreatHolidayAsSunday, Tuesday maps to Friday, Wednesday to Saturday and Thursday to
        /// Sunday. Under TreatHolidayAsSaturday the same dates map to Friday, Friday and Saturday.
        /// </summary>
        [Pure]
        public static DayOfWeek GetAdaptedDayOfWeek(
            Device dev,
            DateTime date,
            CalendarDate[] calculatedDates)
        {
            DateTime bareDate = date.Date;

            // Under the Normal rule, calendar entries are never consulted.
            if (dev.DayRule == DayRule.Normal)
                return date.DayOfWeek;

            // Array order matters: the first entry that is on the date, or one or two days after
            // it, and returns decides the result.
            for (int index = 0; index < calculatedDates.Length; index++)
            {
                if(calculatedDates[index].Date.Equals(bareDate))
                {
                    switch(calculatedDates[index].TypeOfDay)
                    {
                        case TypeOfDay.Holiday:
                            if (dev.DayRule == DayRule.TreatHolidayAsSaturday)
                                return DayOfWeek.Saturday;
                            if (dev.DayRule == DayRule.TreatHolidayAsSunday)
                                return DayOfWeek.Sunday;
                            // Under any other rule a holiday does not decide, so the scan
                            // continues with the next entry.
                            break;
                        case TypeOfDay.Weekday:
                            // A Weekday entry ends the scan at once, even if a later entry would
                            // match.
                            return date.DayOfWeek;
                        default:
                            // Any other TypeOfDay is logged and raised as ArgumentException.
                            string exc = string.Format("Invalid type of day, {0}.", calculatedDates[index].TypeOfDay);
                            LogHelper.Logger.LogError("BusinessAccess - Calculations", exc);
                            throw new ArgumentException(exc);
                    }
                }else if(calculatedDates[index].Date.AddDays(-1).Equals(bareDate))
                {
                    switch (calculatedDates[index].TypeOfDay)
                    {
                        case TypeOfDay.Holiday:
                            if (dev.DayRule == DayRule.TreatHolidayAsSaturday)
                                return DayOfWeek.Friday;
                            if (dev.DayRule == DayRule.TreatHolidayAsSunday)
                                return DayOfWeek.Saturday;
                            break;
                        case TypeOfDay.Weekday:
                            return date.DayOfWeek;
                        default:
                            string exc = string.Format("Invalid type of day, {0}.", calculatedDates[index].TypeOfDay);
                            LogHelper.Logger.LogError("BusinessAccess - Calculations", exc);
                            throw new ArgumentException(exc);
                    }
                }else if(calculatedDates[index].Date.AddDays(-2).Equals(bareDate))
                {
                    switch (calculatedDates[index].TypeOfDay)
                    {
                        case TypeOfDay.Holiday:
                            if (dev.DayRule == DayRule.TreatHolidayAsSaturday)
                                return DayOfWeek.Friday;
                            if (dev.DayRule == DayRule.TreatHolidayAsSunday)
                                return DayOfWeek.Friday;
                            break;
                        case TypeOfDay.Weekday:
                            return date.DayOfWeek;
                        default:
                            string exc = string.Format("Invalid type of day, {0}.", calculatedDates[index].TypeOfDay);
                            LogHelper.Logger.LogError("BusinessAccess - Calculations", exc);
                            throw new ArgumentException(exc);
                    }
                }
            }
            return date.DayOfWeek;
        }

        /// <summary>
        /// SingleOrDefault throws if two sets share a date. A missing day yields the type's default
        /// value.
        /// </summary>
        [Pure]
        public static Boolean TimeIsInFirstHalfOfNight(
            DateTime d,
            ref List<SunEventSet> sunEvts)
        {
            SunEventSet curSet = (sunEvts.SingleOrDefault(evt => evt.Date.Equals(d.Date)));
            SunEventSet prevSet = (sunEvts.SingleOrDefault(evt => evt.Date.Equals(d.Date.AddDays(-1))));
            SunEventSet nextSet = (sunEvts.SingleOrDefault(evt => evt.Date.Equals(d.Date.AddDays(1))));
            return TimeIsInFirstHalfOfNight(d, curSet, prevSet, nextSet);
        }

        /// <summary>
        /// The night runs from a sunset to the next sunrise, and a moment counts as first half when
        /// the time since that sunset is under half the night. For example, sunset 20:00 and
        /// sunrise 06:00 give a 10 h night; 00:30 is 4.5 h in and returns true, while 01:00 is 5 h
        /// in and returns false.
        /// </summary>
        [Pure]
        public static Boolean TimeIsInFirstHalfOfNight(
            DateTime d,
            SunEventSet curSet,
            SunEventSet prevSet,
            SunEventSet nextSet)
        {
            // Before or at today's sunrise the night began at yesterday's sunset; at or after
            // today's sunset it ends at tomorrow's sunrise. If both hold, the first branch wins.
            Boolean dateIsInSameDayAsSunrise = d.CompareTo(curSet.Sunrise) <= 0;
            Boolean dateIsInSameDayAsSunset = d.CompareTo(curSet.Sunset) >= 0;

            if (dateIsInSameDayAsSunrise)
            {
                TimeSpan nightLength = TimeSpan.FromTicks(curSet.Sunrise.Ticks - prevSet.Sunset.Ticks);
                long halfNightTicks = nightLength.Ticks / 2;
                long ticksBeforeHalfNight = d.Ticks - prevSet.Sunset.Ticks;
                return ticksBeforeHalfNight < halfNightTicks;
            }

            if (dateIsInSameDayAsSunset)
            {
                TimeSpan nightLength = TimeSpan.FromTicks(nextSet.Sunrise.Ticks - curSet.Sunset.Ticks);
                long halfNightTicks = nightLength.Ticks / 2;
                long ticksBeforeHalfNight = d.Ticks - curSet.Sunset.Ticks;
                return ticksBeforeHalfNight < halfNightTicks;
            }
           
            // A moment strictly between sunrise and sunset lies in no night and is rejected.
            string exc = string.Format("Could not calculate TimeIsInFirstHalfOfNight for date {0}.", d.ToString());
            LogHelper.Logger.LogError("BusinessAccess - Schedules", exc);
            throw new ArgumentException(exc);
        }

        [Pure]
        public static Boolean TimeIsInSecondHalfOfNight(
            DateTime d,
            ref List<SunEventSet> sunEvts)
        {
            SunEventSet curSet = (sunEvts.SingleOrDefault(evt => evt.Date.Equals(d.Date)));
            SunEventSet prevSet = (sunEvts.SingleOrDefault(evt => evt.Date.Equals(d.Date.AddDays(-1))));
            SunEventSet nextSet = (sunEvts.SingleOrDefault(evt => evt.Date.Equals(d.Date.AddDays(1))));
            return TimeIsInSecondHalfOfNight(d, curSet, prevSet, nextSet);
        }

        /// <summary>
        /// Uses the same branches as TimeIsInFirstHalfOfNight with &gt;= instead of &lt;, so for
        /// any input exactly one of the two returns true or both throw. At the exact sunrise the
        /// elapsed time equals the whole night, so the result is true.
        /// </summary>
        [Pure]
        public static Boolean TimeIsInSecondHalfOfNight(
            DateTime d,
            SunEventSet curSet,
            SunEventSet prevSet,
            SunEventSet nextSet)
        {
            Boolean dateIsInSameDayAsSunrise = d.CompareTo(curSet.Sunrise) <= 0;
            Boolean dateIsInSameDayAsSunset = d.CompareTo(curSet.Sunset) >= 0;

            if (dateIsInSameDayAsSunrise)
            {
                TimeSpan nightLength = TimeSpan.FromTicks(curSet.Sunrise.Ticks - prevSet.Sunset.Ticks);
                long halfNightTicks = nightLength.Ticks / 2;
                long ticksBeforeHalfNight = d.Ticks - prevSet.Sunset.Ticks;
                return ticksBeforeHalfNight >= halfNightTicks;
            }

            if (dateIsInSameDayAsSunset)
            {
                TimeSpan nightLength = TimeSpan.FromTicks(nextSet.Sunrise.Ticks - curSet.Sunset.Ticks);
                long halfNightTicks = nightLength.Ticks / 2;
                long ticksBeforeHalfNight = d.Ticks - curSet.Sunset.Ticks;
                return ticksBeforeHalfNight >= halfNightTicks;
            }
            
            string exc = string.Format("Could not calculate TimeIsInSecondHalfOfNight for date {0}.", d);
            LogHelper.Logger.LogError("BusinessAccess - Schedules", exc);
            throw new ArgumentException(exc);

        }

        #endregion
    }
}

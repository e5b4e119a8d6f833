/*
 * Turns calendar date definitions into concrete CalendarDate values within an inclusive date
 * range. A static definition gives one date from its own year, month and day. A recurring
 * definition gives one date for each year from the range's first year to its last, but only where
 * that day exists in the month. The combined list is sorted, cut to the range, and passed through
 * CalendarDateComparer to drop duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WelreRel.Common.Entities;

namespace WelreRel.Common.Engines
{
    public sealed class DateEngine
    {
        /// <summary>
        /// For a specific time span, will return the dates as calendar date objects.
        /// </summary>
        public CalendarDate[] ConstructCalendarDatesByTimePeriod(ref CalendarDateDefinition[] definitions, DateTime fromDate, DateTime toDate)
        {
            // A null definition array gives an empty result instead of throwing.
            if (definitions == null) return new CalendarDate[] { };

            //First add all static dates that fall within the boundaries provided.
            IEnumerable<CalendarDate> staticDates = definitions.Where(d => d.IsStaticDate).Select(
                d =>
                    new CalendarDate
                    {
                        ID = d.ID,
                        IsLightweight = false,
                        TypeOfDay = d.TypeOfDay,
                        Date = new DateTime(d.Year.Value, d.Month.Value, d.Day)
                    });

            // Static dates are built whatever the range and are removed by the final filter. Their
            // Year and Month must be set, because .Value throws on an empty nullable.
            List<CalendarDate> dates = new List<CalendarDate>(staticDates);

            for (int year = fromDate.Year; year <= toDate.Year; year++)
            {
                // Recurring definitions with no Month are skipped. For example, day 29 of month 2
                // only yields a date in leap years.
                IEnumerable<CalendarDate> datesForYear = definitions.Where(d => !d.IsStaticDate && d.Month.HasValue && d.Day <= DateTime.DaysInMonth(year, d.Month.Value)).Select(
                    d =>
                        new CalendarDate
                        {
                            ID = d.ID,
                            IsLightweight = false,
                            TypeOfDay = d.TypeOfDay,
                            Date = new DateTime(year, d.Month.Value, d.Day)
                        });

                dates.AddRange(datesForYear);
            }

            // The sort key is the date as text in the Swedish culture's general format, followed
            // by '_' and the ID. The range test is inclusive. Built dates fall at midnight, so a
            // fromDate with a time of day leaves out its own day.
            IEnumerable<CalendarDate> retVal = dates.OrderBy(date => (date.Date.ToString("G", System.Globalization.CultureInfo.CreateSpecificCulture("sv-se")) + "_" + date.ID.ToString())).Where(date => date.Date >= fromDate && date.Date <= toDate);
            var noDuplicates = retVal.Distinct(new CalendarDateComparer());

            return noDuplicates.ToArray();
        }
    }
}

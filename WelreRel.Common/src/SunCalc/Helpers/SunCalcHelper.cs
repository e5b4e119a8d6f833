/*
 * Answers whether the sun is up at a given moment, and finds the previous or next sunrise or
 * sunset, from per-day SunEventSet records. Each record comes from GetSunEventSetByDate, which
 * asks SunTimes.Instance for one day's times and flags; callers pass a list of such records, which
 * GetSunEventsCoveringPeriod can build. The four Prev/Next searches check the start day first,
 * then walk the cached days in date order, then compute up to 365 further days one at a time,
 * appending computed days the list lacks. Offsets are minutes added to sunrise or sunset before
 * any comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.SunCalc.Engines;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.SunCalc.Helpers
{
    public static class SunCalcHelper
    {
        #region Methods
        /// <summary>
        /// Looks up the cached record whose Date equals the calendar day of date, then hands it to
        /// the SunEventSet overload. The list needs exactly one record per day: no record gives
        /// ArgumentException, and two records for the same day make SingleOrDefault throw
        /// InvalidOperationException.
        /// </summary>
        public static bool SunIsUp(System.DateTime date, CoordinateSet coordinates, ref List<SunEventSet> precalculatedEvents, int sunriseOffset, int sunsetOffset)
        {
            SunEventSet curSunEvt;
            curSunEvt = precalculatedEvents.SingleOrDefault(delegate(SunEventSet e) { return e.Date == date.Date; });
            if (curSunEvt == null)
            {
                throw new ArgumentException("List with precalculated events does not contain date to calculate sunrise for.");
            }
            return SunIsUp(date, coordinates, curSunEvt, sunriseOffset, sunsetOffset);
        }

        /// <summary>
        /// Answers from the cached IsSunUpAllDay flag of date's day alone, with the same
        /// one-record-per-day lookup rule as SunIsUp.
        /// </summary>
        public static bool SunIsUpAllDay(System.DateTime date, int sunriseOffset, int sunsetOffset, ref List<SunEventSet> precalculatedEvents)
        {
            SunEventSet curSunEvt = precalculatedEvents.SingleOrDefault(delegate(SunEventSet e) { return e.Date == date.Date; });
            if (curSunEvt == null)
            {
                throw new ArgumentException("List with precalculated events does not contain date to calculate sunrise for.");
            }
            return curSunEvt.IsSunUpAllDay;
        }

        /// <summary>
        /// Returns the cached IsSunDownAllDay flag. With any nonzero offset it also reports true
        /// when the shifted sunrise falls after the shifted sunset on a day whose unshifted sunset
        /// follows its sunrise.
        /// </summary>
        public static bool SunIsDownAllDay(System.DateTime date, int sunriseOffset, int sunsetOffset, ref List<SunEventSet> precalculatedEvents)
        {
            SunEventSet curSunEvt = precalculatedEvents.SingleOrDefault(delegate(SunEventSet e) { return e.Date == date.Date; });
            if (curSunEvt == null)
            {
                throw new ArgumentException("List with precalculated events does not contain date to calculate sunrise for.");
            }
            if (sunriseOffset == 0 && sunsetOffset == 0)
            {
                return curSunEvt.IsSunDownAllDay;
            }
            // A difference in ticks. Example: sunrise 10:00 with +90, sunset 11:00 with -60 gives
            // 11:30 against 10:00, a negative span, so offsets make a short day vanish.
            long offsetDayLengthTicks = (curSunEvt.Sunset.AddMinutes(sunsetOffset).Ticks - curSunEvt.Sunrise.AddMinutes(sunriseOffset).Ticks);
            if (offsetDayLengthTicks < 0)
            {
                // The unshifted length guards the rule: if the raw sunset already comes before the
                // raw sunrise, the negative shifted span comes from that order rather than from
                // the offsets, so the cached flag decides.
                long dayLengthTicks = (curSunEvt.Sunset.Ticks - curSunEvt.Sunrise.Ticks);
                if (offsetDayLengthTicks < 0 && dayLengthTicks > 0)
                {
                    return true;
                }
            }
            return curSunEvt.IsSunDownAllDay;
        }

        /// <summary>
        /// The moment must fall on eventSet's own calendar day, or ArgumentException is thrown.
        /// Days with both events are handled first, then the all-day flags, then days with a single
        /// event. A record that matches none of these throws, and SuccessCalculating chooses the
        /// exception type.
        /// </summary>
        public static bool SunIsUp(System.DateTime date, CoordinateSet coordinates, SunEventSet eventSet, int sunriseOffset, int sunsetOffset)
        {
            if (!date.Date.Equals(eventSet.Date))
            {
                String errMsg = String.Format("Not the same date in the supplied date object as the date in the Sun Event object. {0}, {1}.", date.ToString(), eventSet.Date.ToString());
                throw new ArgumentException(errMsg);
            }
            if (eventSet.IsSunrise && eventSet.IsSunset)
            {
                //Sunset before Sunrise?
                if (eventSet.Sunset.AddMinutes(sunsetOffset).CompareTo(eventSet.Sunrise.AddMinutes(sunriseOffset)) <= 0)
                {
                    // When the shifted sunset is at or before the shifted sunrise, daylight runs
                    // from sunrise onward. The next day is computed fresh, not taken from any
                    // cache, and it bounds the range at its shifted sunset when it reports a
                    // sunrise. Example: with sunrise 04:00 and sunset 01:30 on one day, 03:00 is
                    // outside and 05:00 is inside, since tomorrow's sunset lies beyond every
                    // moment of today.
                    SunEventSet nextDaySunEvent = GetSunEventSetByDate(coordinates, eventSet.Date.AddDays(1));
                    if (nextDaySunEvent.IsSunrise)
                    {
                        return date.CompareTo(eventSet.Sunrise.AddMinutes(sunriseOffset)) >= 0 && date.CompareTo(nextDaySunEvent.Sunset.AddMinutes(sunsetOffset)) <= 0;
                    }

                    return date.CompareTo(eventSet.Sunrise.AddMinutes(sunriseOffset)) >= 0;
                }

                // The normal order uses strict bounds, so the exact shifted sunrise and the exact
                // shifted sunset both count as down. Example: sunrise 06:00 with +30 and sunset
                // 18:00 with -15 give 06:30 and 17:45; 06:30 returns false and 12:00 returns true.
                return date.CompareTo(eventSet.Sunrise.AddMinutes(sunriseOffset)) > 0 && date.CompareTo(eventSet.Sunset.AddMinutes(sunsetOffset)) < 0;
            }

            // The all-day flags are checked only when the day lacks a sunrise or a sunset.
            if (eventSet.IsSunUpAllDay)
            {
                return true;
            }
            if (eventSet.IsSunDownAllDay)
            {
                return false;
            }

            // With only a sunrise, the sun counts as up from the shifted sunrise, inclusive, to
            // the end of the day.
            if (eventSet.IsSunrise && !eventSet.IsSunset)
            {
                return date.CompareTo(eventSet.Sunrise.AddMinutes(sunriseOffset)) >= 0;
            }
            // With only a sunset, the sun counts as up from the start of the day until the shifted
            // sunset, inclusive.
            if (eventSet.IsSunset && !eventSet.IsSunrise)
            {
                return date.CompareTo(eventSet.Sunset.AddMinutes(sunsetOffset)) <= 0;
            }
            if (eventSet == null)
            {
                throw new ArgumentException("SunEventSet is null.");
            }
            // Reached only when no flag combination matched. A failed calculation is reported as a
            // time zone and longitude mismatch, while a reported success with these flags raises
            // InvalidOperationException below; both messages carry every input and flag.
            if (!eventSet.SuccessCalculating)
            {
                String exMsg = String.Format("Cannot calculate if sun is up for specific date. Calculation parameters are Date: {0}, SunriseOffset: {1}, SunsetOffset: {2}, IsSunrise: {3}, IsSunset: {4}, IsSunUpAllDay: {5}, SuccessCalculating: {6}, Sunrise: {7}, Sunset: {8}, SunEventDate: {9}", date.ToString(), sunriseOffset, sunsetOffset, eventSet.IsSunrise, eventSet.IsSunset, eventSet.IsSunUpAllDay, eventSet.SuccessCalculating, eventSet.Sunrise, eventSet.Sunset, eventSet.Date);
                throw new TimeZoneAndLongitudeIncompatibleException(exMsg);
            }
            String resDataInvalidExMsg = String.Format("Result indicated success but data is invalid. Cannot calculate if sun is up for specific date. Calculation parameters are Date: {0}, SunriseOffset: {1}, SunsetOffset: {2}, IsSunrise: {3}, IsSunset: {4}, IsSunUpAllDay: {5}, SuccessCalculating: {6}, Sunrise: {7}, Sunset: {8}, SunEventDate: {9}", date.ToString(), sunriseOffset, sunsetOffset, eventSet.IsSunrise, eventSet.IsSunset, eventSet.IsSunUpAllDay, eventSet.SuccessCalculating, eventSet.Sunrise, eventSet.Sunset, eventSet.Date);
            throw new InvalidOperationException(resDataInvalidExMsg);
        }

        /// <summary>
        /// Returns the latest shifted sunrise strictly before startPosition. The start day comes
        /// from the list or, when absent, is computed without being added, and its Sunrise is used
        /// without checking its flags. Earlier cached days are then tried newest first, skipping
        /// all-day days and days without a sunrise, before a fresh computation walks backwards.
        /// </summary>
        public static DateTime GetPrevSunrise(System.DateTime startPosition, CoordinateSet coordinates, ref List<SunEventSet> precalculatedEvts, int sunriseOffset, int sunsetOffset)
        {
            SunEventSet curEvtSet = precalculatedEvts.SingleOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(startPosition.Date); });
            if (curEvtSet == null)
            {
                curEvtSet = GetSunEventSetByDate(coordinates, startPosition);
            }
            if (sunriseOffset != 0)
            {
                if (curEvtSet.Sunrise.AddMinutes(sunriseOffset).CompareTo(startPosition) < 0)
                {
                    return curEvtSet.Sunrise.AddMinutes(sunriseOffset);
                }
            }
            else
            {
                if (curEvtSet.Sunrise.CompareTo(startPosition) < 0)
                {
                    return curEvtSet.Sunrise;
                }
            }

            // The query runs lazily over precalculatedEvts. The list is only added to after this
            // enumeration ends, because a List changed during enumeration makes MoveNext throw.
            IEnumerator<SunEventSet> sortedEvtsEnum = precalculatedEvts.OrderByDescending(delegate(SunEventSet evt) { return evt.Date; }).Where(delegate(SunEventSet evt) { return evt.Date.CompareTo(startPosition.Date) < 0; }).GetEnumerator();
            // If no earlier cached day exists, the backward walk begins from the day before the
            // start date.
            DateTime curDate = startPosition.Date.AddDays(-1);
            while (sortedEvtsEnum.MoveNext())
            {
                // curDate ends on the oldest cached day examined, so the computed walk restarts on
                // that day; it is recomputed but not added again, because the FirstOrDefault check
                // finds it.
                curDate = sortedEvtsEnum.Current.Date;
                if (sunriseOffset != 0)
                {
                    if (!sortedEvtsEnum.Current.IsSunUpAllDay && !sortedEvtsEnum.Current.IsSunDownAllDay && sortedEvtsEnum.Current.IsSunrise)
                    {
                        return sortedEvtsEnum.Current.Sunrise.AddMinutes(sunriseOffset);
                    }
                }
                else
                {
                    if (!sortedEvtsEnum.Current.IsSunUpAllDay && !sortedEvtsEnum.Current.IsSunDownAllDay && sortedEvtsEnum.Current.IsSunrise)
                    {
                        return sortedEvtsEnum.Current.Sunrise;
                    }
                }
            }
            //Calculate maximum of a years time before giving up.
            for (int count = 0; count < 365; count++)
            {
                // Each day is recomputed even if it is cached, and appended only when no record
                // with that date exists, which keeps the one-record-per-day rule the
                // SingleOrDefault lookups depend on. After 365 days with no usable sunrise, the
                // method throws.
                SunEventSet evtSet = GetSunEventSetByDate(coordinates, curDate);
                curEvtSet = precalculatedEvts.FirstOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(curDate); });
                if (curEvtSet == null)
                {
                    precalculatedEvts.Add(evtSet);
                }
                if (!evtSet.IsSunUpAllDay && !evtSet.IsSunDownAllDay && evtSet.IsSunrise)
                {
                    if (sunriseOffset != 0)
                    {
                        return evtSet.Sunrise.AddMinutes(sunriseOffset);
                    }
                    return evtSet.Sunrise;
                }
                curDate = curDate.AddDays(-1);
            }

            throw new InvalidOperationException("Could not get next sunrise. Didn't find a valid sunrise in a years time for current coordinates.");
        }

        /// <summary>
        /// Mirror of GetPrevSunrise that looks forward: it returns the earliest shifted sunrise
        /// strictly after startPosition. Later cached days are tested on IsSunrise only, without
        /// the all-day checks the backward search applies.
        /// </summary>
        public static DateTime GetNextSunrise(System.DateTime startPosition, CoordinateSet coordinates, ref List<SunEventSet> precalculatedEvts, int sunriseOffset, int sunsetOffset)
        {
            SunEventSet curEvtSet = precalculatedEvts.SingleOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(startPosition.Date); });
            if (curEvtSet == null)
            {
                curEvtSet = GetSunEventSetByDate(coordinates, startPosition);
            }
            if (sunriseOffset != 0)
            {
                if (curEvtSet.Sunrise.AddMinutes(sunriseOffset).CompareTo(startPosition) > 0)
                {
                    return curEvtSet.Sunrise.AddMinutes(sunriseOffset);
                }
            }
            else
            {
                if (curEvtSet.Sunrise.CompareTo(startPosition) > 0)
                {
                    return curEvtSet.Sunrise;
                }
            }

            // Selects cached days from the day after startPosition onwards in ascending order,
            // evaluated lazily like the backward search.
            IEnumerator<SunEventSet> sortedEvtsEnum = precalculatedEvts.OrderBy(delegate(SunEventSet evt) { return evt.Date; }).Where(delegate(SunEventSet evt) { return evt.Date.CompareTo(startPosition.Date.AddDays(1)) >= 0; }).GetEnumerator();
            DateTime curDate = startPosition.Date;

            bool hasLaterEvents = false;
            while (sortedEvtsEnum.MoveNext())
            {
                hasLaterEvents = true;
                curDate = sortedEvtsEnum.Current.Date;
                if (sortedEvtsEnum.Current.IsSunrise)
                {
                    if (sunriseOffset != 0)
                    {
                        return sortedEvtsEnum.Current.Sunrise.AddMinutes(sunriseOffset);
                    }
                    return sortedEvtsEnum.Current.Sunrise;
                }
            }
            // With no later cached days, the walk starts on the day after startPosition; otherwise
            // it resumes on the last cached day visited. Example: a start on day D with cached
            // days D+1 and D+2 both lacking sunrises restarts at D+2, recomputes it without adding
            // it again, then tries D+3.
            if (!hasLaterEvents)
                curDate = curDate.AddDays(1);
            //Calculate maximum of a years time before giving up.
            for (int count = 0; count < 365; count++)
            {
                SunEventSet evtSet = GetSunEventSetByDate(coordinates, curDate);
                curEvtSet = precalculatedEvts.FirstOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(curDate); });
                if (curEvtSet == null)
                {
                    precalculatedEvts.Add(evtSet);
                }
                if (evtSet.IsSunrise)
                {
                    if (sunriseOffset != 0)
                    {
                        return evtSet.Sunrise.AddMinutes(sunriseOffset);
                    }
                    return evtSet.Sunrise;
                }
                curDate = curDate.AddDays(1);
            }

            throw new InvalidOperationException("Could not get next sunrise. Didn't find a valid sunrise in a years time for current coordinates.");
        }

        /// <summary>
        /// Returns the earliest shifted sunset strictly after startPosition, following
        /// GetNextSunrise's steps with IsSunset and the sunset offset; the start day's Sunset is
        /// used without checking its flags.
        /// </summary>
        public static DateTime GetNextSunset(System.DateTime startPosition, CoordinateSet coordinates, ref List<SunEventSet> precalculatedEvts, int sunriseOffset, int sunsetOffset)
        {
            SunEventSet curEvtSet = precalculatedEvts.SingleOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(startPosition.Date); });
            if (curEvtSet == null)
            {
                curEvtSet = GetSunEventSetByDate(coordinates, startPosition);
            }
            if (sunsetOffset != 0)
            {
                if (curEvtSet.Sunset.AddMinutes(sunsetOffset).CompareTo(startPosition) > 0)
                {
                    return curEvtSet.Sunset.AddMinutes(sunsetOffset);
                }
            }
            else
            {
                if (curEvtSet.Sunset.CompareTo(startPosition) > 0)
                {
                    return curEvtSet.Sunset;
                }
            }

            IEnumerator<SunEventSet> sortedEvtsEnum = precalculatedEvts.OrderBy(delegate(SunEventSet evt) { return evt.Date; }).Where(delegate(SunEventSet evt) { return evt.Date.CompareTo(startPosition.Date.AddDays(1)) >= 0; }).GetEnumerator();
            // When no later day is cached the walk begins with the day after the start date.
            DateTime curDate = startPosition.Date.AddDays(1);
            while (sortedEvtsEnum.MoveNext())
            {
                curDate = sortedEvtsEnum.Current.Date;
                if (sortedEvtsEnum.Current.IsSunset)
                {
                    if (sunsetOffset != 0)
                    {
                        return sortedEvtsEnum.Current.Sunset.AddMinutes(sunsetOffset);
                    }
                    return sortedEvtsEnum.Current.Sunset;
                }
            }
            //Calculate maximum of a years time before giving up.
            for (int count = 0; count < 365; count++)
            {
                // As in the other searches, the first computed day can be the last cached day
                // visited; it is recomputed but not appended twice.
                SunEventSet evtSet = GetSunEventSetByDate(coordinates, curDate);
                curEvtSet = precalculatedEvts.FirstOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(curDate); });
                if (curEvtSet == null)
                {
                    precalculatedEvts.Add(evtSet);
                }
                if (evtSet.IsSunset)
                {
                    if (sunsetOffset != 0)
                    {
                        return evtSet.Sunset.AddMinutes(sunsetOffset);
                    }
                    return evtSet.Sunset;
                }
                curDate = curDate.AddDays(1);
            }

            throw new InvalidOperationException("Could not get next sunrise. Didn't find a valid sunrise in a years time for current coordinates.");
        }

        /// <summary>
        /// Returns the latest shifted sunset strictly before startPosition. It tries the start day
        /// first, then earlier cached days newest first tested on IsSunset only, then up to 365
        /// computed days walking backwards.
        /// </summary>
        public static DateTime GetPrevSunset(System.DateTime startPosition, CoordinateSet coordinates, ref List<SunEventSet> precalculatedEvts, int sunriseOffset, int sunsetOffset)
        {
            SunEventSet curEvtSet = precalculatedEvts.SingleOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(startPosition.Date); });
            if (curEvtSet == null)
            {
                curEvtSet = GetSunEventSetByDate(coordinates, startPosition);
            }
            if (sunsetOffset != 0)
            {
                if (curEvtSet.Sunset.AddMinutes(sunsetOffset).CompareTo(startPosition) < 0)
                {
                    return curEvtSet.Sunset.AddMinutes(sunsetOffset);
                }
            }
            else
            {
                if (curEvtSet.Sunset.CompareTo(startPosition) < 0)
                {
                    return curEvtSet.Sunset;
                }
            }

            IEnumerator<SunEventSet> sortedEvtsEnum = precalculatedEvts.OrderByDescending(delegate(SunEventSet evt) { return evt.Date; }).Where(delegate(SunEventSet evt) { return evt.Date.CompareTo(startPosition.Date) < 0; }).GetEnumerator();
            // This starting point is used only when no earlier day is cached; otherwise the walk
            // restarts on the oldest cached day visited.
            DateTime curDate = startPosition.Date.AddDays(-1);
            while (sortedEvtsEnum.MoveNext())
            {
                curDate = sortedEvtsEnum.Current.Date;
                if (sortedEvtsEnum.Current.IsSunset)
                {
                    if (sunsetOffset != 0)
                    {
                        return sortedEvtsEnum.Current.Sunset.AddMinutes(sunsetOffset);
                    }
                    return sortedEvtsEnum.Current.Sunset;
                }
            }
            //Calculate maximum of a years time before giving up.
            for (int count = 0; count < 365; count++)
            {
                SunEventSet evtSet = GetSunEventSetByDate(coordinates, curDate);
                curEvtSet = precalculatedEvts.FirstOrDefault(delegate(SunEventSet evt) { return evt.Date.Equals(curDate); });
                if (curEvtSet == null)
                {
                    precalculatedEvts.Add(evtSet);
                }
                if (evtSet.IsSunset)
                {
                    if (sunsetOffset != 0)
                    {
                        return evtSet.Sunset.AddMinutes(sunsetOffset);
                    }
                    return evtSet.Sunset;
                }
                curDate = curDate.AddDays(-1);
            }

            throw new InvalidOperationException("Could not get next sunrise. Didn't find a valid sunrise in a years time for current coordinates.");
        }

        /// <summary>
        /// Builds one record per calendar day, from the day before fromDate through the day after
        /// toDate. Example: fromDate on day D at 15:00 and toDate on D+2 at 09:00 give records for
        /// D-1 through D+3, five in all. The loop compares .Date, so the times of day do not change
        /// the count.
        /// </summary>
        public static List<SunEventSet> GetSunEventsCoveringPeriod(DateTime fromDate, DateTime toDate, CoordinateSet coordinates)
        { 
            DateTime curDate = fromDate.AddDays(-1);
            DateTime maxDate = toDate.AddDays(1);
            // This is only an initial capacity. For the example above the span is 1.75 days,
            // giving (int)3.75 = 3, and the list grows to hold five.
            List<SunEventSet> result = new List<SunEventSet>((int)(TimeSpan.FromTicks(toDate.Ticks - fromDate.Ticks).TotalDays + 2));
            while (curDate.Date <= maxDate.Date)
            {
                result.Add(GetSunEventSetByDate(coordinates, curDate));
                curDate = curDate.AddDays(1);
            }


            return result;
        }

        /// <summary>
        /// Computes one day's record through SunTimes.Instance. Times start as DateTime.Today and
        /// flags as false, and whatever values the call leaves in these ref variables are stored.
        /// The call's return value becomes SuccessCalculating rather than being thrown on. Date is
        /// stored as date.Date so the day-based lookups above match it, and CivilDawn and CivilDusk
        /// are set to today.
        /// </summary>
        public static SunEventSet GetSunEventSetByDate(CoordinateSet coordinateSet, DateTime date)
        {
            DateTime SunSetTime = DateTime.Today;
            DateTime SunRiseTime = DateTime.Today;
            bool IsSunrise = false;
            bool IsSunset = false;
            bool IsSunUpAllDay = false;
            bool IsSunDownAllDay = false;
            bool successCalculatingSunEvents = SunTimes.Instance.CalculateSunRiseSetTimes(coordinateSet.Latitude, coordinateSet.Longitude, date, ref SunRiseTime, ref SunSetTime, ref IsSunrise, ref IsSunset, ref IsSunDownAllDay, ref IsSunUpAllDay);
            SunEventSet sunSet = new SunEventSet() { CivilDawn = DateTime.Today, CivilDusk = DateTime.Today, IsSunrise = IsSunrise, IsSunset = IsSunset, SuccessCalculating = successCalculatingSunEvents, Sunrise = SunRiseTime, Sunset = SunSetTime, Date = date.Date, IsSunDownAllDay = IsSunDownAllDay, IsSunUpAllDay = IsSunUpAllDay };
            return sunSet;
        }
        #endregion
    }
}

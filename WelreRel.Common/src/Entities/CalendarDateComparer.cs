/*
 * Two CalendarDate entries count as equal when their Date values match, whatever their IDs or
 * TypeOfDay; the hash uses Date too, so both agree.
 */
using System;
using System.Collections.Generic;

namespace WelreRel.Common.Entities
{
    public sealed class CalendarDateComparer : IEqualityComparer<CalendarDate>
    {
        #region Methods
        public bool Equals(CalendarDate cd1, CalendarDate cd2)
        {
            return cd1.Date.Equals(cd2.Date);
        }

        public int GetHashCode(CalendarDate cd)
        {
            return cd.Date.GetHashCode();
        }
        #endregion
    }
}

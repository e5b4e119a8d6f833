/*
 * Describes a calendar day that is either fixed to one year or repeats each year (Year null, Month
 * and Day set). Each definition carries a TypeOfDay and an optional name and is serialized as a
 * data contract. Validate checks whether the stored parts can form a real date. GetDateTime turns
 * the definition into a DateTime for a given year or for the stored year, and ToString renders it
 * as a compact year-month-day key.
 */
using System;
using System.Text;
using System.Linq;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities {
  [DataContract(Name = "CalendarDateDefinition", Namespace = Constants.DCNS_2010_01)]
  public sealed class CalendarDateDefinition : IdentifiableEntity<int> {
    private int? _year = null;
    private int? _month = null;
    /// <summary>
    /// Day defaults to 1, so a definition built with the parameterless constructor that sets only
    /// Month still gives a usable day.
    /// </summary>
    private int _day = 1;

    public CalendarDateDefinition() { }

    /// <summary>
    /// Defines a date that falls on the same day each year.
    /// </summary>
    public CalendarDateDefinition(int month, int day, TypeOfDay type, string name) {
      this.Month = month;
      this.Day = day;
      this.Name = name;
      this.TypeOfDay = type;
    }

    /// <summary>
    /// Setting Year as well makes IsStaticDate true and lets GetDateTime() return a value instead
    /// of null.
    /// </summary>
    public CalendarDateDefinition(int year, int month, int day, TypeOfDay type, string name) {
      this.Year = year;
      this.Month = month;
      this.Day = day;
      this.Name = name;
      this.TypeOfDay = type;
    }

    [DataMember(Order = 2, IsRequired = true, Name = "TypeOfDay")]
    public TypeOfDay TypeOfDay { get; set; }

    [DataMember(Order = 3, IsRequired = false, Name = "Year")]
    public int? Year {
      get { return _year; }
      set { _year = value; }
    }
    [DataMember(Order = 4, IsRequired = false, Name = "Month")]
    public int? Month {
      get { return _month; }
      set { _month = value; }
    }
    [DataMember(Order = 5, IsRequired = true, Name = "Day")]
    public int Day {
      get { return _day; }
      set { _day = value; }
    }
    /// <summary>
    /// The value comes from Year and Month. The setter discards what it receives, so a deserialized
    /// StaticDate is always recomputed.
    /// </summary>
    [DataMember(Order = 6, IsRequired = true, Name = "StaticDate")]
    public bool IsStaticDate {
      get { return _month.HasValue && _year.HasValue; }
      set { /* two-way data binding...*/ }
    }
    [DataMember(Order = 7, IsRequired = false, Name = "Name")]
    public string Name { get; set; }

    /// <summary>
    /// Verifies that it is possible to produce
    /// a valid date from this definition
    /// </summary>
    public bool Validate() {
      bool yearValid =
        !Year.HasValue ||
        (Year >= DateTime.MinValue.Year &&
        Year <= DateTime.MaxValue.Year);

      bool monthValid =
        !Month.HasValue ||
        (Month > 0 &&
        Month <= 13);

      bool dayValid =
        Day > 0 &&
        Day <= 31;

      // Only the DateTime construction below decides the result. A missing year becomes the
      // current year and a missing month becomes 1, so Month 2, Day 29 with no Year passes only
      // when the current year is a leap year.
      int aktYear = Year != null ? (int)Year : DateTime.Now.Year;
      int aktMonth = Month != null ? (int)Month : 1;
      int aktDay = Day;

      DateTime? dt = null;
      try {
        dt = new DateTime(aktYear, aktMonth, aktDay);
      }
      catch {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Uses the year argument, not the stored Year. A null Month with Year set fails the cast and
    /// is rewrapped below, as is an impossible day such as Month 4, Day 31.
    /// </summary>
    public DateTime GetDateTime(int year) {
      if (!Year.HasValue && !Month.HasValue) {
        throw new InvalidOperationException("If this object is to be defined as a \"rolling\" date, the Year property must be null, but the Month property and the Day property must contain valid values. Null values in both Year and Month properties is not allowed.");
      }
      try {
        return new DateTime(year, (int)Month, Day);
      }
      catch (Exception e) {
        throw new InvalidOperationException("This object has not been properly initalized. The properties of the object can not be used to create a specific DateTime object.", e);
      }
    }

    public DateTime? GetDateTime() {
      return Year.HasValue ? GetDateTime(Year.Value) : (DateTime?)null;
    }

    /// <summary>
    /// Missing parts print as YYYY or MM, so Year null, Month 3, Day 5 gives YYYY0305 followed by
    /// the TypeOfDay name in braces.
    /// </summary>
    public override string ToString() {
      StringBuilder sb =
        new StringBuilder(
          Month.HasValue && Year.HasValue ? Year.Value.ToString().Length + 10 : 0);
      sb.Append(Year.HasValue ? Year.Value.ToString().PadLeft(4, '0') : "YYYY");
      sb.Append(Month.HasValue ? Month.Value.ToString().PadLeft(2, '0') : "MM");
      sb.Append(Day.ToString().PadLeft(2, '0'));
      sb.Append(" {");
      sb.Append(TypeOfDay.ToString());
      sb.Append("}");
      return sb.ToString();
    }

  }
}

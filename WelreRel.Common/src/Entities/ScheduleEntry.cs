using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Entities.DeviceTypes;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a CD-Light/UPB device schedule entry
    /// </summary>
    [DataContract(Namespace = "http://WelreRel.Common/Entities/2010/01", Name = "ScheduleEntry")]
    [KnownType(typeof(EntityParameter))]
    public sealed class ScheduleEntry : IdentifiableEntity<Int32>, IEntityParameterContainerHolder
    {
        //Parameter Names
        private const string PARAMETER_NAME__DAYS_OF_WEEK = "DaysOfWeek";
        private const string PARAMETER_NAME__FORCED = "Forced";
        private const string PARAMETER_NAME__DIM_LEVEL = "DimLvl";
        private const string PARAMETER_NAME__DIM_SOFT_TIMESPAN = "DimSoftSpan";
        /// <summary>
        /// Not in the supported list, yet the DimSoftTime property still reads and writes it.
        /// </summary>
        private const string PARAMETER_NAME__DIM_SOFT_STEPS = "DimSoftStep";    //unused by now...

        //list of supported parameters
        private static readonly string[] _supportedParameters = new string[] {
            PARAMETER_NAME__DAYS_OF_WEEK,
            PARAMETER_NAME__FORCED,
            PARAMETER_NAME__DIM_LEVEL,
        };

        /// <summary>
        /// Name of the entry
        /// </summary>
        [DataMember(IsRequired = false, Name = "Name", Order = 2)]
        public String Name { get; set; }

        /// <summary>
        /// Schedule entry execution order
        /// </summary>
        [DataMember(IsRequired = true, Name = "SortNo", Order = 3)]
        public Int32? Index { get; set; }

        /// <summary>
        /// The time the schedule was triggered
        /// </summary>
        [DataMember(IsRequired = false, Name = "TimeTriggered", Order = 4)]
        public DateTime? TimeTriggered { get; set; }

        /// <summary>
        /// List of days of the week 
        /// </summary>
        public List<DayOfWeek> DaysOfWeek
        {
            // Each weekday is stored as a separate parameter named prefix plus day name, e.g.
            // "DaysOfWeekMonday" holding "1" or "0".
            get
            {
                return this.GetDayOfWeekParamValues(PARAMETER_NAME__DAYS_OF_WEEK, new List<DayOfWeek>());
            }
            set
            {
                this.SetDayOfWeekParamValues(PARAMETER_NAME__DAYS_OF_WEEK, value);
            }
        }

        /// <summary>
        /// If true, the entry will execute even if it is overriden
        /// </summary>
        public Boolean Forced
        {
            get
            {
                // Missing or unparsable values read as not forced.
                Boolean? forced = this.InternalParamStore.GetBoolParamValue(PARAMETER_NAME__FORCED, false);
                return forced.HasValue && forced.Value;
            }
            set
            {
                this.InternalParamStore.SetBoolParamValue(PARAMETER_NAME__FORCED, value);
            }
        }

        /// <summary>
        /// If set, defines what level should a dimmer be fired at.
        /// 0 = OFF
        /// 100 = Full Brigthness
        /// </summary>
        public Int32? DimLevel
        {
            get
            {
                // Reads 100 when the parameter is absent, so an unset entry fires at full
                // brightness.
                return this.InternalParamStore.GetIntParamValue(PARAMETER_NAME__DIM_LEVEL, 100);
            }
            // Clamps to 0..100 so stored levels stay in range; e.g. 150 is stored as 100 and -5 as
            // 0; null stays null.
            set
            {
                //Ternary chain
                Int32? dimVal = (!value.HasValue)
                                ? null
                                : ((value.Value < 0)
                                    ? 0 : ((value.Value > 100) ? 100 : value.Value));
                this.InternalParamStore.SetIntParamValue(PARAMETER_NAME__DIM_LEVEL, dimVal);
            }
        }

        /// <summary>
        /// If set, defines the time span of a soft dimming.
        /// </summary>
        public TimeSpan? DimSoftTime
        {
            get
            {
                return this.InternalParamStore.GetTimeSpanParamValue(PARAMETER_NAME__DIM_SOFT_TIMESPAN, null);
            }
            set
            {
                this.InternalParamStore.SetTimeSpanParamValue(PARAMETER_NAME__DIM_SOFT_TIMESPAN, value);
            }
        }

        /// <summary>
        /// paramNamePrefix is not used here; names are always built from the DaysOfWeek constant.
        /// </summary>
        private List<DayOfWeek> GetDayOfWeekParamValues(string paramNamePrefix, List<DayOfWeek> defaultValues)
        {
            //list of names of given parameters..
            string[] paramNames = Enum.GetNames(typeof(DayOfWeek)).Select(dayName => PARAMETER_NAME__DAYS_OF_WEEK + dayName).ToArray();
            string[] dayNames = Enum.GetNames(typeof(DayOfWeek)).Select(dayName => dayName).ToArray();

            //allocate list with appropriate capacity
            Array valuesArr = Enum.GetValues(typeof(DayOfWeek));
            List<DayOfWeek> daysOfWeek = new List<DayOfWeek>(valuesArr.Length);

            //go through the DaysOfWeek entries and check which days are activated...
            for (int i = 0; i < paramNames.Length; i++)
            {
                EntityParameter ep = this.InternalParamStore.GetParameter(paramNames[i]);
                // Only the exact string "1" marks a day active; any other value counts as
                // inactive.
                if (ep != null && ep.Value != null && ep.Value.Equals("1"))
                {
                    daysOfWeek.Add((DayOfWeek)Enum.Parse(typeof(DayOfWeek), dayNames[i]));
                }
            }
            // With no active days a copy of the defaults is returned, so callers cannot alter the
            // passed list.
            if (daysOfWeek.Count == 0) return defaultValues.ToList(); //return default
            return daysOfWeek;
        }

        /// <summary>
        /// Writes all seven day parameters every time, so days missing from the list are explicitly
        /// cleared to "0"; null clears every day.
        /// </summary>
        private void SetDayOfWeekParamValues(string paramNamePrefix, List<DayOfWeek> paramValues)
        {
            string[] paramNames = Enum.GetNames(typeof(DayOfWeek)).Select(dayName => paramNamePrefix + dayName).ToArray();

            Array valuesArr = Enum.GetValues(typeof(DayOfWeek));
            if (paramValues == null) paramValues = new List<DayOfWeek>();
            for (int i = 0; i < valuesArr.Length; i++)
            {
                EntityParameter p = new EntityParameter();
                p.Name = paramNames[i];
                p.Value = paramValues.Contains((DayOfWeek)valuesArr.GetValue(i)) ? "1" : "0";
                this.InternalParamStore.SetParameter(p);
            }
        }

        /// <summary>
        /// Returns the action to be executed
        /// </summary>
        [DataMember(IsRequired = true, Name = "Action", Order = 6)]
        public DeviceAction Action { get; set; }

        /// <summary>
        /// Generic parameters (values)
        /// </summary>
        [DataMember(IsRequired = true, Name = "Parameters", Order = 7)]
        public List<EntityParameter> Parameters
        {
            get
            {
                return this.InternalParamStore.Parameters;
            }
            set
            {
                this.InternalParamStore.Parameters = value;
            }
        }

        /// <summary>
        /// If set - the schedule entry will be enabled after import
        /// </summary>
        [DataMember(IsRequired = true, Name = "Enabled", Order = 8)]
        public Boolean Enabled { get; set; }

        /// <summary>
        /// If set - the schedule entry will be imported to schedule with this ID
        /// </summary>
        [DataMember(IsRequired = false, Name = "ScheduleId", Order = 9)]
        public Int32? ScheduleId { get; set; }

        public List<String> GetSupportedParameters()
        {
            return this.InternalParamStore.GetSupportedParameters();
        }

        private EntityParameterContainer _internalParameters = null;

        /// <summary>
        /// Created lazily because deserialization skips constructors and field initializers would
        /// not run.
        /// </summary>
        public EntityParameterContainer InternalParamStore
        {
            get
            {
                if (_internalParameters == null) _internalParameters = new EntityParameterContainer(_supportedParameters.ToList());
                return _internalParameters;
            }
        }
    }
}

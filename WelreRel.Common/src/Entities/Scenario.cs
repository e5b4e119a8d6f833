using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a scenario which can be toggled on or off on the server.
    /// </summary>
    [DataContract
       (Name = "Scenario",
        Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public sealed class Scenario
       : IdentifiableEntity<Int32>, ICloneable, IEntityParameterContainerHolder
    {
        /// <summary>
        /// Generic name of parameter identifying the type of duration
        /// of activation
        /// </summary>
        private const String PARAMETER_NAME__SCENARIO_DURATION_TYPE = "DurType";

        /// <summary>
        /// Generic name of parameter identifying number of seconds - lifespan
        /// of activation
        /// </summary>
        private const String PARAMETER_NAME__SCENARIO_DURATION_DATA = "DurData";

        /// <summary>
        /// Generic name of parameter identifying the scenario priority.
        /// </summary>
        private const String PARAMETER_NAME__SCENARIO_PRIORITY = "Prio";

        /// <summary>
        /// The potential parameters for a scenario.
        /// </summary>
        private static readonly String[] _supportedParameters =
           new String[]
            { PARAMETER_NAME__SCENARIO_DURATION_TYPE,
              PARAMETER_NAME__SCENARIO_DURATION_DATA,
              PARAMETER_NAME__SCENARIO_PRIORITY
              };

        /// <summary>
        /// Kept private since object instance is exposed by GetSupportedParameters.
        /// </summary>
        private EntityParameterContainer _internalParameters;

        [DataMember
            (IsRequired = true,
             Name = "Abbreviation",
             Order = 2)]
        public String Abbreviation
        {
            get;
            set;
        }

        [DataMember
            (IsRequired = true,
             Name = "Name",
             Order = 3)]
        public String Name
        {
            get;
            set;
        }

        [DataMember
            (IsRequired = true,
             Name = "SortNo",
             Order = 4)]
        public Int32? Index
        {
            get;
            set;
        }

        [DataMember
            (IsRequired = true,
             Name = "Parameters",
             Order = 5)]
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
        /// Gets or sets the type of duration/lifetime for this scenario.
        /// </summary>
        [DataMember
            (IsRequired = true,
             Name = "DurationType",
             Order = 6)]
        public ScenarioDuration DurationType
        {
            get
            {
                return this.GetScenarioDurationParamValue(PARAMETER_NAME__SCENARIO_DURATION_TYPE, ScenarioDuration.Infinite);
            }
            set
            {
                this.SetScenarioDurationParamValue(PARAMETER_NAME__SCENARIO_DURATION_TYPE, value);
            }
        }

        /// <summary>
        /// Gets or sets the next scenario (if set) to toggle when this scenario is toggled off.
        /// </summary>
        [DataMember
            (IsRequired = true,
             Name = "NextScenario",
             Order = 7)]
        public Scenario NextScenario
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the next scenario to toggle when this scenario is toggled off.
        /// </summary>
        [DataMember
            (IsRequired = true,
             Name = "NextScenarioType",
             Order = 8)]
        public ScenarioSuccessor NextScenarioType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether this scenario can be deleted.
        /// </summary>
        [DataMember
            (IsRequired = true,
             Name = "CanBeDeleted",
             Order = 9)]
        public Boolean CanBeDeleted
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether this scenario is read-only.
        /// </summary>
        [DataMember
            (IsRequired = true,
             Name = "ReadOnly",
             Order = 10)]
        public Boolean ReadOnly
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether this scenario is enabled and may be toggled.
        /// </summary>
        [DataMember
            (IsRequired = true,
             Name = "Enabled",
             Order = 11)]
        public Boolean Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the scenario is currently active.
        /// </summary>
        [DataMember
            (IsRequired = true,
             Name = "Active",
             Order = 12)]
        public Boolean Active
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the scenario priority.
        /// </summary>
        public Int32 Priority
        {
            get
            {
                // Returns -1 when no priority parameter is stored.
                return this.InternalParamStore.GetIntParamValue(PARAMETER_NAME__SCENARIO_PRIORITY, -1).Value;
            }
            set
            {
                this.InternalParamStore.SetIntParamValue(PARAMETER_NAME__SCENARIO_PRIORITY, value);
            }
        }

        /// <summary>
        /// Interpretation depends on DurationType: Infinite and UntilEventIsTriggered always yield
        /// null, while NotYetDefined, TimeSpan and SpecificTime read the "DurData" string
        /// parameter.
        /// </summary>
        public Object DurationData
        {
            get
            {
                switch (this.DurationType)
                {
                    case ScenarioDuration.Infinite:
                        return null;
                    case ScenarioDuration.UntilEventIsTriggered:
                        return null;
                    case ScenarioDuration.NotYetDefined:
                    case ScenarioDuration.TimeSpan:
                    case ScenarioDuration.SpecificTime:
                        {
                            // The stored string carries a type prefix, either "TimeSpan:" or
                            // "DateTime:", and the prefix decides the returned type regardless of
                            // DurationType.
                            String durData = this.InternalParamStore.GetStringParamValue(Scenario.PARAMETER_NAME__SCENARIO_DURATION_DATA, null);
                            if (durData == null) return null;
                            else if (durData.StartsWith("TimeSpan:"))
                            {
                                // Both prefixes are 9 characters long, so Substring(9) strips
                                // exactly the prefix, e.g. "TimeSpan:01:30:00" becomes "01:30:00".
                                durData = durData.Substring(9);
                                // Reading the value promotes a NotYetDefined type to the type
                                // implied by the prefix, so this getter can change DurationType as
                                // a side effect.
                                if (this.DurationType == ScenarioDuration.NotYetDefined)
                                    this.DurationType = ScenarioDuration.TimeSpan;
                                return TimeSpan.Parse(durData);
                            }
                            else if (durData.StartsWith("DateTime:"))
                            {
                                durData = durData.Substring(9);
                                // A 4 or 5 character string with a colon is treated as an
                                // hour:minute clock time, e.g. "7:45" or "07:45".
                                if (durData.Length > 3
                                    && durData.Length < 6
                                    && durData.Contains(":"))
                                {
                                    int durHour = Convert.ToInt32(durData.Substring(0, durData.IndexOf(":")));
                                    int durMinutes = Convert.ToInt32(durData.Substring(durData.IndexOf(":") + 1));
                                    if (this.DurationType == ScenarioDuration.NotYetDefined)
                                        this.DurationType = ScenarioDuration.SpecificTime;
                                    // Only the time of day matters here, so the date part is fixed
                                    // at 1 January of year 1.
                                    return new DateTime(1, 1, 1, durHour, durMinutes, 0);
                                }
                                else
                                {
                                    if (this.DurationType == ScenarioDuration.NotYetDefined)
                                        this.DurationType = ScenarioDuration.SpecificTime;
                                    // Any other "DateTime:" payload is read as the invariant
                                    // round-trip form first; other text goes through DateTime.Parse,
                                    // which uses the current culture and throws on an unparseable
                                    // string.
                                    DateTime parsedDate;
                                    if (DateTime.TryParseExact(durData, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedDate))
                                        return parsedDate;
                                    return DateTime.Parse(durData);
                                }
                            }
                            else
                                return null;
                        }
                    // Reached only for a DurationType not listed above, e.g. an enum value added
                    // later without a case here.
                    default:
                        throw new EntityDataException
                           (String.Format("Unsupported type of duration data, {0}.", this.DurationType));
                }
            }
            set
            {
                // Support for resetting the value
                if (value == null)
                {
                    // Clearing the data also moves a time-based duration back to NotYetDefined so
                    // it does not claim a duration it no longer has; Infinite and
                    // UntilEventIsTriggered are left as they are.
                    this.InternalParamStore.SetStringParamValue(Scenario.PARAMETER_NAME__SCENARIO_DURATION_DATA, null);
                    if (this.DurationType == ScenarioDuration.SpecificTime
                        || this.DurationType == ScenarioDuration.TimeSpan)
                            this.DurationType = ScenarioDuration.NotYetDefined;
                }
                else
                {
                    // Translate from TimeSpan to string which can be saved
                    String dateStr;
                    String durData;
                    if (value is DateTime)
                    {
                        dateStr = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
                        // The round-trip "o" form is culture-invariant and keeps fractional
                        // seconds, so the getter reads it back under any culture.
                        durData = "DateTime:" + dateStr;
                        this.InternalParamStore.SetStringParamValue(Scenario.PARAMETER_NAME__SCENARIO_DURATION_DATA, durData);
                    }
                    else if (value is String
                        && ((String)value).Length > 3
                        && ((String)value).Length < 6
                        && ((String)value).Contains(":"))
                    {
                        // An "H:mm" or "HH:mm" string is stored in the same "DateTime:" form as a
                        // DateTime value; hour or minute out of range throws from the DateTime
                        // constructor.
                        dateStr = (String)value;
                        int durHour = Convert.ToInt32(dateStr.Substring(0, dateStr.IndexOf(":")));
                        int durMinutes = Convert.ToInt32(dateStr.Substring(dateStr.IndexOf(":") + 1));
                        durData = "DateTime:" + new DateTime(1, 1, 1, durHour, durMinutes, 0).ToString("o", CultureInfo.InvariantCulture);
                        this.InternalParamStore.SetStringParamValue(Scenario.PARAMETER_NAME__SCENARIO_DURATION_DATA, durData);
                    }
                    else if (value is TimeSpan)
                    {
                        // TimeSpan.ToString gives the invariant "[-][d.]hh:mm:ss[.fffffff]" form,
                        // which TimeSpan.Parse reads back.
                        durData = "TimeSpan:" + ((TimeSpan)value).ToString();
                        this.InternalParamStore.SetStringParamValue(Scenario.PARAMETER_NAME__SCENARIO_DURATION_DATA, durData);
                    }
                    else
                    {
                        // Strings not in the short H:mm form are rejected here, not parsed as full
                        // dates.
                        throw new ArgumentException
                           (String.Format("Unsupported type of duration data, {0}.", value));
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the designated input source type for the post action.
        /// </summary>
        /// <param name="paramNamePrefix">The prefix of the params.</param>
        /// <param name="defaultValue">The scenario durationtype to revert to if no parameter value is set.</param>
        /// <returns>The ScenarioDuration value for the scenario.</returns>
        private ScenarioDuration GetScenarioDurationParamValue(String paramNamePrefix, ScenarioDuration defaultValue)
        {
            // The duration type is stored as one flag parameter per enum name, named prefix plus
            // name, e.g. "DurTypeTimeSpan" = "1".
            String[] durations = Enum.GetNames(typeof(ScenarioDuration))
             .Select(duration => paramNamePrefix + duration).ToArray();

            // Kept in the same order as the prefixed names so the same index maps a flag back to
            // its enum name.
            String[] untouchedDurations = Enum.GetNames(typeof(ScenarioDuration))
             .Select(duration => duration).ToArray();

            Array enumValues = Enum.GetValues(typeof(ScenarioDuration));
            List<ScenarioDuration> setDurationType = new List<ScenarioDuration>(enumValues.Length);

            for (int count = 0; count < durations.Length; count++)
            {
                EntityParameter param = this.InternalParamStore.GetParameter(durations[count]);

                if (param != null && param.Value != null && param.Value.Equals("1"))
                {
                    setDurationType.Add((ScenarioDuration)Enum.Parse(typeof(ScenarioDuration), untouchedDurations[count]));
                }
            }

            if (setDurationType.Count == 0)
                return defaultValue;

            // If several flags are "1", the first in enum declaration order wins.
            return setDurationType.ToArray()[0];
        }

        /// <summary>
        /// Sets the parameter values on the post action with the specified prefix.
        /// </summary>
        /// <param name="paramNamePrefix">The prefix of the params.</param>
        /// <param name="paramValue">The ScenarioDuration value to set based on the specified param prefix.</param>
        private void SetScenarioDurationParamValue(String paramNamePrefix, ScenarioDuration paramValue)
        {
            // Every flag is rewritten, so exactly one is "1" and the rest "0" after a set.
            String[] durations = Enum.GetNames(typeof(ScenarioDuration))
             .Select(duration => paramNamePrefix + duration).ToArray();
            Array enumValues = Enum.GetValues(typeof(ScenarioDuration));

            for (int count = 0; count < enumValues.Length; count++)
            {
                EntityParameter param = new EntityParameter();

                param.Name = durations[count];
                param.Value = paramValue.Equals((ScenarioDuration)enumValues.GetValue(count)) ? "1" : "0";

                this.InternalParamStore.SetParameter(param);
            }
        }

        #region Cloning methods

        /// <summary>
        /// Deep cloning is not supported for this type.
        /// </summary>
        Object ICloneable.DeepClone()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns a shallow clone of this instance.
        /// </summary>
        /// <returns>A shallow clone of this instance.</returns>
        Object ICloneable.ShallowClone()
        {
            return this.ShallowClone();
        }

        /// <summary>
        /// Returns a shallow clone of this instance.
        /// </summary>
        /// <returns>A shallow clone of this instance.</returns>
        public Scenario ShallowClone()
        {
            // DurationType is assigned before DurationData so the data setter sees the copied
            // type. Parameters shares the same list, so the clone and the original change
            // together; NextScenario is also shared and Priority comes along only through that
            // list.
            return new Scenario
            {
                ID = this.ID,
                Index = this.Index,
                IsLightweight = this.IsLightweight,
                Name = this.Name,
                Abbreviation = this.Abbreviation,
                Active = this.Active,
                CanBeDeleted = this.CanBeDeleted,
                DurationType = this.DurationType,
                DurationData = this.DurationData,
                Enabled = this.Enabled,
                NextScenario = this.NextScenario,
                NextScenarioType = this.NextScenarioType,
                Parameters = this.Parameters,
                ReadOnly = this.ReadOnly
            };
        }

        #endregion

        #region IParameterContainer<Entity> Members

        /// <summary>
        /// Gets an list with all the (generic) parameter names supported for the instance.
        /// A property within this class with at least one of these parameter names serves
        /// as a backing field.
        /// </summary>
        /// <returns>An array with all the supported parameters.</returns>
        public List<String> GetSupportedParameters()
        {
            return this.InternalParamStore.GetSupportedParameters();
        }

        /// <summary>
        /// Created lazily so that deserialization, which skips constructors, still gets a container
        /// before Parameters or any derived property is used.
        /// </summary>
        public EntityParameterContainer InternalParamStore
        {
            get
            {
                if (this._internalParameters == null)
                    this._internalParameters =
                       new EntityParameterContainer(Scenario._supportedParameters.ToList());

                return this._internalParameters;
            }
        }

        #endregion
    }
}

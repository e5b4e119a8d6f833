/*
 * Turns domain objects (devices, data sources, scenarios, events, log entries, settings and
 * groups) into flat REST transfer objects. Most text is passed through EncodeToSAXFriendlyString
 * so it can be embedded in XML. Each ToRESTEntity overload reads one source object and builds a
 * new REST object, and no state is shared between calls. Missing values are mapped to fixed
 * markers: null for empty strings, -1 for absent IDs and levels, and DateTime.MaxValue or MinValue
 * for missing times. The file-system-watcher overload takes an already converted RESTDataSource,
 * so the data source must be converted first.
 */
using System;
using WelreRel.Common;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities.Monitoring;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.IO;

namespace WelreRel.Common.Entities.RESTSimplified
{
    /// <summary>
    /// Every conversion here is an extension method, so callers write entity.ToRESTEntity(). None
    /// of them check the source object for null; a null receiver fails on its first property read.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Converts given string into SAX compatible string
        /// </summary>
        /// <param name="s">String to be converted</param>
        /// <returns></returns>
        public static string EncodeToSAXFriendlyString(this string s)
        {
            // HtmlEncode escapes characters such as <, >, & and quotes. A null input comes back as
            // null and then fails on Replace below, which is why most callers test
            // string.IsNullOrEmpty before calling this.
            s = HttpUtility.HtmlEncode(s);
            // The percent sign is replaced only after HtmlEncode has run. Done first, the & of
            // "&#37;" would itself be encoded to "&amp;#37;". Example: "50%<" becomes "50&lt;"
            // after encoding, then "50&#37;&lt;".
            s = s.Replace("%", "&#37;");            
            return s;
        }

        /// <summary>
        /// Category, Information and the Severity text are encoded without an empty check, so
        /// Category and Information must not be null.
        /// </summary>
        public static RESTSystemLogEntry ToRESTEntity(this BitFactoryLogEntryWrapper entry)
        {
            return new RESTSystemLogEntry()
            {
                Category =  EncodeToSAXFriendlyString(entry.Category),
                Date =  entry.Date,
                Information = EncodeToSAXFriendlyString(entry.Information),
                Severity = EncodeToSAXFriendlyString(entry.Severity.ToString())
            };
        }

        /// <summary>
        /// Name is encoded without a null check and so must be set. An empty Description becomes
        /// null rather than an empty string.
        /// </summary>
        public static RESTDeviceGroup ToRESTEntity(this DeviceGroup dg)
        {
            return new RESTDeviceGroup()
            {
                ID = dg.ID,
                Name = EncodeToSAXFriendlyString(dg.Name),
                Description = string.IsNullOrEmpty(dg.Description) ? null : EncodeToSAXFriendlyString(dg.Description)
            };
        }

        public static RESTEntityLogEntry ToRESTEntity(this EntityLogEntry ele)
        {
            RESTEntityLogEntry newEle = new RESTEntityLogEntry();
            newEle.ID =  ele.ID;
            newEle.Date =  ele.Date;
            newEle.EntityID =  ele.EntityID;
            newEle.EntityType =  string.IsNullOrEmpty(ele.EntityType) ? null : EncodeToSAXFriendlyString(ele.EntityType);
            newEle.Operation =  string.IsNullOrEmpty(ele.Operation) ? null : EncodeToSAXFriendlyString(ele.Operation);
            newEle.OperationRelatedID =  string.IsNullOrEmpty(ele.OperationRelatedID) ? null : EncodeToSAXFriendlyString(ele.OperationRelatedID);
            // AdditionalInfo is the one text field of this entity that is copied without encoding.
            // Only an empty value is turned into null.
            newEle.AdditionalInfo =  string.IsNullOrEmpty(ele.AdditionalInfo) ? null : ele.AdditionalInfo;
            // The related values are joined into one string with "||" between items. Example:
            // ["a","b","c"] gives "a||b||c", which is then encoded as a whole.
            StringBuilder opsRelSB = new StringBuilder();
            // A null array leaves the builder empty, so OperationRelatedValues becomes an empty
            // string, not null. A null element appends nothing but still gets its separators.
            if (ele.OperationRelatedValues != null)
            {
                for (int i = 0; i < ele.OperationRelatedValues.Length; i++)
                {
                    opsRelSB.Append(ele.OperationRelatedValues[i]);
                    // The separator is added after every item except the last, so there is no
                    // trailing "||".
                    if (i < ele.OperationRelatedValues.Length - 1)
                        opsRelSB.Append("||");
                }
            }
            newEle.OperationRelatedValues =  EncodeToSAXFriendlyString(opsRelSB.ToString());
            return newEle;
        }

        /// <summary>
        /// Converts a <see cref="FileSystemWatcher"/> object into it's REST counterpart <see cref="RESTFileSystemWatcherContainer"/>
        /// </summary>
        /// <param name="fsw"><see cref="FileSystemWatcher"/> instance to be converted</param>
        /// <param name="ds"><see cref="RESTDataSource"/> that references this <see cref="DataSource"/></param>
        /// <returns><see cref="RESTFileSystemWatcherContainer"/> that mirrors the source <see cref="FileSystemWatcher"/></returns>
        public static RESTFileSystemWatcherContainer ToRESTEntity(this FileSystemWatcher fsw, RESTDataSource ds)
        {
            return new RESTFileSystemWatcherContainer()
            {
                DataSource = ds,
                DataSourceId = ds.ID,
                EnableRaisingEvents = fsw.EnableRaisingEvents,
                Filter = fsw.Filter,
                IncludeSubdirectories = fsw.IncludeSubdirectories,
                Path = fsw.Path
            };
        }

        /// <summary>
        /// Empty Abbreviation or Name becomes null. Active and Enabled are copied as they are.
        /// </summary>
        public static RESTScenario ToRESTEntity(this Scenario s)
        {
            return new RESTScenario()
            {
                ID = s.ID,
                Abbreviation = string.IsNullOrEmpty(s.Abbreviation) ? null : EncodeToSAXFriendlyString(s.Abbreviation),
                Active = s.Active,
                Enabled = s.Enabled,
                Name = string.IsNullOrEmpty(s.Name) ? null : EncodeToSAXFriendlyString(s.Name)
            };
        }

        /// <summary>
        /// Same mapping as the Scenario overload, applied to a ScheduleMode and producing a
        /// RESTSystemMode.
        /// </summary>
        public static RESTSystemMode ToRESTEntity(this ScheduleMode s)
        {
            return new RESTSystemMode()
            {
                ID = s.ID,
                Abbreviation = string.IsNullOrEmpty(s.Abbreviation) ? null : EncodeToSAXFriendlyString(s.Abbreviation),
                Active = s.Active,
                Enabled = s.Enabled,
                Name = string.IsNullOrEmpty(s.Name) ? null : EncodeToSAXFriendlyString(s.Name)
            };
        }

        public static RESTEvent ToRESTEntity(this ScenarioEvent evt)
        {
            // evt.Scenario must be non-null, since its ID and Name are read directly.
            Scenario s = evt.Scenario;
            // EntityType is the literal type name "Scenario". Clients can tell these events apart
            // from device events, which carry "Device".
            return new RESTEvent()
            {
                EventDate = evt.Date,
                ScenarioId = s.ID,
                ScenarioName = string.IsNullOrEmpty(s.Name) ? null : EncodeToSAXFriendlyString(s.Name),
                Source = string.IsNullOrEmpty(evt.Source) ? null : EncodeToSAXFriendlyString(evt.Source),
                EntityType = typeof(Scenario).Name
            };
        }

        /// <summary>
        /// Produces one RESTEvent per device in evt.Devices, and each copy shares the event's ID,
        /// date, action and source. An empty device list returns an empty list. evt.Action must be
        /// non-null even then, because it is read inside the loop.
        /// </summary>
        public static List<RESTEvent> ToRESTEntities(this DeviceEvent evt)
        {
            List<RESTEvent> l = new List<RESTEvent>();
            for (int i = 0; i < evt.Devices.Count; i++)
            {
                Device d = evt.Devices[i];
                l.Add( new RESTEvent()
                {
                    ActionId = evt.Action.ID,
                    AutoGenerated =  (evt.Date < DateTime.Now) ? (bool?)null : evt.AutoGenerated,
                    ControlledByRule =  (evt.Date < DateTime.Now) ? (bool?)null : evt.ControlledByRule,
                    EventDate =  evt.Date,
                    DebugInfo =  string.IsNullOrEmpty(evt.DebugInfo) ? null : EncodeToSAXFriendlyString(evt.DebugInfo),
                    DeviceId = d.ID,                    
                    DeviceName =  string.IsNullOrEmpty(d.Name) ? null : EncodeToSAXFriendlyString(d.Name),
                    DeviceNativeId =  string.IsNullOrEmpty(d.NativeID) ? null : EncodeToSAXFriendlyString(d.NativeID),
                    DimLevel =  evt.DimLevel ?? -1,
                    Forced =  (evt.Date < DateTime.Now) ? (bool?)null : evt.Forced,
                    ID =  evt.ID,
                    Source =  string.IsNullOrEmpty(evt.Source) ? null : EncodeToSAXFriendlyString(evt.Source),
                    EntityType = typeof( Device).Name
                });
            }
                
            return l;
        }
        
        /// <summary>
        /// CurrentState, Mode, Type, Type.Protocol and Features are dereferenced without checks and
        /// must be set. Type.Model is encoded without an empty check, so it must not be null
        /// either.
        /// </summary>
        public static RESTDevice ToRESTEntity(this Device d)
        {
            RESTDevice s = new RESTDevice();

            s.ID = d.ID;        
            s.AutoSynchronizeAllowed =  d.AutoSynchronizeAllowed;
            // Missing dim levels and a missing manual target state are all sent as -1 so the REST
            // type can use non-nullable numbers.
            s.CurrentDimLevel =  d.CurrentDimLevel ?? -1;
            s.CurrentStateID =  d.CurrentState.ID;
            s.Description =  string.IsNullOrEmpty(d.Description) ? null : EncodeToSAXFriendlyString(d.Description);
            s.DeviceCode =  string.IsNullOrEmpty(d.DeviceCode) ? null : EncodeToSAXFriendlyString(d.DeviceCode);
            s.DisabledByServer =  d.DisabledByServer;
            s.Enabled =  d.Enabled;
            s.InSemiAutoMode =  d.InSemiAutoMode;
            s.ManualTargetDimLevel =  d.ManualTargetDimLevel ?? -1;
            s.ManualTargetStateID =  (d.ManualTargetState == null) ? -1 : d.ManualTargetState.ID;
            s.ModeID =  d.Mode.ID;
            s.ModeType =  d.ModeType.ToString();
            s.Name =  string.IsNullOrEmpty(d.Name) ? null : EncodeToSAXFriendlyString(d.Name);
            s.NativeID =  string.IsNullOrEmpty(d.NativeID) ? null : EncodeToSAXFriendlyString(d.NativeID);
            s.TypeName =  string.IsNullOrEmpty(d.Type.Name) ? null : EncodeToSAXFriendlyString(d.Type.Name);
            s.TypeProtocol =  EncodeToSAXFriendlyString(d.Type.Protocol.ToString());
            s.TypeModel =  EncodeToSAXFriendlyString(d.Type.Model);
            s.TypeID =  d.Type.ID;
            s.TypeCategory =  EncodeToSAXFriendlyString(d.Type.Category.ToString());
            // Absolute dimming is reported as supported only when the device's feature list
            // contains DimPercent.
            s.SupportsAbsoluteDimLvl =  d.Features.Contains(DeviceFeature.DimPercent);
            s.OnW =  d.PowerConsumptionOnW;
            // TotalkWh is set only when a consumption summary exists and has stored data at least
            // once. Otherwise it keeps its default value.
            if (d.PowerConsumptionSummary != null && d.PowerConsumptionSummary.LastDataStored.HasValue)
                s.TotalkWh =  d.PowerConsumptionSummary.TotalKwh;
            // A missing group and a group with ID -1 are both reported as GroupID -1 with no name.
            if (d.Group == null || d.Group.ID == -1)
            {
                s.GroupID =  -1;
                s.GroupName =  null;
            }
            else if (d.Group != null)
            {
                s.GroupID =  d.Group.ID;
                // When the group exists but its name is empty, GroupName is left unset.
                if (!string.IsNullOrEmpty(d.Group.Name))
                {
                    s.GroupName = EncodeToSAXFriendlyString( d.Group.Name);
                }         
            }            
            return s;
        }

        public static RESTDataSource ToRESTEntity(this DataSource d)
        {
            RESTDataSource s = new RESTDataSource();
            s.ID =  d.ID;
            s.Description =  string.IsNullOrEmpty(d.Description) ? null : EncodeToSAXFriendlyString(d.Description);
            s.Enabled =  d.Enabled;
            s.Name =  string.IsNullOrEmpty(d.Name) ? null : EncodeToSAXFriendlyString(d.Name);
            s.EngineeringUnit =  string.IsNullOrEmpty(d.EngineeringUnit) ? null : EncodeToSAXFriendlyString(d.EngineeringUnit);
            // Missing run times become DateTime.MaxValue so the REST type can hold a non-nullable
            // DateTime.
            s.LastRun =  d.LastRun ?? DateTime.MaxValue;
            s.NextRun =  d.NextRun ?? DateTime.MaxValue;
            s.Status =  EncodeToSAXFriendlyString(d.Status.ToString());            
            s.EvalMinMax =  d.EvaluateMinMaxValues;
            // Without a polling schedule the data source is reported as an Interval schedule with
            // zero value and rate. A schedule with a null value or rate also gets zero TimeSpans.
            if (d.Polling != null)
            {
                s.PollScheduleValue =  d.Polling.Value ?? new TimeSpan();
                s.PollScheduleType =  d.Polling.Type.ToString();
                s.PollScheduleRate =  d.Polling.Rate ?? new TimeSpan();
            }
            else
            {
                s.PollScheduleValue = new TimeSpan();
                s.PollScheduleType = DataSourcePollScheduleType.Interval.ToString();
                s.PollScheduleRate = new TimeSpan();
            }
            s.LastValueStatus =  EncodeToSAXFriendlyString(d.LastValueStatus.ToString());
                // An absent LastValue gives empty strings, DateTime.MinValue and false. A present
                // value with empty text fields gives null, so clients can tell "no value object"
                // from "empty fields".
                if (d.LastValue != null)
                {
                    s.LastValueAdditionalData =  string.IsNullOrEmpty(d.LastValue.AdditionalData) ? null : EncodeToSAXFriendlyString(d.LastValue.AdditionalData);
                    s.LastValueDebugInfo =  string.IsNullOrEmpty(d.LastValue.DebugInfo) ? null : EncodeToSAXFriendlyString(d.LastValue.DebugInfo);
                    s.LastValueExpires =  d.LastValue.Expires;
                    s.LastValueLocalTimestamp =  d.LastValue.LocalTimestamp;
                    s.LastValueTimestamp =  d.LastValue.Timestamp;
                    string val = null;
                    // An empty value string leaves val null, and that makes LastValue null at the
                    // end of this block.
                    if (d == null || d.LastValue == null || string.IsNullOrEmpty(d.LastValue.Value)) { }
                    else
                    {
                        decimal valDec;
                        // When both MinValue and MaxValue are set, a non-numeric value is passed
                        // through only if min/max evaluation is off; with evaluation on it is
                        // shown as "N/A". Without both bounds, a non-numeric value is always
                        // passed through.
                        if(!string.IsNullOrEmpty(d.MaxValue) && !string.IsNullOrEmpty(d.MinValue))
                        {
                            if(d.LastValue.Value.TryParseAsDecimal(out valDec))
                            {
                                // The precision comes from the first parameter whose name equals
                                // "DecimalPlaces", compared case-sensitively. d.Parameters must
                                // therefore be non-null.
                                string decCount = d.Parameters
                                    .Where(p => p.Name.Equals("DecimalPlaces"))
                                    .Select(p => p.Value)
                                    .FirstOrDefault();
                                // With no DecimalPlaces parameter, or an empty one, numbers are
                                // shown with one decimal place.
                                if (string.IsNullOrEmpty(decCount))
                                    decCount = "1";
                                // Builds a fixed-point format such as "f2". Example: "12.3456"
                                // with DecimalPlaces "2" gives "12.35", and with no parameter "f1"
                                // gives "12.3". The decimal separator follows the current culture.
                                val = valDec.ToString("f" + decCount);
                            }
                            else if (!d.EvaluateMinMaxValues)
                            {
                                val = d.LastValue.Value ;
                            }
                            else
                            {
                                val = "N/A";
                            }
                        }
                        else
                        {
                            if(d.LastValue.Value.TryParseAsDecimal(out valDec))
                            {
                                string decCount = d.Parameters
                                    .Where(p => p.Name.Equals("DecimalPlaces"))
                                    .Select(p => p.Value)
                                    .FirstOrDefault();
                                if (string.IsNullOrEmpty(decCount))
                                    decCount = "1";
                                val = valDec.ToString("f" + decCount);
                            }
                            else
                            {
                                val = d.LastValue.Value;
                            }
                        }                        
                    }
                    // The formatted, raw or "N/A" text is encoded; a null val stays null.
                    s.LastValue = val == null ? null : EncodeToSAXFriendlyString(val);
                    s.LastValueIsFailureValue = d != null && d.LastValue != null && d.LastValue.IsFailureValue;
                }
                else
                {
                    s.LastValueAdditionalData = string.Empty;
                    s.LastValueDebugInfo = string.Empty;
                    s.LastValueExpires = DateTime.MinValue;
                    s.LastValueLocalTimestamp = DateTime.MinValue;
                    s.LastValueTimestamp = DateTime.MinValue;
                    s.LastValue = string.Empty;
                    s.LastValueIsFailureValue = false;
                }
                // UsedValue goes through exactly the same empty-value, min/max and DecimalPlaces
                // rules as LastValue above. Any change to one block needs the same change in the
                // other.
                s.UsedValueStatus =  EncodeToSAXFriendlyString(d.UsedValueStatus.ToString());
                if (d.UsedValue != null)
                {
                    s.UsedValueAdditionalData =  string.IsNullOrEmpty(d.UsedValue.AdditionalData) ? null : EncodeToSAXFriendlyString(d.UsedValue.AdditionalData);
                    s.UsedValueDebugInfo =  string.IsNullOrEmpty(d.UsedValue.DebugInfo) ? null : EncodeToSAXFriendlyString(d.UsedValue.DebugInfo);
                    s.UsedValueExpires =  d.UsedValue.Expires;
                    s.UsedValueLocalTimestamp =  d.UsedValue.LocalTimestamp;
                    s.UsedValueTimestamp =  d.UsedValue.Timestamp;
                    string val = null;
                    if (d == null || d.UsedValue == null || string.IsNullOrEmpty(d.UsedValue.Value)) { }
                    else
                    {
                        decimal valDec;

                        if (!string.IsNullOrEmpty(d.MaxValue) && !string.IsNullOrEmpty(d.MinValue))
                        {
                            if (d.UsedValue.Value.TryParseAsDecimal(out valDec))
                            {
                                string decCount = d.Parameters
                                    .Where(p => p.Name.Equals("DecimalPlaces"))
                                    .Select(p => p.Value)
                                    .FirstOrDefault();
                                if (string.IsNullOrEmpty(decCount))
                                    decCount = "1";
                                val = valDec.ToString("f" + decCount);
                            }
                            else if (!d.EvaluateMinMaxValues)
                            {
                                val = d.UsedValue.Value;
                            }
                            else
                            {
                                val = "N/A";
                            }
                        }
                        else
                        {
                            if (d.UsedValue.Value.TryParseAsDecimal(out valDec))
                            {
                                string decCount = d.Parameters
                                    .Where(p => p.Name.Equals("DecimalPlaces"))
                                    .Select(p => p.Value)
                                    .FirstOrDefault();
                                if (string.IsNullOrEmpty(decCount))
                                    decCount = "1";
                                val = valDec.ToString("f" + decCount);
                            }
                            else
                            {
                                val = d.UsedValue.Value;
                            }
                        }
                    }
                    // As with LastValue, an empty used-value string is sent as null, while an
                    // absent UsedValue object is sent as an empty string.
                    s.UsedValue = val == null ? null : EncodeToSAXFriendlyString(val);
                    s.UsedValueIsFailureValue = d != null && d.UsedValue != null && d.UsedValue.IsFailureValue;
                }
                else
                {
                    s.UsedValueAdditionalData = string.Empty;
                    s.UsedValueDebugInfo = string.Empty;
                    s.UsedValueExpires = DateTime.MinValue;
                    s.UsedValueLocalTimestamp = DateTime.MinValue; 
                    s.UsedValueTimestamp = DateTime.MinValue;
                    s.UsedValue = string.Empty;
                    s.UsedValueIsFailureValue = false;
                }
            // Group handling matches the Device overload: no group or ID -1 gives -1 and a null
            // name, and an empty name leaves GroupName unset.
            if (d.Group == null || d.Group.ID == -1)
            {
                s.GroupID =  -1;
                s.GroupName =  null;
            }
            else if (d.Group != null)
            {
                s.GroupID =  d.Group.ID;
                if (!string.IsNullOrEmpty(d.Group.Name))
                {
                    s.GroupName = EncodeToSAXFriendlyString( d.Group.Name);
                }
            }             
            return s;
        }

        public static RESTDataSourceGroup ToRESTEntity(this DataSourceGroup dg)
        {
            RESTDataSourceGroup s = new RESTDataSourceGroup();
            s.ID = dg.ID;
            // Only null is skipped here, so an empty Name or Description is sent as an empty
            // string rather than null. This differs from the other overloads.
            if(dg.Name != null)
                s.Name = EncodeToSAXFriendlyString(dg.Name);
            if (dg.Description != null)
                s.Description = EncodeToSAXFriendlyString(dg.Description);
            return s;
        }

        public static RESTDataSourceValue ToRESTEntity(this DataSourceValue v)
        {
            // Value and Raw are copied without encoding, unlike most text in the other
            // conversions.
            return new RESTDataSourceValue()
            {
                ID =  v.ID,
                DataSourceID =  v.DataSourceID,
                Expires =  v.Expires,
                IsFailureValue =  v.IsFailureValue,
                LocalTimestamp =  v.LocalTimestamp,
                Timestamp =  v.Timestamp,
                Value =  v.Value,
                Raw =  v.RawValue
            };
        }

        public static RESTSystemSetting ToRESTEntity(this SystemSetting s)
        {
            // Value is an object. Its ToString text is used, and both a null object and an empty
            // text become null.
            return new RESTSystemSetting()
            {
                ID =  s.ID,
                Name =  string.IsNullOrEmpty(s.Name) ? null : EncodeToSAXFriendlyString(s.Name),
                DataType =  string.IsNullOrEmpty(s.DataType) ? null : EncodeToSAXFriendlyString(s.DataType),
                Value =  (s.Value == null ) ? null : string.IsNullOrEmpty(s.Value.ToString()) ? null : EncodeToSAXFriendlyString(s.Value.ToString())
            };
        }

        public static RESTSystemState ToRESTEntity(this SystemState s)
        {
            // Same mapping as SystemSetting: name and data type are encoded, and the value's
            // ToString text is encoded unless it is null or empty.
            return new RESTSystemState()
            {
                ID =  s.ID,
                Name =  string.IsNullOrEmpty(s.Name) ? null : EncodeToSAXFriendlyString(s.Name),
                DataType =  string.IsNullOrEmpty(s.DataType) ? null : EncodeToSAXFriendlyString(s.DataType),
                Value =  (s.Value == null) ? null : string.IsNullOrEmpty(s.Value.ToString()) ? null : EncodeToSAXFriendlyString(s.Value.ToString())
            };
        }

        /// <summary>
        /// Source must not be null because it is encoded without a check. Type is the runtime class
        /// name of the event, so subclasses report their own names.
        /// </summary>
        public static RESTMonitoredEntityEvent ToRESTEntity(this NativeEntityEvent entry)
        {
            RESTMonitoredEntityEvent s = new RESTMonitoredEntityEvent();
            s.ID =  entry.ID;
            s.Src =  EncodeToSAXFriendlyString(entry.Source);
            s.Timestamp =  entry.Timestamp;
            s.Type =  EncodeToSAXFriendlyString(entry.GetType().Name);
            // Raw events carry only RawData. Sensor events carry value, protocol, model and
            // parameter text, and each of those must be non-null.
            if (entry is NativeRawEvent)
            {
                s.RawData =  EncodeToSAXFriendlyString(((NativeRawEvent)entry).RawData) ;
            }
            else if (entry is NativeSensorEvent)
            {
                s.Value =  EncodeToSAXFriendlyString(((NativeSensorEvent)entry).Value);
                s.Protocol =  EncodeToSAXFriendlyString(((NativeSensorEvent)entry).Protocol);
                s.Model =  EncodeToSAXFriendlyString(((NativeSensorEvent)entry).Model);
                s.Parameters =  EncodeToSAXFriendlyString(ParameterHelper.GetParametersString(entry.InternalParamStore, false));
            }
            else
            {
                s.Parameters =  EncodeToSAXFriendlyString(ParameterHelper.GetParametersString(entry.InternalParamStore, false));
                if (((NativeDeviceEvent)entry).Device != null)
                    s.Device =  ((NativeDeviceEvent)entry).Device;
            }
            
            return s;
        }
    }
}

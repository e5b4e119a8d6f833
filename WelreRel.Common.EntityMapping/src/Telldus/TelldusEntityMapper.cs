/*
 * Turns callbacks and data from the Telldus wrapper into the program's native event entities:
 * device state events, device add, change and remove events, sensor readings and raw radio
 * strings. Each unsafe-struct overload converts its argument with ToSafe and hands it to its safe
 * counterpart, and the int-argument overloads repeat the same mapping for callers that hold raw
 * callback values. After mapping, ApplyProcessingDelayCondition can defer an event to a point in
 * time. Device events are linked to known devices by native ID through TryPopulateWithDeviceData,
 * or, for raw events, by TryConvertToDeviceEvent, which matches protocol, model and device code
 * against the supplied device types and devices. All state comes in through arguments; the class
 * holds only constants.
 */
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DeviceTypes;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Factories;
using WelreRel.Common.Helpers;
using WelreRel.Common.Wrapper;
using WelreRel.Wrappers.Telldus;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelreRel.Common.EntityMapping.Telldus
{
    public static class TelldusEntityMapper
    {
        /// <summary>
        /// Source tag stamped on every event built in this class, including devices converted from
        /// raw data.
        /// </summary>
        public const string MappingSourceTelldusApi = "TelldusAPI";

        /// <summary>
        /// Key names for the "name:value" pairs parsed out of raw event strings;
        /// TryConvertToDeviceEvent looks parameters up by exact, case-sensitive comparison with
        /// these.
        /// </summary>
        public const string RawDataParamNameProtocol = "protocol";

        public const string RawDataParamNameModel = "model";

        public const string RawDataParamNameHouse = "house";

        public const string RawDataParamNameGroup = "group";

        /// <summary>
        /// The value stored under this key is resolved to a DeviceFeature by enum name in
        /// GetDeviceFeatureFromMethod.
        /// </summary>
        public const string RawDataParamNameMethod = "method";

        public const string RawDataParamNameUnit = "unit";

        /// <summary>
        /// A raw event carrying this key can be matched to a device without separate house and unit
        /// values.
        /// </summary>
        public const string RawDataParamNameCode = "code";

        /// <summary>
        /// Name given to the placeholder Device that TryConvertToDeviceEvent creates when no
        /// existing device has the computed code.
        /// </summary>
        public const string TelldusDeviceNameFakeDevice = "Event Generated";

        public static NativeDeviceEvent ToNativeEvent(DeviceEventUnsafe evt, DateTime timestamp)
        {
            // ToSafe produces the managed form of the event, so the mapping itself lives only in
            // the DeviceEventSafe overload.
            return ToNativeEvent(evt.ToSafe(), timestamp);
        }

        /// <summary>
        /// Builds the same event as the DeviceEventSafe overload, but from the separate callback
        /// values; the device ID is written with the invariant culture so it compares reliably with
        /// stored NativeID strings.
        /// </summary>
        public static NativeDeviceEvent ToNativeEvent(int deviceId, int method, string data, int callbackId, object obj, DateTime timestamp)
        {
            NativeDeviceEvent nativeDeviceEvent = new NativeDeviceEvent()
            {
                ID = -1,
                NativeID = deviceId.ToString(CultureInfo.InvariantCulture),
                Operation = EntityOperationType.StateChange,
                Source = MappingSourceTelldusApi,
                Timestamp = timestamp,
                ProcessingConditionType = EventProcessingConditionType.None
            };

            // Each recognised method sets FeaturedEvent; the event is always a StateChange,
            // whatever the method.
            switch (method)
            {
                case TelldusNativeClass.TELLSTICK_DIM:
                    {
                        nativeDeviceEvent.FeaturedEvent = DeviceFeature.DimPercent;

                        // Data holds the dim level as text; decimal.Parse throws FormatException
                        // on non-numeric text and ArgumentNullException on null, and nothing here
                        // catches them.
                        decimal oldVal = decimal.Parse(data);
                        decimal oldRange = 255;
                        decimal newRange = 100;

                        // Rescales 0..255 to 0..100 in decimal arithmetic; for example 128 / 255 *
                        // 100 is about 50.196, and 255 gives exactly 100.
                        oldVal = oldVal / oldRange * newRange;

                        // Convert.ToInt32 rounds to the nearest integer, with exact halves going
                        // to the even neighbour, so 50.196 becomes 50.
                        nativeDeviceEvent.FeaturedDimLevel = Convert.ToInt32(oldVal);
                    }
                    break;
                case TelldusNativeClass.TELLSTICK_TURNOFF:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.TurnOff;
                    break;
                case TelldusNativeClass.TELLSTICK_TURNON:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.TurnOn;
                    break;
                case TelldusNativeClass.TELLSTICK_UP:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Up;
                    break;
                case TelldusNativeClass.TELLSTICK_DOWN:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Down;
                    break;
                case TelldusNativeClass.TELLSTICK_BELL:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Bell;
                    break;
                case TelldusNativeClass.TELLSTICK_STOP:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Stop;
                    break;
                case TelldusNativeClass.TELLSTICK_LEARN:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Learn;
                    break;
                case TelldusNativeClass.TELLSTICK_EXECUTE:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Execute;
                    break;
                case TelldusNativeClass.TELLSTICK_TOGGLE:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Toggle;
                    break;
                // Unrecognised methods still return a StateChange event, with FeaturedEvent left
                // at its initial value.
                default:
                    break;
            }

            return nativeDeviceEvent;
        }

        /// <summary>
        /// Main mapper for device state events: copies the device ID, timestamp and source, then
        /// picks the feature from the method code.
        /// </summary>
        public static NativeDeviceEvent ToNativeEvent(DeviceEventSafe evt, DateTime timestamp)
        {
            NativeDeviceEvent nativeDeviceEvent = new NativeDeviceEvent()
            {
                ID = -1,
                NativeID = evt.DeviceId.ToString(CultureInfo.InvariantCulture),
                Operation = EntityOperationType.StateChange,
                Source = MappingSourceTelldusApi,
                Timestamp = timestamp,
                ProcessingConditionType = EventProcessingConditionType.None
            };

            // Uses the same method-to-feature table as the int overload, so a change to one switch
            // has to be repeated in the other.
            switch (evt.Method)
            {
                case TelldusNativeClass.TELLSTICK_DIM:
                    {
                        nativeDeviceEvent.FeaturedEvent = DeviceFeature.DimPercent;

                        // The same 0..255 to 0..100 scaling as the int overload.
                        decimal oldVal = decimal.Parse(evt.Data);
                        decimal oldRange = 255;
                        decimal newRange = 100;

                        oldVal = oldVal / oldRange * newRange;

                        // The result stays within 0..100 as long as the data is within 0..255;
                        // larger values give levels above 100.
                        nativeDeviceEvent.FeaturedDimLevel = Convert.ToInt32(oldVal);
                    }
                    break;
                case TelldusNativeClass.TELLSTICK_TURNOFF:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.TurnOff;
                    break;
                case TelldusNativeClass.TELLSTICK_TURNON:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.TurnOn;
                    break;
                case TelldusNativeClass.TELLSTICK_UP:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Up;
                    break;
                case TelldusNativeClass.TELLSTICK_DOWN:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Down;
                    break;
                case TelldusNativeClass.TELLSTICK_BELL:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Bell;
                    break;
                case TelldusNativeClass.TELLSTICK_STOP:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Stop;
                    break;
                case TelldusNativeClass.TELLSTICK_LEARN:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Learn;
                    break;
                case TelldusNativeClass.TELLSTICK_EXECUTE:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Execute;
                    break;
                case TelldusNativeClass.TELLSTICK_TOGGLE:
                    nativeDeviceEvent.FeaturedEvent = DeviceFeature.Toggle;
                    break;
                default:
                    break;
            }

            return nativeDeviceEvent;
        }

        //SensorEvent methods
        public static SensorType? GetSensorTypeByDataType(int dataType)
        {
            // Unrecognised data types give Unknown, never null, even though the return type
            // allows null.
            switch (dataType)
            {
                case TelldusNativeClass.TELLSTICK_TEMPERATURE:
                    return SensorType.Temperature;
                case TelldusNativeClass.TELLSTICK_HUMIDITY:
                    return SensorType.Humidity;
                default:
                    return SensorType.Unknown;
            }
        }

        /// <summary>
        /// Unlike the event mapping, DIM maps to Dim here, not DimPercent.
        /// </summary>
        public static Nullable<DeviceFeature> GetFeatureByMethod(int method)
        {
            // Only five methods are recognised here; Up, Down, Stop, Execute and Toggle, which the
            // event mappers handle, return null.
            switch (method)
            {
                case TelldusNativeClass.TELLSTICK_BELL:
                    return DeviceFeature.Bell;
                case TelldusNativeClass.TELLSTICK_DIM:
                    return DeviceFeature.Dim;
                case TelldusNativeClass.TELLSTICK_LEARN:
                    return DeviceFeature.Learn;
                case TelldusNativeClass.TELLSTICK_TURNOFF:
                    return DeviceFeature.TurnOff;
                case TelldusNativeClass.TELLSTICK_TURNON:
                    return DeviceFeature.TurnOn;
                default:
                    return null;
            }
        }

        public static NativeEntityEvent ToNativeEvent(DeviceChangeEventUnsafe evt, DateTime timestamp)
        {
            // The change-event overloads return NativeEntityEvent, but every case that returns
            // builds a NativeDeviceEvent.
            return ToNativeEvent(evt.ToSafe(), timestamp);
        }

        /// <summary>
        /// Mirrors the DeviceChangeEventSafe overload using separate callback values; callers must
        /// filter out state-changed and unknown change events before calling, since both throw
        /// InvalidOperationException.
        /// </summary>
        public static NativeEntityEvent ToNativeEvent(int deviceId, int changeEvent, int changeType, int callbackId, object obj, DateTime timestamp)
        {
            switch (changeEvent)
            {
                case TelldusNativeClass.TELLSTICK_DEVICE_CHANGED:
                case TelldusNativeClass.TELLSTICK_DEVICE_ADDED:
                    {
                        NativeDeviceEvent nativeDeviceEvent = new NativeDeviceEvent()
                        {
                            ID = -1,
                            NativeID = deviceId.ToString(CultureInfo.InvariantCulture),
                            Source = MappingSourceTelldusApi,
                            Timestamp = timestamp,
                            ProcessingConditionType = EventProcessingConditionType.None
                        };

                        // Added and changed share the initialisation above; only changed events
                        // record which property was modified.
                        if (changeEvent == TelldusNativeClass.TELLSTICK_DEVICE_ADDED)
                        {
                            nativeDeviceEvent.Operation = EntityOperationType.Add;
                        }
                        else
                        {
                            nativeDeviceEvent.Operation = EntityOperationType.Modify;

                            // At most one "ModifiedProperty" parameter is added; change types
                            // other than name, protocol and model give a Modify event with no
                            // parameters.
                            switch (changeType)
                            {
                                case TelldusNativeClass.TELLSTICK_CHANGE_NAME:
                                    nativeDeviceEvent.Parameters.Add(new EntityParameter() { Name = "ModifiedProperty", Value = "Name" });
                                    break;

                                case TelldusNativeClass.TELLSTICK_CHANGE_PROTOCOL:
                                    nativeDeviceEvent.Parameters.Add(new EntityParameter() { Name = "ModifiedProperty", Value = "Protocol" });
                                    break;
                                case TelldusNativeClass.TELLSTICK_CHANGE_MODEL:
                                    nativeDeviceEvent.Parameters.Add(new EntityParameter() { Name = "ModifiedProperty", Value = "Model" });
                                    break;
                                default:
                                    break;
                            }
                        }
                        return nativeDeviceEvent;
                    }
                case TelldusNativeClass.TELLSTICK_DEVICE_REMOVED:
                    {
                        // Removed events leave ProcessingConditionType at its default instead of
                        // setting None explicitly.
                        NativeDeviceEvent nativeDeviceEvent = new NativeDeviceEvent()
                        {
                            ID = -1,
                            NativeID = deviceId.ToString(CultureInfo.InvariantCulture),
                            Source = MappingSourceTelldusApi,
                            Operation = EntityOperationType.Delete,
                            Timestamp = timestamp,
                        };
                        return nativeDeviceEvent;
                    }
                // State changes come through the device event callback and its mappers, not
                // through this one.
                case TelldusNativeClass.TELLSTICK_DEVICE_STATE_CHANGED:
                    throw new InvalidOperationException("Not valid TELLSTICK_DEVICE_STATE_CHANGED");
                default:
                    throw new InvalidOperationException("Not valid DEFAULT");
            }
        }

        /// <summary>
        /// Maps the safe change event into an Add, Modify or Delete device event; change type is
        /// read only for changed events.
        /// </summary>
        public static NativeEntityEvent ToNativeEvent(DeviceChangeEventSafe evt, DateTime timestamp)
        {
            switch (evt.ChangeEvent)
            {
                case TelldusNativeClass.TELLSTICK_DEVICE_CHANGED:
                case TelldusNativeClass.TELLSTICK_DEVICE_ADDED:
                    {
                        NativeDeviceEvent nativeDeviceEvent = new NativeDeviceEvent()
                        {
                            ID = -1,
                            NativeID = evt.DeviceId.ToString(CultureInfo.InvariantCulture),
                            Source = MappingSourceTelldusApi,
                            Timestamp = timestamp,
                            ProcessingConditionType = EventProcessingConditionType.None
                        };

                        // An added event gets Operation Add and ignores ChangeType entirely.
                        if (evt.ChangeEvent == TelldusNativeClass.TELLSTICK_DEVICE_ADDED)
                        {
                            nativeDeviceEvent.Operation = EntityOperationType.Add;
                        }
                        else
                        {
                            nativeDeviceEvent.Operation = EntityOperationType.Modify;

                            switch (evt.ChangeType)
                            {
                                case TelldusNativeClass.TELLSTICK_CHANGE_NAME:
                                    nativeDeviceEvent.Parameters.Add(new EntityParameter() { Name = "ModifiedProperty", Value = "Name" });
                                    break;

                                case TelldusNativeClass.TELLSTICK_CHANGE_PROTOCOL:
                                    nativeDeviceEvent.Parameters.Add(new EntityParameter() { Name = "ModifiedProperty", Value = "Protocol" });
                                    break;
                                case TelldusNativeClass.TELLSTICK_CHANGE_MODEL:
                                    nativeDeviceEvent.Parameters.Add(new EntityParameter() { Name = "ModifiedProperty", Value = "Model" });
                                    break;
                                default:
                                    break;
                            }
                        }
                        return nativeDeviceEvent;
                    }
                case TelldusNativeClass.TELLSTICK_DEVICE_REMOVED:
                    {
                        // Delete events carry only the ID, source, operation and timestamp.
                        return new NativeDeviceEvent()
                        {
                            ID = -1,
                            NativeID = evt.DeviceId.ToString(CultureInfo.InvariantCulture),
                            Source = MappingSourceTelldusApi,
                            Operation = EntityOperationType.Delete,
                            Timestamp = timestamp
                        };
                    }
                // The same two cases throw here as in the int overload, so callers need the same
                // filtering.
                case TelldusNativeClass.TELLSTICK_DEVICE_STATE_CHANGED:
                    throw new InvalidOperationException("Not valid TELLSTICK_DEVICE_STATE_CHANGED");
                default:
                    throw new InvalidOperationException("Not valid DEFAULT");
            }
        }

        /// <summary>
        /// Sensor readings arrive with their own timestamp in seconds rather than a DateTime, so it
        /// is converted through ToDate; the reading stays as the original string in Value.
        /// </summary>
        public static NativeSensorEvent ToNativeEvent(string protocol, string model, int id, int dataType, string val, int timestamp, int callbackId, object obj)
        {
            NativeSensorEvent nativeSensorEvent = new NativeSensorEvent
            {
                ID = -1,
                Source = MappingSourceTelldusApi,
                Protocol = protocol,
                Model = model,
                NativeID = id.ToString(CultureInfo.InvariantCulture),
                Type = dataType == TelldusNativeClass.TELLSTICK_TEMPERATURE
                    ? SensorType.Temperature
                    : dataType == TelldusNativeClass.TELLSTICK_HUMIDITY ? SensorType.Humidity : SensorType.Unknown,
                Value = val,
                ProcessingConditionType = EventProcessingConditionType.None
            };
            // Setting Timestamp after the initializer keeps the conversion in one place; the
            // result is local time, as ToDate returns.
            nativeSensorEvent.Timestamp = ToDate(timestamp);
            return nativeSensorEvent;
        }

        public static NativeRawEvent ToNativeEvent(RawEventUnsafe evt, DateTime timestamp)
        {
            // The safe conversion gives the Data string that is split into parameters below.
            return ToNativeEvent(evt.ToSafe(), timestamp);
        }

        /// <summary>
        /// Keeps the whole raw string in RawData and also breaks it into "name:value" parameters,
        /// which TryConvertToDeviceEvent later searches by name.
        /// </summary>
        public static NativeRawEvent ToNativeEvent(RawEventSafe evt, DateTime timestamp)
        {
            NativeRawEvent nativeRawEvent = new NativeRawEvent
            {
                ID = -1,
                Source = MappingSourceTelldusApi,
                RawData = evt.Data,
                Timestamp = timestamp,
                ProcessingConditionType = EventProcessingConditionType.None
            };

            //Split data
            string[] splittedData = evt.Data.Split(';');
            foreach (string codeComponent in splittedData)
            {
                // RemoveEmptyEntries drops blanks around the colon, so "a::b" still gives the pair
                // a and b, and a third part such as "a:b:c" is ignored after the first two.
                string[] codes = codeComponent.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                // Components that yield fewer than two parts, such as the empty piece after a
                // trailing ';' or a piece with no colon, throw IndexOutOfRangeException on
                // codes[1] and are skipped by the catch, so parsing continues with the next pair.
                try
                {
                    nativeRawEvent.Parameters.Add(new EntityParameter
                    {
                        Name = codes[0],
                        Value = codes[1]
                    });
                }
                catch
                {
                    //Not valid, should not happen
                }

            }

            return nativeRawEvent;
        }

        /// <summary>
        /// Same parsing as the RawEventSafe overload, for a raw string already held in managed
        /// form; a null string throws before any parameters are added.
        /// </summary>
        public static NativeRawEvent ToNativeEvent(string rawString, DateTime timestamp)
        {
            NativeRawEvent nativeRawEvent = new NativeRawEvent
            {
                ID = -1,
                Source = MappingSourceTelldusApi,
                RawData = rawString,
                Timestamp = timestamp,
                ProcessingConditionType = EventProcessingConditionType.None
            };

            //Split data
            string[] splittedData = rawString.Split(';');
            foreach (string codeComponent in splittedData)
            {
                string[] codes = codeComponent.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    nativeRawEvent.Parameters.Add(new EntityParameter
                    {
                        Name = codes[0],
                        Value = codes[1]
                    });
                }
                catch
                {
                    //Not valid, should not happen
                }

            }

            return nativeRawEvent;
        }

        /// <summary>
        /// Sets a PointInTimeReached condition whose value is the event timestamp plus a delay,
        /// written as ticks in invariant culture; for example a timestamp of 12:00:00 with a
        /// two-second delay stores the ticks of 12:00:02.
        /// </summary>
        public static void ApplyProcessingDelayCondition(
            NativeEntityEvent evt,
            TimeSpan forcedProcessingDelay,
            TimeSpan suggestedProcessingDelayDueToExpectedChildren)
        {
            if (evt is NativeDeviceEvent nde)
            {
                // Added devices always get the suggested delay, even when it is zero, which then
                // stores the event's own timestamp as the due time.
                if (nde.Operation == EntityOperationType.Add)
                {
                    evt.ProcessingConditionType = EventProcessingConditionType.PointInTimeReached;
                    evt.ProcessingConditionValue = evt.Timestamp.Add(suggestedProcessingDelayDueToExpectedChildren).Ticks.ToString(CultureInfo.InvariantCulture);

                    // The log shows the due time formatted as a clock time with offset, while the
                    // stored value is the tick count.
                    if (LogHelper.DebugLogging) LogHelper.Logger.LogDebug("Common - Entity Mapping Operation", string.Format("Set ProcessingConditionType to {0} and ProcessingConditionValue to {1}.", evt.ProcessingConditionType, evt.Timestamp.Add(suggestedProcessingDelayDueToExpectedChildren).ToString("HH:mm:ss.ffffzzz")));
                }
                else if (nde.Operation == EntityOperationType.StateChange && !forcedProcessingDelay.Equals(TimeSpan.Zero))
                {
                    evt.ProcessingConditionType = EventProcessingConditionType.PointInTimeReached;
                    evt.ProcessingConditionValue = evt.Timestamp.Add(forcedProcessingDelay).Ticks.ToString(CultureInfo.InvariantCulture);

                    if (LogHelper.DebugLogging) LogHelper.Logger.LogDebug("Common - Entity Mapping Operation", string.Format("Set ProcessingConditionType to {0} and ProcessingConditionValue to {1}.", evt.ProcessingConditionType, evt.Timestamp.Add(forcedProcessingDelay).ToString("HH:mm:ss.ffffzzz")));
                }
            }
            else if (!forcedProcessingDelay.Equals(TimeSpan.Zero) && (evt is NativeSensorEvent || evt is NativeRawEvent))
            {
                evt.ProcessingConditionType = EventProcessingConditionType.PointInTimeReached;
                evt.ProcessingConditionValue = evt.Timestamp.Add(forcedProcessingDelay).Ticks.ToString(CultureInfo.InvariantCulture);

                if (LogHelper.DebugLogging) LogHelper.Logger.LogDebug("Common - Entity Mapping Operation", string.Format("Set ProcessingConditionType to {0} and ProcessingConditionValue to {1}.", evt.ProcessingConditionType, evt.Timestamp.Add(forcedProcessingDelay).ToString("HH:mm:ss.ffffzzz")));
            }
        }

        /// <summary>
        /// Attaches the existing Device whose NativeID equals the event's, using the first match in
        /// array order; the device types argument is not consulted.
        /// </summary>
        public static bool TryPopulateWithDeviceData(
            NativeDeviceEvent toPopulate,
            Device[] existingDevices,
            DeviceType[] existingDeviceTypes)
        {
            // An event without a NativeID returns false without logging, unlike the two lookup
            // failures below.
            if (!string.IsNullOrEmpty(toPopulate.NativeID))
            {
                // The comparison is ordinal and case-sensitive, and devices without a NativeID are
                // skipped so a null never reaches Equals.
                Device device = existingDevices.FirstOrDefault(d => !string.IsNullOrEmpty(d.NativeID) && d.NativeID.Equals(toPopulate.NativeID));

                if (device == null)
                {
                    LogHelper.Logger.LogWarning("Common - Entity Mapping Operation", string.Format("Could not find device with native ID {0} in device list.", toPopulate.NativeID));
                    return false;
                }
                else if (device.Type == null)
                {
                    LogHelper.Logger.LogWarning("Common - Entity Mapping Operation", string.Format("No associated device type for device with native ID {0} in device list.", toPopulate.NativeID));
                    return false;
                }
                else
                {
                    toPopulate.Device = device;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a parsed raw event into a StateChange device event when it carries enough keys,
        /// then finds the device by recomputing device codes for every device type with the same
        /// protocol and model.
        /// </summary>
        public static bool TryConvertToDeviceEvent(NativeRawEvent conversionCandidate, Device[] existingDevices, DeviceType[] existingDeviceTypes, out NativeDeviceEvent conversionResult)
        {
            EntityParameter codeParam = conversionCandidate.Parameters.FirstOrDefault(p => p.Name.Equals(RawDataParamNameCode));
            EntityParameter unitParam = conversionCandidate.Parameters.FirstOrDefault(p => p.Name.Equals(RawDataParamNameUnit));
            EntityParameter modelParam = conversionCandidate.Parameters.FirstOrDefault(p => p.Name.Equals(RawDataParamNameModel));
            EntityParameter protocolParam = conversionCandidate.Parameters.FirstOrDefault(p => p.Name.Equals(RawDataParamNameProtocol));
            EntityParameter houseParam = conversionCandidate.Parameters.FirstOrDefault(p => p.Name.Equals(RawDataParamNameHouse));
            EntityParameter methodParam = conversionCandidate.Parameters.FirstOrDefault(p => p.Name.Equals(RawDataParamNameMethod));

            // Requires method, model and protocol, plus either code, or both house and unit; a raw
            // event with house but no unit and no code fails here and returns false.
            if (!(codeParam == null && unitParam == null)
                && !(modelParam == null || protocolParam == null)
                && !(codeParam == null && houseParam == null)
                && methodParam != null)
            {
                // This is a device event lets parse it
                NativeDeviceEvent convertedEvent = new NativeDeviceEvent()
                {
                    ID = conversionCandidate.ID,
                    Source = MappingSourceTelldusApi,
                    FeaturedEvent = GetDeviceFeatureFromMethod(methodParam.Value),
                    Operation = EntityOperationType.StateChange,
                    Timestamp = conversionCandidate.Timestamp
                };

                // The result is assigned early so parameters can be copied into it; the paths that
                // fail below reset it to null.
                conversionResult = convertedEvent;

                // Every raw parameter is copied, including unrelated keys, so later consumers can
                // still read house, unit or code.
                foreach (var param in conversionCandidate.Parameters)
                {
                    conversionResult.Parameters.Add(param);
                }

                // Protocol compares as lower-cased text against the enum name, while model
                // compares case-sensitively against the type's model prefix; a type with an empty
                // model makes GetModelFromModelType throw out of this query.
                var eligibleTypes = existingDeviceTypes.Where(d => d.Protocol.ToString().ToLower().Equals(protocolParam.Value.ToLower()) && modelParam.Value.Equals(GetModelFromModelType(d))).ToList();

                if (!eligibleTypes.Any())
                {
                    conversionResult = null;
                    return false; // not enough information to determine type
                }

                // get possible codes
                List<KeyValuePair<string, DeviceType>> allPossibleDevices = new List<KeyValuePair<string, DeviceType>>();

                foreach (var type in eligibleTypes)
                {
                    DeviceTypeDefined definedType = DeviceTypeFactory.GetDefinedDeviceTypeByDeviceType(type);
                    string deviceCodeString;
                    // House and unit take precedence over code; if either is missing the check
                    // above guarantees code is present, so codeParam is not null in the else
                    // branch.
                    if (houseParam != null && unitParam != null)
                    {
                        deviceCodeString = definedType.GetDeviceCode(new[] { houseParam.Value, unitParam.Value });
                    }
                    else
                    {
                        deviceCodeString = definedType.GetDeviceCode(new[] { codeParam.Value });
                    }

                    // A device matches only when both its type ID and its device code agree, so
                    // the same code under another eligible type is not confused with it.
                    Device matchingDevice = existingDevices.Where(d => !string.IsNullOrEmpty(d.DeviceCode) && d.Type != null && type.ID == d.Type.ID && d.DeviceCode.Equals(deviceCodeString)).FirstOrDefault();

                    // The first eligible type, in the order the device types were supplied, that
                    // has a matching device wins.
                    if (matchingDevice != null)
                    {
                        conversionResult.Device = matchingDevice;
                        return true;
                    }
                    else
                    {
                        allPossibleDevices.Add(new KeyValuePair<string, DeviceType>(deviceCodeString, type));
                    }
                }
                if (allPossibleDevices.Count > 0)
                {
                    // With no matching device, the code computed for the first eligible type is
                    // used to build a placeholder that is disabled and has ID -1, so the event can
                    // still be processed.
                    var first = allPossibleDevices.First();

                    conversionResult.Device = new Device()
                    {
                        DeviceCode = first.Key,
                        Type = first.Value,
                        Name = TelldusDeviceNameFakeDevice,
                        ModeType = DeviceModeType.NotApplicable,
                        ID = -1,
                        Enabled = false
                    };

                    return true;
                }
                else
                {
                    return false; // Something went really wrong if we got to this point
                }
            }
            else
            {
                conversionResult = null;
                return false;
            }
        }

        //Common    
        public static DateTime ToDate(int timestamp)
        {
            // Counts the seconds from the Unix epoch; the value has Kind Unspecified, which
            // ToLocalTime treats as UTC, so 3600 becomes one hour after the epoch in UTC shown in
            // local time.
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            dateTime = dateTime.AddSeconds(timestamp);
            dateTime = dateTime.ToLocalTime();
            return dateTime;
        }

        /// <summary>
        /// Returns the part of the model before the first '-', or before the first ':' if there is
        /// no '-', else the whole model; for example "abc-def" and "abc:def" both give "abc".
        /// </summary>
        private static string GetModelFromModelType(DeviceType t)
        {
            string model = t.Model;
            if (String.IsNullOrEmpty(model))
            {
                throw new ArgumentException("Device type does not contain the required model information.");
            }
            // The hyphen is searched first, so "a:b-c" gives "a:b", not "a".
            int indexOf = model.IndexOf('-');
            if (indexOf == -1)
            {
                indexOf = model.IndexOf(':');
                if (indexOf == -1)
                {
                    indexOf = model.Length;
                }
            }
            return model.Substring(0, indexOf);
        }

        /// <summary>
        /// Matches any DeviceFeature name case-insensitively, so "turnon" maps to TurnOn. A null
        /// method throws.
        /// </summary>
        public static DeviceFeature? GetDeviceFeatureFromMethod(string method)
        {
            // Returns the first enum value whose name matches after lower-casing both sides, or
            // null when no name matches.
            Array deviceFeatures = Enum.GetValues(typeof(DeviceFeature));

            foreach (var feature in deviceFeatures)
            {
                if (feature.ToString().ToLower().Equals(method.ToLower()))
                    return (DeviceFeature)feature;
            }
            return null;
        }
    }
}

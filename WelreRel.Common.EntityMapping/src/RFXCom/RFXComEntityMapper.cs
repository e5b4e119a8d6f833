using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelreRel.Common.EntityMapping.RFXCom
{
	/// <summary>
	/// Class with mapping methods between source native entities and entities for use of the core of the application.
	/// </summary>
	public static class RFXComEntityMapper
	{
		/// <summary>
		/// Source identifier constant to populate the entity Source field with, used for RFXCom.
		/// </summary>
		public const string MappingSourceRFXCom = "RFXCom";

		/// <summary>
		/// Constant for fake device names in virtual entities.
		/// </summary>
		public const string DeviceNameFakeDevice = "Event Generated";

		/// <summary>
		/// Converts the provided raw data to a native event entity instance.
		/// </summary>
		/// <param name="data">Raw data to convert.</param>
		/// <param name="decodedData">Decoded values to add as parameters.</param>
		/// <param name="timestamp">Time of the event.</param>
		/// <returns>A native event entity instance.</returns>
		public static NativeRawEvent ToNativeEvent(string data, ICollection<KeyValuePair<string, string>> decodedData, DateTime timestamp)
		{
			// ID -1 marks an event not yet stored; None is the default condition until a
			// delay rule replaces it.
			NativeRawEvent toReturn =
				new NativeRawEvent()
				{
					ID = -1,
					Source = MappingSourceRFXCom,
					RawData = data,
					Timestamp = timestamp,
					ProcessingConditionType = EventProcessingConditionType.None
				};

			foreach (var parameter in decodedData)
			{
				// A parameter that fails to be added is skipped, so one bad decoded value does not
				// lose the whole event.
				try
				{
					toReturn.Parameters.Add(new EntityParameter { Name = parameter.Key, Value = parameter.Value });
				}
				catch { }
			}

			return toReturn;
		}

		public static void ApplyProcessingDelayCondition(NativeEntityEvent evt, TimeSpan forcedProcessingDelay, TimeSpan suggestedProcessingDelayDueToExpectedChildren)
		{
			if (evt is NativeDeviceEvent nativeDeviceEvent)
			{
				// Only Add operations get the delay meant for expected child signals, so those can
				// arrive before this event is processed; other device operations, apart from
				// StateChange, keep their existing condition.
				if (nativeDeviceEvent.Operation == EntityOperationType.Add)
				{
					evt.ProcessingConditionType = EventProcessingConditionType.PointInTimeReached;
					// The delay is stored as the due time in ticks, written with the invariant
					// culture so every reader parses the same digits; e.g. a timestamp plus a 2
					// second delay adds 20,000,000 ticks.
					evt.ProcessingConditionValue = evt.Timestamp.Add(suggestedProcessingDelayDueToExpectedChildren).Ticks.ToString(CultureInfo.InvariantCulture);

					if (LogHelper.DebugLogging)
						LogHelper.Logger.LogDebug("Common - Entity Mapping Operation", string.Format("Set ProcessingConditionType to {0} and ProcessingConditionValue to {1}.", evt.ProcessingConditionType, evt.Timestamp.Add(suggestedProcessingDelayDueToExpectedChildren).ToString("HH:mm:ss.ffffzzz")));
				}
				else if (nativeDeviceEvent.Operation == EntityOperationType.StateChange)
				{
					// A zero forced delay leaves the event's processing condition as it was rather
					// than setting a due time equal to the timestamp.
					if (!forcedProcessingDelay.Equals(TimeSpan.Zero))
					{
						evt.ProcessingConditionType = EventProcessingConditionType.PointInTimeReached;
						evt.ProcessingConditionValue = evt.Timestamp.Add(forcedProcessingDelay).Ticks.ToString(CultureInfo.InvariantCulture);

						if (LogHelper.DebugLogging)
							LogHelper.Logger.LogDebug("Common - Entity Mapping Operation", string.Format("Set ProcessingConditionType to {0} and ProcessingConditionValue to {1}.", evt.ProcessingConditionType, evt.Timestamp.Add(forcedProcessingDelay).ToString("HH:mm:ss.ffffzzz")));
					}
				}
			}
			else // not a device, but still fine to delay - this covers NativeSensorEvent and NativeRawEvent
			{
				if (!forcedProcessingDelay.Equals(TimeSpan.Zero))
				{
					// Only sensor and raw events are delayed here; any other non-device event type
					// is left unchanged even with a nonzero delay.
					if (evt is NativeSensorEvent || evt is NativeRawEvent)
					{
						evt.ProcessingConditionType = EventProcessingConditionType.PointInTimeReached;
						evt.ProcessingConditionValue = evt.Timestamp.Add(forcedProcessingDelay).Ticks.ToString(CultureInfo.InvariantCulture);

						if (LogHelper.DebugLogging)
							LogHelper.Logger.LogDebug("Common - Entity Mapping Operation", string.Format("Set ProcessingConditionType to {0} and ProcessingConditionValue to {1}.", evt.ProcessingConditionType, evt.Timestamp.Add(forcedProcessingDelay).ToString("HH:mm:ss.ffffzzz")));
					}
				}
			}
		}

		/// <summary>
		/// Returns false and leaves Device unset when the event has no native ID or no usable
		/// match.
		/// </summary>
		public static bool TryPopulateWithDeviceData(NativeDeviceEvent toPopulate, Device[] existingDevices, DeviceType[] existingDeviceTypes)
		{
			if (!string.IsNullOrEmpty(toPopulate.NativeID))
			{
				// Devices without a native ID are never matched, and the first device with an
				// equal (case-sensitive) native ID wins.
				Device associatedDevice = existingDevices.FirstOrDefault(d => !string.IsNullOrEmpty(d.NativeID) && d.NativeID.Equals(toPopulate.NativeID));

				if (associatedDevice == null)
				{
					LogHelper.Logger.LogWarning("Common - Entity Mapping Operation", string.Format("Could not find device with native ID {0} in device list.", toPopulate.NativeID));
					return false;
				}

				// A device without a type is rejected, so a populated event always carries a typed
				// device.
				if (associatedDevice.Type == null)
				{
					LogHelper.Logger.LogWarning("Common - Entity Mapping Operation", string.Format("No associated device type for device with native ID {0} in device list.", toPopulate.NativeID));
					return false;
				}

				toPopulate.Device = associatedDevice;

				return true;
			}
			else return false;
		}

		public static bool TryConvertToDeviceEvent(NativeRawEvent conversionCandidate, Device[] existingDevices, DeviceType[] existingDeviceTypes, out NativeDeviceEvent conversionResult)
		{
			// Always fails with a null result.
			conversionResult = null;
			return false;
		}
	}
}

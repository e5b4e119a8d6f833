/*
 * Turns tracked device state-change events into running kWh totals and saves one consumption row
 * per device. ProcessAndStoreTrackedConsumptionEvents loads every device and every stored
 * consumption row. For each device in the tracker, it turns the stored row into an entity, passes
 * it with the events to Calculate, converts the result back to a row and saves it. Calculate
 * resumes from the stored last state, dim level and timestamp, and charges each interval through
 * CalcKwhForPeriod. An exception for one device is logged, and the loop moves on to the next
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Devices;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.BusinessAccess.PowerConsumption
{
	public class ConsumptionCalculator
	{
		private readonly ConsumptionTracker _tracker;
		private readonly DevicePowerConsumptionDataAccess _powerConsumptionDataAccess;

		public ConsumptionCalculator(DevicePowerConsumptionDataAccess powerConsumptionDataAccess, ConsumptionTracker tracker)
		{
			this._tracker = tracker;
			this._powerConsumptionDataAccess = powerConsumptionDataAccess;
		}

		public void ProcessAndStoreTrackedConsumptionEvents()
		{
			// Keyed by device ID so each tracked device's idle and on wattage can be looked up
			// directly.
			var devices = BusinessInstances.Device.GetDevices().ToDictionary(entry => entry.ID);

			var existingPowerConsumption = _powerConsumptionDataAccess.GetDevicePowerConsumption().DevicePowerConsumption;

			foreach (var entriesForSingleDevice in _tracker.Tracked)
			{
				try
				{
					// Only the first stored row matching the device is used; when none exists,
					// Calculate builds a fresh entry instead of updating one.
					var existingPowerConsumptionEntryForDevice = existingPowerConsumption.FirstOrDefault(entry => entry.DeviceID == entriesForSingleDevice.Key);
					var existingPowerConsumptionEntry = existingPowerConsumptionEntryForDevice == null ? null : GetEntityFromRow(existingPowerConsumptionEntryForDevice);

					// A tracked ID that has no matching device is passed as a null device.
					var calculatedConsumption = Calculate(devices.ContainsKey(entriesForSingleDevice.Key) ? devices[entriesForSingleDevice.Key] : null, entriesForSingleDevice.Value, existingPowerConsumptionEntry);

					var dr = GetDataRowFromEntity(calculatedConsumption);
					_powerConsumptionDataAccess.SaveDevicePowerConsumption(dr);
				}
				catch (Exception exc)
				{
					LogHelper.Logger.LogError("BusinessAccess - Power Consumption", string.Format("Failed to process and store power consumption data. Error: {0}", LogHelper.BuildExceptionString(exc)));
				}
			}
		}

		private DeviceConsumptionEntry Calculate(Device device, ICollection<TrackedConsumptionEvent> trackedEventsToCalculate, DeviceConsumptionEntry existingPowerConsumptionEntry)
		{
			// Events are consumed in the collection's enumeration order; nothing here sorts them
			// by EventTriggered.
			var queue = new Queue<TrackedConsumptionEvent>(trackedEventsToCalculate);

			// With no stored entry or no stored state, the device is assumed Off, and timing
			// starts at the earliest tracked event, or now if there are none. When the earliest
			// event comes first, the first interval therefore has zero length.
			var lastStateCalculated = existingPowerConsumptionEntry == null || existingPowerConsumptionEntry.LastState == null ? (int)Common.Enums.DeviceState.Off : existingPowerConsumptionEntry.LastState.ID;
			var lastDimLvlCalculated = existingPowerConsumptionEntry == null ? null : existingPowerConsumptionEntry.LastDimLvl;
			var lastStateTimestamp = existingPowerConsumptionEntry == null ||
			                          existingPowerConsumptionEntry.LastTimestamp == null
				? trackedEventsToCalculate.Count > 0 ? trackedEventsToCalculate.Min(entry => entry.EventTriggered) : DateTime.Now
				: existingPowerConsumptionEntry.LastTimestamp.Value;

			Nullable<DateTime> lastTimestamp = lastStateTimestamp;

			var activeState = lastStateCalculated;
			var activeDim = lastDimLvlCalculated;

			decimal kwhConsumedSinceLastSave = 0;

			while (queue.Count > 0)
			{
				var state = queue.Dequeue();

				//skip series of same state (e.g. if 10 dim events then get only firts and last event)
				if (queue.Count == 0 || !StateAndDimLvlEquals(activeState, activeDim, state.StateId, state.DimLvl))
				{
					// The interval up to this event is charged at the state and dim level that
					// were active before it, and only then does the event become active. Example:
					// On at 10:00, On at 10:30, then dim 50 at 11:00 gives one On period, 10:00 to
					// 11:00. The 10:30 event is skipped because it repeats the active state and is
					// not the last event.
					var consumedKwhSinceLastState = CalcKwhForPeriod(lastTimestamp.Value, activeState, activeDim, state.EventTriggered,
							device.PowerConsumptionIdleW, device.PowerConsumptionOnW);

					kwhConsumedSinceLastSave += consumedKwhSinceLastState;
					
					activeState = state.StateId;
					activeDim = state.DimLvl;
					lastTimestamp = state.EventTriggered;
				}
			}

			// For a new entry, CalculationStarted records the earliest tracked event, so later
			// runs know where the total began.
			if (existingPowerConsumptionEntry == null)
			{
				return new DeviceConsumptionEntry
				{
					Device = new Device { ID = device.ID, IsLightweight = true },
					LastDimLvl = activeDim,
					LastState = new DeviceState { ID = activeState, IsLightweight = true },
					LastTimestamp = lastTimestamp,
					TotalKwh = kwhConsumedSinceLastSave,
					CalculationStarted = trackedEventsToCalculate.Count > 0 ? trackedEventsToCalculate.Min(entry => entry.EventTriggered) : DateTime.Now
				};
			}

			// An existing entry is updated in place: the new kWh is added to its total, and the
			// last state, dim level and timestamp become the resume point for the next run.
			existingPowerConsumptionEntry.TotalKwh += kwhConsumedSinceLastSave;
			existingPowerConsumptionEntry.LastTimestamp = lastTimestamp;
			existingPowerConsumptionEntry.LastState = new DeviceState { ID = activeState, IsLightweight = true};
			existingPowerConsumptionEntry.LastDimLvl = activeDim;

			return existingPowerConsumptionEntry;
		}

		private decimal CalcKwhForPeriod(DateTime startStateTimestamp, int endStateId, int? endDimLvl, DateTime endStateTimestamp, int? powerConsumptionIdleW, int? powerConsumptionOnW)
		{
			// Each period is billed at the power of the state the device was in during it, which
			// the caller passes. Example: 90 minutes gives 1.5 hours.
			double multiplyWith = (endStateTimestamp - startStateTimestamp).TotalHours;

			// Off is billed at the idle rating, and a missing rating counts as zero. Example: 2 W
			// idle for 1.5 h gives 0.002 kW × 1.5 = 0.003 kWh.
			if (endStateId == (int)Common.Enums.DeviceState.Off)
				return powerConsumptionIdleW.HasValue ? (WattToKiloWatt(powerConsumptionIdleW.Value) * Convert.ToDecimal(multiplyWith)) : 0;
			
			if (endStateId == (int)Common.Enums.DeviceState.On)
			{
				if (!powerConsumptionOnW.HasValue) return 0;
				// A dim level other than Max scales the on wattage linearly. Example: 60 W at dim
				// 50 gives 30 W, so 0.03 kW × 1.5 h = 0.045 kWh.
				if (endDimLvl.HasValue && endDimLvl.Value != (int)Common.Enums.Dim.Max) return WattToKiloWatt(WattByDimLevel(powerConsumptionOnW.Value, endDimLvl.Value)) * Convert.ToDecimal(multiplyWith);
				return WattToKiloWatt(powerConsumptionOnW.Value) * Convert.ToDecimal(multiplyWith);
			}

			// Any state other than On or Off throws here, and the caller's catch logs it, so
			// nothing is saved for that device in this run.
			throw new NotSupportedException(string.Format("State with ID {0} is not supported.", endStateId));
		}

		private static decimal WattByDimLevel(int watt, int dimLvl)
		{
			// The dim level is read as a percentage of full power.
			return (((decimal)watt) * (((decimal)dimLvl) / 100));
		}
		private static decimal WattToKiloWatt(decimal watt)
		{
			return (watt / 1000);
		}
		private static decimal WattToKiloWatt(int watt)
		{
			return (((decimal)watt) / 1000);
		}

		private bool StateAndDimLvlEquals(int lastStateCalculated, int? lastDimLvlCalculated, int curState, int? curDimLvl)
		{
			// The dim levels are compared as nullable ints, so two null levels count as equal.
			if (curState == lastStateCalculated && lastDimLvlCalculated == curDimLvl) return true;
			return false;
		}

		/// <summary>
		/// Null columns get defaults: a missing state becomes Off, a missing total becomes 0, and
		/// the remaining nullable fields stay null.
		/// </summary>
		private static DeviceConsumptionEntry GetEntityFromRow(DeviceData_V11.DevicePowerConsumptionRow dr)
		{
			return new DeviceConsumptionEntry
			{
				Device = new Device {ID = dr.DeviceID, IsLightweight = true},
				ID = dr.DevicePowerConsumptionID,
				IsLightweight = true,
				LastDimLvl = !dr.IsDevicePowerConsumptionLastDimLvlNull() ? dr.DevicePowerConsumptionLastDimLvl : (int?) null,
				LastState = new DeviceState {ID = dr.IsDevicePowerConsumptionLastStateIDNull() ? (int)Common.Enums.DeviceState.Off : dr.DevicePowerConsumptionLastStateID, IsLightweight = true},
				LastTimestamp = !dr.IsDevicePowerConsumptionLastStateTimestampNull() ? dr.DevicePowerConsumptionLastStateTimestamp : (DateTime?)null,
				TotalKwh = dr.IsDevicePowerConsumptionTotalKwhNull() ? 0 : dr.DevicePowerConsumptionTotalKwh,
				CalculationStarted = !dr.IsDevicePowerConsumptionCalcStartTimestampNull() ? dr.DevicePowerConsumptionCalcStartTimestamp : (DateTime?)null,
			};
		}

		private static DeviceData_V11.DevicePowerConsumptionRow GetDataRowFromEntity(DeviceConsumptionEntry entry)
		{
			var ds = new DeviceData_V11();
			var dr = ds.DevicePowerConsumption.NewDevicePowerConsumptionRow();

			// -1 stands in for an entry that has no device.
			dr.DeviceID = entry.Device == null ? -1 : entry.Device.ID;
			dr.DevicePowerConsumptionID = entry.ID;

			if (entry.LastDimLvl == null) dr.SetDevicePowerConsumptionLastDimLvlNull(); else dr.DevicePowerConsumptionLastDimLvl = entry.LastDimLvl.Value;
			if (entry.LastTimestamp == null) dr.SetDevicePowerConsumptionLastStateTimestampNull(); else dr.DevicePowerConsumptionLastStateTimestamp = entry.LastTimestamp.Value;
			if (entry.LastState == null) dr.SetDevicePowerConsumptionLastStateIDNull(); else dr.DevicePowerConsumptionLastStateID = entry.LastState.ID;
			if (entry.CalculationStarted == null) dr.SetDevicePowerConsumptionCalcStartTimestampNull(); else dr.DevicePowerConsumptionCalcStartTimestamp = entry.CalculationStarted.Value;
			dr.DevicePowerConsumptionTotalKwh = entry.TotalKwh;

			return dr;
		}
	}
}

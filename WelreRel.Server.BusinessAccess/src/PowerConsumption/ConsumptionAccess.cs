/*
 * Reads per-device power consumption rows through the data access layer and turns them into
 * DeviceConsumptionSummary objects, or deletes those rows. The class holds no fields, and each
 * method creates its own DevicePowerConsumptionDataAccess, so calls share no state. Both getters
 * map a row the same way. Null timestamps become null DateTime values, a null total becomes 0, and
 * the device is either loaded in full or built as a lightweight Device carrying only its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Server.DataAccess.Devices;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.BusinessAccess.PowerConsumption
{
	public sealed class ConsumptionAccess
	{
		/// <summary>
		/// Returns null, not an empty list, when the table is null or has no rows, so callers must
		/// check for null. When fillWithDeviceData is true, every row costs one GetDeviceById
		/// lookup.
		/// </summary>
		public List<DeviceConsumptionSummary> GetDeviceConsumptionSummaries(bool fillWithDeviceData)
		{
			DevicePowerConsumptionDataAccess dataAccess = new DevicePowerConsumptionDataAccess();
			DeviceData_V11 data = dataAccess.GetDevicePowerConsumption();

			DeviceData_V11.DevicePowerConsumptionDataTable consumptionTable = data.DevicePowerConsumption;
			if(null != consumptionTable && consumptionTable.Count > 0)
			{
				// Sized to the row count, since every row yields exactly one summary.
				List<DeviceConsumptionSummary> summaryList = new List<DeviceConsumptionSummary>(consumptionTable.Count);
				foreach(DeviceData_V11.DevicePowerConsumptionRow row in consumptionTable)
				{
					// Each nullable column is tested with its typed IsXxxNull method before it is
					// read, because reading a null column through a typed DataSet property throws.
					// With fillWithDeviceData false, the Device is marked IsLightweight and gets
					// only the row's DeviceID.
					DeviceConsumptionSummary summary = new DeviceConsumptionSummary
					                                   	{
					                                   		Device = fillWithDeviceData ? BusinessInstances.Device.GetDeviceById(row.DeviceID) :new Device
					                                   		                                                                                    	{
					                                   		                                                                                    		ID = row.DeviceID,
					                                   		                                                                                    		IsLightweight = true
					                                   		                                                                                    	}, 
					                                   		CalculationStarted = row.IsDevicePowerConsumptionCalcStartTimestampNull() ? (DateTime?) null : row.DevicePowerConsumptionCalcStartTimestamp, 
					                                   		ID = row.DevicePowerConsumptionID, 
					                                   		LastDataStored = row.IsDevicePowerConsumptionLastStateTimestampNull() ? (DateTime?) null : row.DevicePowerConsumptionLastStateTimestamp, 
					                                   		TotalKwh = row.IsDevicePowerConsumptionTotalKwhNull() ? 0 : row.DevicePowerConsumptionTotalKwh
					                                   	};
					summaryList.Add(summary);
				}
				return summaryList;
			}
			return null;
		}

		/// <summary>
		/// Loads the whole consumption table, takes the first row for the given device id, and maps
		/// it as the list method does; returns null when no row matches.
		/// </summary>
		public DeviceConsumptionSummary GetDeviceConsumptionSummaryByDeviceId(int deviceId, bool fillWithDeviceData)
		{
			DevicePowerConsumptionDataAccess dataAccess = new DevicePowerConsumptionDataAccess();
			DeviceData_V11 data = dataAccess.GetDevicePowerConsumption();

			// FirstOrDefault yields null when no row matches, which the check below relies on; if
			// several rows share the device id, only the first is used.
			DeviceData_V11.DevicePowerConsumptionRow row = data.DevicePowerConsumption.FirstOrDefault(entry => entry.DeviceID == deviceId);
			if(null != row)
			{
				// Uses the deviceId argument for the device rather than row.DeviceID; the two are
				// equal because of the filter above.
				DeviceConsumptionSummary summary = new DeviceConsumptionSummary
				                                   	{
				                                   		Device = fillWithDeviceData ? BusinessInstances.Device.GetDeviceById(deviceId) : new Device
				                                   		                                                                                	{
				                                   		                                                                                		ID = deviceId,
				                                   		                                                                                		IsLightweight = true
				                                   		                                                                                	}, 
				                                   		CalculationStarted = row.IsDevicePowerConsumptionCalcStartTimestampNull() ? (DateTime?) null : row.DevicePowerConsumptionCalcStartTimestamp, 
				                                   		ID = row.DevicePowerConsumptionID, 
				                                   		LastDataStored = row.IsDevicePowerConsumptionLastStateTimestampNull() ? (DateTime?) null : row.DevicePowerConsumptionLastStateTimestamp, 
				                                   		TotalKwh = row.IsDevicePowerConsumptionTotalKwhNull() ? 0 : row.DevicePowerConsumptionTotalKwh
				                                   	};
				return summary;
			}
			return null;
		}

		/// <summary>
		/// Deletes the stored consumption rows for one device through the data access layer.
		/// </summary>
		public void ResetDeviceConsumptionSummaryByDeviceId(int deviceId)
		{
			DevicePowerConsumptionDataAccess dataAccess = new DevicePowerConsumptionDataAccess();
			dataAccess.DeleteDevicePowerConsumptionByDeviceId(deviceId);
		}

		/// <summary>
		/// Deletes all stored consumption rows for every device.
		/// </summary>
		public void ResetDeviceConsumptionSummaries()
		{
			DevicePowerConsumptionDataAccess dataAccess = new DevicePowerConsumptionDataAccess();
			dataAccess.DeleteDevicePowerConsumptions();
		}
	}
}

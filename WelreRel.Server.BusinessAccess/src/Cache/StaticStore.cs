/*
 * Holds process-wide status values as static properties that any server code can read or set: file
 * watcher containers, license check results, server start time and device counts. The device count
 * setters write a debug log line only when debug logging is on and the value actually changes.
 */
#region

using System.Collections.Generic;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;
using System;
using WelreRel.Common.Entities;
using WelreRel.Common.Licensing;
using WelreRel.Common.Helpers;

#endregion

namespace WelreRel.Server.BusinessAccess.Cache
{
	public static class StaticStore
	{
		#region Public static attributes

		public static List<FileSystemWatcherEngine.FileSystemWatcherContainer> FileSystemWatcherContainers { get; set; }

		public static bool DataSourceValuesSaving { get; set; }

		public static DateTime ServerStarted { get; set; }

		public static LicenseDataContainer? LicenseDataChecked { get; set; }

		public static LicenseStatus? LicenseStatusChecked { get; set; }
		private static bool _devicesJustRefreshedFromStore;
		private static bool _licenseKeyJustSavedToStore;

		public static bool LicenseKeyJustSavedToStore
		{
			get
			{
				return _licenseKeyJustSavedToStore;
			}
			set
			{
				_licenseKeyJustSavedToStore = value;
				// Only setting the flag to true is logged; clearing it is silent.
				if (value && LogHelper.DebugLogging)
				{
					LogHelper.Logger.LogDebug("BusinessAccess - System Settings", "License key was saved to store.");
				}
			}
		}

		public static bool DevicesJustRefreshedFromStore
		{
			get
			{
				return _devicesJustRefreshedFromStore;
			}
			set
			{
				_devicesJustRefreshedFromStore = value;
			}
		}

		/// <summary>
		/// Starts at -1 until a count is stored, so the first real assignment logs a change from
		/// -1.
		/// </summary>
		private static int _devicesEnabled = -1;
		public static int DevicesEnabled
		{
			get
			{
				return _devicesEnabled;
			}
			set
			{
				if (_devicesEnabled != value && LogHelper.DebugLogging)
				{
					LogHelper.Logger.LogDebug("BusinessAccess - System Settings", string.Format("Number of devices enabled changed from {0} to {1}.", _devicesEnabled, value));
				}
				_devicesEnabled = value;
			}
		}

		/// <summary>
		/// Starts at -1 like _devicesEnabled, with the same change-only logging.
		/// </summary>
		private static int _disabledByServer = -1;

		public static int DisabledByServer
		{
			get
			{
				return _disabledByServer;
			}
			set
			{
				if (_disabledByServer != value && LogHelper.DebugLogging)
				{
					LogHelper.Logger.LogDebug("BusinessAccess - System Settings", string.Format("Number of devices disabled by server changed from {0} to {1}.", _disabledByServer, value));
				}
				_disabledByServer = value;
			}
		}

		#endregion

		/// <summary>
		/// Declared volatile so that each read sees the latest write from other threads; it starts
		/// at -1 until a mode ID is set.
		/// </summary>
		public static volatile int ActiveScheduleModeId = -1;
	}
}

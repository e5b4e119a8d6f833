using System;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Licensing;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.BusinessAccess.Cache;

namespace WelreRel.Server.BusinessAccess.Cache
{
	/// <summary>
	/// This class holds a cached state for the business logic layer and its running environment.
	/// </summary>
	public static class SettingsPool
	{
		private static TimeSpan _stateLockPeriod;

		/// <summary>
		/// The time to hold a state after a new indicator state has been put on top of the current.
		/// </summary>
		public static TimeSpan GenericStateLockPeriod
		{
			get { return _stateLockPeriod; }
			set { _stateLockPeriod = value; }
		}

		public static LicenseDataContainer LicenseData
		{
			get { return _licenseData; }
			set
			{
				_licenseData = value;
				if (_licenseData.Key == null) _licenseData.Key = string.Empty;
				if (_licenseData.Name == null) _licenseData.Name = string.Empty;
			}
		}

		public static string LicenseName
		{
			get { return _licenseData.Name; }
			set { _licenseData.Name = value == null ? string.Empty : value; }
		}

		public static string LicenseKey
		{
			get { return _licenseData.Key; }
			set { _licenseData.Key = value == null ? string.Empty : value; }
		}

		/// <summary>
		/// Updates the business logic layer cache with the given SystemSetting value.
		/// </summary>
		/// <param name="settings">Settings to update the business logic layer cache with.</param>
		public static void Update(ref SystemSetting[] settings)
		{
			if (settings == null) return;

			SystemSetting stateLockSetting = settings.FirstOrDefault(s => "GenericStateLockPeriod".Equals(s.Name));
			SystemSetting licenseKeySetting = settings.FirstOrDefault(s => "LicenseKey".Equals(s.Name));
			SystemSetting licenseNameSetting = settings.FirstOrDefault(s => "LicenseName".Equals(s.Name));

			if (stateLockSetting != null && stateLockSetting.Value != null) GenericStateLockPeriod = TimeSpan.Parse(stateLockSetting.Value.ToString());
			if (licenseKeySetting != null) LicenseKey = licenseKeySetting.Value == null ? string.Empty : licenseKeySetting.Value.ToString();
			if (licenseNameSetting != null) LicenseName = licenseNameSetting.Value == null ? string.Empty : licenseNameSetting.Value.ToString();
		}

		/// <summary>
		/// Updates the business logic layer cache with the given SystemSetting value.
		/// </summary>
		/// <param name="setting">Setting to update the business logic layer cache with.</param>
		public static void Update(ref SystemSetting setting)
		{
			if (setting == null) return;

			if ("GenericStateLockPeriod".Equals(setting.Name)) { if (setting.Value != null) GenericStateLockPeriod = TimeSpan.Parse(setting.Value.ToString()); }
			else if ("LicenseKey".Equals(setting.Name))
			{
				LicenseKey = setting.Value == null ? string.Empty : setting.Value.ToString();
			}
			else if ("LicenseName".Equals(setting.Name))
			{
				LicenseName = setting.Value == null ? string.Empty : setting.Value.ToString();
			}
		}

		private static LicenseDataContainer _licenseData = new LicenseDataContainer { Name = string.Empty, Key = string.Empty };
	}
}

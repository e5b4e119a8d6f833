/*
 * Internal contract for the platform's own device store: adding a device returns a native id, and
 * the others list native ids, delete or modify a device, and build a Device from a native id.
 */
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.PlatformStore
{
	internal interface INativeAccess
	{
		int	AddDeviceToPlatformStore(string name, string deviceCode, DeviceType type);
		int[] GetNativeIdsFromPlatformStore();
		void DeleteDeviceFromPlatformStore(int nativeId, Device[] devicesInStore);
		void ModifyDeviceInPlatformStore(string name, int nativeId, string deviceCode, DeviceType type);
		Device CreateDeviceFromPlatformStore(int nativeId);
	}
}

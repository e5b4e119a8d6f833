namespace WelreRel.Server.DataAccess.Devices
{
    /// <summary>
    /// What DeviceDataAccess.DeviceStateChanged reports: the device and its stored state id
    /// before and after the save.
    /// </summary>
    public class DeviceStateChangedArgs
    {
        public int DeviceID { get; set; }
        public int FromDeviceStateId { get; set; }
        public int ToDeviceStateId { get; set; }
    }
}

using System.ServiceModel;

namespace WelreRel.Common.Contracts.Framework.Devices
{
    /// <summary>
    /// Peripheral devices. FrameworkData lists this contract; no client calls an operation of it yet.
    /// </summary>
    [ServiceContract]
    public interface IPeripheralDeviceContract
    {
    }
}

using System;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;

namespace WelreRel.Common.Entities.DeviceTypes
{
    /// <summary>
    /// A high-level self-learning device.
    /// </summary>
    public sealed class IkeaSelfLearning : 
        DeviceTypeDefined,
        ISystemBinaryAndDimModeFocusedDeviceType
    {
        #region "Constructors"        
        /// <summary>
        /// The base constructor calls InitDelegates, so the handler is bound before any field
        /// initializers of this class would matter.
        /// </summary>
        public IkeaSelfLearning() : base() { }
        #endregion

        #region "ISystemCodeFocusedDeviceType"
        public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
        {
            get { return RegKeyIdentificationType.SystemBinaryAndDimMode; }
        }

        /// <summary>
        /// Matches the three parts: system code, binary code and dim mode.
        /// </summary>
        public override int RegKeyCount { get { return 3; } }
        #endregion

        #region "ISystemCodeRestrictedHouseCodeFocusedDeviceType"
        public int MinSystemCode { get { return 1; } }
        public int MaxSystemCode { get { return 16; } }
        #endregion

        #region "Static methods"
        /// <summary>
        /// Converts a device type to this device type.
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static IkeaSelfLearning FromDeviceType(DeviceType d)
        {
            // Copies each field by hand because a DeviceType cannot be cast to this subclass.
            IkeaSelfLearning ikea = new IkeaSelfLearning();
            ikea.Category = d.Category;
            ikea.ID = d.ID;
            ikea.IsLightweight = d.IsLightweight;
            ikea.Model = d.Model;
            ikea.Manufacturer = d.Manufacturer;
            ikea.Protocol = d.Protocol;
            ikea.Name = d.Name;

            // Supporting dtwares handling of parameter type assignments
            try
            {
                // Parameters are re-parsed from the source's string form so the new instance does
                // not share the source's parameter objects.
                ikea.Parameters =
                    Helpers.ParameterHelper.Parse(Helpers.ParameterHelper.GetParametersString(d, true), ikea, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                String parameterString = "<n/a>";
                try
                {
                    parameterString = Helpers.ParameterHelper.GetParametersString(d, true);
                }
                catch { }
                String msg = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID, parameterString);
                throw new Exception(msg, ex);
            }
            
            return ikea;
        }
        #endregion

        #region "Methods"
        protected override void InitDelegates()
        {
            // Codes take the form "system:binary:dimmode", joined with ParamSeparator.
            DeviceCodeDelegate = SystemBinaryAndDimModeCodeHandler.GetDeviceCode;
        }

        /// <summary>
        /// Returns true of false depending on whether a certain device code is valid.
        /// </summary>
        /// <param name="deviceCode"></param>
        /// <returns></returns>
        public override bool ValidateDeviceCode(string deviceCode)
        {
            // Check the device code ...
            if (deviceCode == null || deviceCode.Length == 0 || deviceCode.Length <= 4) return false;

            // Exactly three parts are required; an empty part such as "1::1" still passes, since
            // only the count is checked.
            string[] parts = deviceCode.Split(ParamSeparator);
            if (parts.Length != 3) return false;

            // Valid code
            return true;
        }

        /// <summary>
        /// Splits a device code by using the device code parameter separator. Uses String.Split method to do so.
        /// </summary>
        /// <param name="deviceCode">The device code that is to be split.</param>
        /// <returns>A string array containing the parts of the device code.</returns>
        public override string[] GetDeviceCodeParts(string deviceCode)
        {
            if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
            // Empty input gives an empty array rather than [""] from Split.
            if (deviceCode.Length == 0) return new string[] { };
            return deviceCode.Split(ParamSeparator);
        }
        #endregion
    }
}

#region Using Directives

using System;
using WelreRel.Common.Entities.DeviceTypes;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Helpers;

#endregion

namespace WelreRel.Common.Entities.DeviceTypes
{
    /// <summary>
    /// Device type that uses a 26-bit two-setting DIP remote code and a 4 bit
    /// two-setting unit code. This device is normally known as self-learning or
    /// coded.
    /// </summary>
    public sealed class TelldusSelfLearning : DeviceTypeDefined, IRemoteAndUnitFocusedDeviceType
    {
        /// <summary>
        /// Gets the id of the type of registry key used to identify receiver type and code.
        /// </summary>
        public override RegKeyIdentificationType RegKeyIdentification
        {
            // The remote code and unit number are stored as two separate registry keys, which
            // matches RegKeyCount.
            get { return RegKeyIdentificationType.RemoteAndUnit; }
        }

        /// <summary>
        /// Gets the number of registry keys which is needed to represent the device.
        /// </summary>
        public override int RegKeyCount
        {
            get { return 2; }
        }

        public int MinRemoteCode
        {
            get { return 1; }
        }

        public int MaxRemoteCode
        {
            // 67108863 is 2^26 - 1, the largest value of the 26-bit remote code. Zero is excluded
            // because MinRemoteCode is 1.
            get { return 67108863; }
        }

        public int MinUnitCode
        {
            get { return 1; }
        }

        /// <summary>
        /// The unit range 1 to 16 covers the 16 settings of the 4-bit unit code, with values taken
        /// as 1-based.
        /// </summary>
        public int MaxUnitCode
        {
            get { return 16; }
        }

        /// <summary>
        /// Initializes anonymous methods used to perform custom tasks.
        /// </summary>
        protected override void InitDelegates()
        {
            // Device codes are built by the shared remote-and-unit handler, so the format must
            // stay in step with ValidateDeviceCode and GetDeviceCodeParts.
            DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(RemoteAndUnitCodeHandler.GetDeviceCode);
        }

        /// <summary>
        /// Parses a device code into it's parts.
        /// </summary>
        /// <param name="deviceCode">The device code to be parsed.</param>
        /// <returns>An array of strings with the different parts of a device code.</returns>
        public override string[] GetDeviceCodeParts(string deviceCode)
        {
            if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
            // An empty code gives an empty array. Split alone would return one empty part here.
            if (deviceCode.Length == 0) return new string[0];

            // The parts are not validated. A remote code of 12345 with unit 2 splits into {
            // "12345", "2" }.
            return deviceCode.Split(ParamSeparator);
        }

        /// <summary>
        /// Validates a device code against this type's requirements.
        /// </summary>
        /// <param name="deviceCode">The device code to validate.</param>
        /// <returns>True if the device code pass validation, false if it fails.</returns>
        public override bool ValidateDeviceCode(string deviceCode)
        {
            if (string.IsNullOrEmpty(deviceCode)) return false;

            var codeParts = deviceCode.Split(ParamSeparator);
            // A code needs exactly one separator. A missing or extra separator fails, and so does
            // an empty part.
            if (codeParts.Length != 2) return false;

            //
            // 1: First part of the code must be an integer and be within MinRemoteCode and MaxRemoteCode.
            //
            int remoteCode;
            // TryParse rejects values beyond the Int32 range, and its default style accepts
            // surrounding whitespace and a sign. A negative value then fails the range check
            // below.
            if (!int.TryParse(codeParts[0], out remoteCode)) return false;
            if (remoteCode < MinRemoteCode || remoteCode > MaxRemoteCode) return false;

            //
            // 2: Second part of the code must be an integer and be within MinUnitCode and MaxUnitCode.
            //
            int unitCode;
            // Unit values are parsed the same way as the remote code, then limited to 1 to 16.
            if (!int.TryParse(codeParts[1], out unitCode)) return false;
            if (unitCode < MinUnitCode || unitCode > MaxUnitCode) return false;

            return true;
        }

        /// <summary>
        /// Creates a new TelldusSelfLearning from a standard device type so that
        /// it can access methods and properties in its sub-class.
        /// </summary>
        /// <param name="d">A device type of any kind.</param>
        public static TelldusSelfLearning FromDeviceType(DeviceType d)
        {
            // Only these descriptive properties are copied onto the new instance. Delegates come
            // from the constructor path through InitDelegates.
            var newType = new TelldusSelfLearning
                          {
                              Category = d.Category,
                              ID = d.ID,
                              IsLightweight = d.IsLightweight,
                              Model = d.Model,
                              Protocol = d.Protocol,
                              Name = d.Name
                          };

            try
            {
                newType.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(d, true), newType, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                var paramString = "<n/a>";
                // This rebuilds the parameter string only for the error message. A second failure
                // is swallowed so that the original exception is kept as the inner exception.
                try { paramString = ParameterHelper.GetParametersString(d, true); }
                catch { /* ignored */ }
                // The type id and the raw parameter string are included so a bad stored parameter
                // set can be found.
                throw new Exception(string.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID, paramString), ex);
            }

            return newType;
        }
    }
}

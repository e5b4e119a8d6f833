#region Using Directives

using System;
using WelreRel.Common.Entities.DeviceTypes;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities.DeviceTypes.Abstract;

#endregion

namespace WelreRel.Common.Entities.DeviceTypes
{
    /// <summary>
    /// Represents a device that uses a House Code and a Unit Code to identify itself.
    /// </summary>
    public sealed class TelldusCodeSwitch : DeviceTypeDefined, IHouseAndUnitFocusedDeviceType
    {
        /// <summary>
        /// Gets the id of the type of registry key used to identify receiver type and code.
        /// </summary>
        public override RegKeyIdentificationType RegKeyIdentification
        {
            // The house code and unit number are stored as two separate registry keys, which
            // matches RegKeyCount.
            get { return RegKeyIdentificationType.HouseAndUnit; }
        }

        /// <summary>
        /// Gets the number of registry keys which is needed to represent the device.
        /// </summary>
        public override int RegKeyCount
        {
            get { return 2; }
        }

        /// <summary>
        /// House codes run from 'A' to 'P', which is 16 letters. ValidateDeviceCode compares them
        /// as ordinal char values, so lowercase letters fall outside the range.
        /// </summary>
        public char MinHouseCode
        {
            get { return 'A'; }
        }

        public char MaxHouseCode
        {
            get { return 'P'; }
        }

        public int MinUnitCode
        {
            get { return 1; }
        }

        /// <summary>
        /// Unit codes are 1-based, so there are 16 units per house code.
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
            // Device codes are built by the shared house-and-unit handler, so the format must stay
            // in step with ValidateDeviceCode and GetDeviceCodeParts.
            DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(HouseAndUnitCodeHandler.GetDeviceCode);
        }

        /// <summary>
        /// Parses a device code into it's parts.
        /// </summary>
        /// <param name="deviceCode">The device code to be parsed.</param>
        /// <returns>An array of strings with the different parts of a device code.</returns>
        public override string[] GetDeviceCodeParts(string deviceCode)
        {
            if (deviceCode == null) throw new DeviceCodeException("Device code for device is null.");
            // An empty code gives an empty array. Split alone would return one empty part here.
            if (deviceCode.Length == 0) return new string[0];

            // The parts are not validated. For example, "B" + ParamSeparator + "3" splits into {
            // "B", "3" }.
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

            var houseCode = codeParts[0];
            var unitCode = codeParts[1];

            // 1: Check the length of the House Code.
            if (houseCode.Length != 1) return false;

            // 2: Check that the first letter is between A and P.
            var houseCodeLetter = houseCode[0];
            if (houseCodeLetter < MinHouseCode || houseCodeLetter > MaxHouseCode) return false;

            // 3: Check the value of the Unit Code.
            int unitNumber;
            // TryParse returns false on overflow rather than throwing. Its default style accepts
            // surrounding whitespace and a leading sign, so " 3" and "+3" both pass.
            if (!Int32.TryParse(unitCode, out unitNumber)) return false;
            if (unitNumber < MinUnitCode || unitNumber > MaxUnitCode) return false;

            return true;
        }

        /// <summary>
        /// Creates a new TelldusCodeSwitch from a standard device type so that
        /// it can access methods and properties in its sub-class.
        /// </summary>
        /// <param name="d">A device type of any kind.</param>
        public static TelldusCodeSwitch FromDeviceType(DeviceType d)
        {
            // Only these descriptive properties are copied onto the new instance. Delegates come
            // from the constructor path through InitDelegates.
            var newType = new TelldusCodeSwitch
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

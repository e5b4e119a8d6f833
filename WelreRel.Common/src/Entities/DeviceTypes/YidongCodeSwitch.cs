/*
 * Describes a device type addressed only by a unit number. It registers a unit-only handler as its
 * device-code delegate. A valid code is a single part holding an integer from 1 to 4, split on the
 * base class's ParamSeparator. FromDeviceType copies a general DeviceType's scalar fields and
 * re-parses its parameters, rethrowing any parse failure with the type id and the parameter
 * string.
 */
using System;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
    public sealed class YidongCodeSwitch : DeviceTypeDefined, IUnitFocusedDeviceType
    {
        public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
        {
            get
            {
                return DeviceTypeDefined.RegKeyIdentificationType.Unit;
            }
        }

        public override int RegKeyCount
        {
            get
            {
                // One registration key goes with the Unit identification reported above.
                return 1;
            }
        }

        public int MinUnitCode
        {
            get
            {
                return 1;
            }
        }
        public int MaxUnitCode
        {
            get
            {
                return 4;
            }
        }
        protected override void InitDelegates()
        {
            // The shared unit-only handler is bound here as the device-code delegate.
            this.DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(UnitCodeHandler.GetDeviceCode);
        }

        public override String[] GetDeviceCodeParts(String deviceCode)
        {
            if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
            // An empty code yields no parts rather than the single empty element that Split would
            // produce.
            if (deviceCode.Length == 0) return new string[] { };
            return deviceCode.Split(ParamSeparator);
        }
        public override Boolean ValidateDeviceCode(String deviceCode)
        {
            if ((deviceCode == null) || (deviceCode.Length == 0)) return false;

            String[] codes = deviceCode.Split(ParamSeparator);
            // The presence of any separator makes more than one part, so the code is invalid.
            if (codes.Length != 1) return false;

            String unitCode = codes[0];

            int unitCodeValue;
            // For example "3" passes, "5" fails the range check below, and "x" fails parsing.
            bool res = int.TryParse(unitCode, out unitCodeValue);
            if (!res) return false;
            if (unitCodeValue < MinUnitCode || unitCodeValue > MaxUnitCode) return false;
            return true;
        }

        /// <summary>
        /// Converts the given DeviceType abstract class to Yidong code device
        /// </summary>
        /// <param name="deviceType"></param>
        /// <returns></returns>
        public static YidongCodeSwitch FromDeviceType(DeviceType deviceType)
        {
            YidongCodeSwitch result = new YidongCodeSwitch();
            result.Category = deviceType.Category;
            result.ID = deviceType.ID;
            result.IsLightweight = deviceType.IsLightweight;
            result.Model = deviceType.Model;
            result.Protocol = deviceType.Protocol;
            result.Name = deviceType.Name;
            try
            {
                // The parameters are rebuilt through their string form, using the same round trip
                // as the house-and-unit switch.
                result.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(deviceType, true), deviceType, typeof(EntityParameter), true);
            }
            catch (Exception e)
            {
                String paramsString = "<n/a>";
                try
                {
                    // This separate try keeps "<n/a>" in the message when building the string is
                    // what threw.
                    paramsString = ParameterHelper.GetParametersString(deviceType, true);
                }
                catch
                {
                }
                String excepString = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", deviceType.ID, paramsString);
                // The original exception is kept as the inner exception, wrapped with the type id
                // and the parameter string.
                throw new Exception(excepString, e);
            }
            return result;
        }
    }
}

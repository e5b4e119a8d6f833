/*
 * Describes a device type addressed by a house letter plus a unit number. It registers a
 * house-and-unit handler as its device-code delegate and splits and validates codes on the base
 * class's ParamSeparator. A valid code has exactly two parts: one letter from A to P and an
 * integer from 1 to 16. FromDeviceType turns a general DeviceType into this type by copying its
 * scalar fields and re-parsing its parameters. A parsing failure is rethrown with the type id and
 * the parameter string.
 */
using System;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
    public sealed class WavemanCodeSwitch : DeviceTypeDefined, IHouseAndUnitFocusedDeviceType
    {
        public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
        {
            get
            {
                return DeviceTypeDefined.RegKeyIdentificationType.HouseAndUnit;
            }
        }
        /// <summary>
        /// Two registration keys go with the HouseAndUnit identification reported above.
        /// </summary>
        public override int RegKeyCount
        {
            get
            {
                return 2;
            }
        }
        public char MinHouseCode
        {
            get
            {
                return 'A';
            }
        }
        public char MaxHouseCode
        {
            get
            {
                return 'P';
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
                return 16;
            }
        }
        protected override void InitDelegates()
        {
            // The shared house-and-unit handler is bound here in place of a per-class
            // implementation.
            this.DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(HouseAndUnitCodeHandler.GetDeviceCode);
        }

        public override String[] GetDeviceCodeParts(String deviceCode)
        {
            // A null code is rejected with an ArgumentException rather than producing parts.
            if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
            // An empty code yields no parts; Split on an empty string would return one empty
            // element instead.
            if (deviceCode.Length == 0) return new string[] { };
            return deviceCode.Split(ParamSeparator);
        }
        public override Boolean ValidateDeviceCode(String deviceCode)
        {
            if ((deviceCode == null) || (deviceCode.Length == 0)) return false;

            String[] codes = deviceCode.Split(ParamSeparator);
            // Anything other than exactly two parts fails, so a missing separator or an extra one
            // is invalid.
            if (codes.Length != 2) return false;

            String houseCode = codes[0];
            String unitCode = codes[1];

            if (houseCode.Length != 1) return false;
            // This is a character comparison, so only upper-case 'A' to 'P' pass; for example "a"
            // or "Q" is rejected.
            if (houseCode[0] < this.MinHouseCode || houseCode[0] > this.MaxHouseCode) return false;

            int unitCodeValue;
            // A non-numeric unit fails here. A parsed value outside 1–16 fails on the next line:
            // for example house "C" with unit "12" is valid, with unit "17" it is not.
            bool res = int.TryParse(unitCode, out unitCodeValue);
            if (!res) return false;
            if (unitCodeValue < MinUnitCode || unitCodeValue > MaxUnitCode) return false;
            return true;
        }

        /// <summary>
        /// Converts the given DeviceType abstract class to Wavemancode device
        /// </summary>
        /// <param name="deviceType"></param>
        /// <returns></returns>
        public static WavemanCodeSwitch FromDeviceType(DeviceType deviceType)
        {
            WavemanCodeSwitch result = new WavemanCodeSwitch();
            result.Category = deviceType.Category;
            result.ID = deviceType.ID;
            result.IsLightweight = deviceType.IsLightweight;
            result.Model = deviceType.Model;
            result.Protocol = deviceType.Protocol;
            result.Name = deviceType.Name;
            try
            {
                // The parameters are rebuilt by formatting the source type's parameters to a
                // string and parsing that string back, rather than by assigning the source list.
                result.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(deviceType, true), deviceType, typeof(EntityParameter), true);
            }
            catch (Exception e)
            {
                String paramsString = "<n/a>";
                // The string is fetched again in its own try so that, if producing it was what
                // failed, the message shows "<n/a>" and the original exception still propagates.
                try
                {
                    paramsString = ParameterHelper.GetParametersString(deviceType, true);
                }
                catch
                {
                }
                String excepString = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", deviceType.ID, paramsString);
                // The original exception is kept as the inner exception, and the message carries
                // the type id for diagnosis.
                throw new Exception(excepString, e);
            }
            return result;
        }
    }
}

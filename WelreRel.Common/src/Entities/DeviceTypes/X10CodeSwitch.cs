/*
 * Describes an X10 device type addressed by a house letter and a unit number, and checks and
 * splits the device codes that carry them. A device code is the house code and the unit code
 * joined by the inherited ParamSeparator. GetDeviceCodeParts splits a code without checking it,
 * while ValidateDeviceCode requires exactly two parts and the inclusive ranges A–P and 1–16 given
 * by the Min and Max properties. FromDeviceType builds an instance from a generic DeviceType by
 * copying its fields and parsing its parameters again. InitDelegates plugs in the shared
 * house-and-unit code handler.
 */
using System;

using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
    public sealed class X10CodeSwitch : DeviceTypeDefined, IHouseAndUnitFocusedDeviceType
    {
        public override RegKeyIdentificationType RegKeyIdentification
        {
            get
            {
                return RegKeyIdentificationType.HouseAndUnit;
            }
        }

        public override int RegKeyCount
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// The bounds are inclusive, and ValidateDeviceCode compares raw character codes, so a
        /// lowercase house letter such as 'c' falls outside the range.
        /// </summary>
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
            this.DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(HouseAndUnitCodeHandler.GetDeviceCode);
        }
        
        /// <summary>
        /// Will return the parts used to identify a device. In the order House and Unit.
        /// </summary>
        /// <param name="deviceCode"></param>
        /// <returns></returns>
        public override string[] GetDeviceCodeParts(string deviceCode)
        {
            // Null throws, but an empty code gives an empty array. Any other code is split as is,
            // so a code with one or three parts is not rejected here.
            if (deviceCode == null)
                throw new ArgumentException("Device code for device is null.");
                        
            if (deviceCode.Length == 0)
                return new string[0];
            
            return deviceCode.Split(ParamSeparator);
        }

        public override bool ValidateDeviceCode(string deviceCode)
        {
            if (deviceCode == null || deviceCode.Length == 0)
                return false;

            string[] parts = deviceCode.Split(ParamSeparator);
            
            // For example, a house part 'C' and a unit part '7' pass, while a third part fails the
            // whole code.
            if(parts.Length != 2)
                return false;
            
            string house = parts[0];
            string unit = parts[1];

            if (house.Length != 1)
                return false;

            // [A(65) - P(80)]
            if ((int)house[0] < (int)this.MinHouseCode || (int)house[0] > (int)this.MaxHouseCode)
                return false;

            int unitNumber;
            // TryParse with its default styles accepts surrounding whitespace, a leading sign and
            // leading zeros, so '07' and ' 7' both give unit 7.
            bool parsedOk = Int32.TryParse(unit, out unitNumber);
            if (!parsedOk)
                return false;

            if(unitNumber < this.MinUnitCode || unitNumber > this.MaxUnitCode)
                return false;

            return true;
        }

        public static X10CodeSwitch FromDeviceType(DeviceType deviceType)
        {
            X10CodeSwitch retVal = new X10CodeSwitch();

            retVal.Category = deviceType.Category;
            retVal.ID = deviceType.ID;
            retVal.IsLightweight = deviceType.IsLightweight;
            retVal.Model = deviceType.Model;
            retVal.Protocol = deviceType.Protocol;
            retVal.Name = deviceType.Name;

            try
            {
                // Parameters are rebuilt by parsing the source's parameter string as
                // EntityParameter values. Any failure is rethrown below, wrapped with the type ID.
                retVal.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(deviceType, true), deviceType, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                string str = "<n/a>";

                // The parameter string is read again only to fill in the error message. If that
                // read fails too, '<n/a>' is kept and the second failure is swallowed, so the
                // original exception is the one that gets wrapped.
                try
                {
                    str = ParameterHelper.GetParametersString(deviceType, true);
                }
                catch { }
                
                string msg = string.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", deviceType.ID, str);
               
                throw new Exception(msg, ex);
            }
            
            return retVal;
        }
    }
}

using System;
using System.Linq;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities.DeviceTypes
{
    /// <summary>
    /// The Rising Sun protocol.
    /// </summary>
    public sealed class RisingSunCodeSwitch : DeviceTypeDefined, IHouseAndUnitFocusedDeviceType
    {
        /// <summary>
        /// Gets <see cref="DeviceTypeDefined.RegKeyIdentificationType.HouseAndUnit"/>.
        /// </summary>
        public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
        {
            get { return DeviceTypeDefined.RegKeyIdentificationType.HouseAndUnit; }
        }
        /// <summary>
        /// Gets two.
        /// </summary>
        public override int RegKeyCount
        {
            // Two keys: a house letter and a unit number.
            get { return 2; }
        }
        /// <summary>
        /// Gets A
        /// </summary>
        public char MinHouseCode { get { return 'A'; } }
        /// <summary>
        /// Gets D
        /// </summary>
        public char MaxHouseCode { get { return 'D'; } }
        /// <summary>
        /// Gets 1
        /// </summary>
        public int MinUnitCode { get { return 1; } }
        /// <summary>
        /// Gets 4
        /// </summary>
        public int MaxUnitCode { get { return 4; } }
        /// <summary>
        /// Overriden
        /// </summary>
        protected override void InitDelegates()
        {
            this.DeviceCodeDelegate = HouseAndUnitCodeHandler.GetDeviceCode;
        }

        /// <summary>
        /// Gets the device code accordingly to this device type.
        /// </summary>
        /// <param name="deviceCode">The deviceCode to parse.</param>
        /// <returns>Array containing the HighLevelCode in first position and Unit code in second position.</returns>
        public override string[] GetDeviceCodeParts(string deviceCode)
        {
            // Null is an error here, but empty text gives an empty array, so callers must handle
            // zero parts.
            if (deviceCode == null)
                throw new ArgumentException("Device code for device is null.");
            if (deviceCode.Length == 0)
                return new string[0];
            // The parts are not checked here; use ValidateDeviceCode first, e.g. "B" + separator +
            // "3" gives two parts.
            string[] tVal = deviceCode.Split(ParamSeparator);
            return tVal;
        }

        /// <summary>
        /// Validates a string value for use as device code for selected device type.
        /// </summary>
        /// <param name="deviceCode">The value to validate.</param>
        /// <returns>Boolean value.</returns>
        public override bool ValidateDeviceCode(string deviceCode)
        {
            if (deviceCode == null || deviceCode.Length == 0)
                return false;
            // Valid only as exactly two parts: one letter from A to D, then a unit from 1 to 4.
            string[] parts = deviceCode.Split(ParamSeparator);
            if (parts.Length != 2)
                return false;
            string housepart = parts[0];
            string unitpart = parts[1];
            if (housepart.Length != 1)
                return false;
            // Letter range is case-sensitive; a lower-case letter falls outside A to D.
            if (housepart[0] < MinHouseCode || housepart[0] > MaxHouseCode)
                return false;
            int unit;
            // TryParse accepts leading spaces and a sign, e.g. " +2" passes as unit 2.
            bool couldparse = Int32.TryParse(unitpart, out unit);
            if (!couldparse)
                return false;
            if (unit < MinUnitCode || unit > MaxUnitCode)
                return false;
            return true;
        }
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        /// <param name="d">The type to clone from.</param>
        public static RisingSunCodeSwitch FromDeviceType(DeviceType d)
        {
            RisingSunCodeSwitch rsc = new RisingSunCodeSwitch();
            rsc.Category = d.Category;
            rsc.ID = d.ID;
            rsc.IsLightweight = d.IsLightweight;
            rsc.Model = d.Model;
            rsc.Protocol = d.Protocol;
            rsc.Name = d.Name;
            try
            {
                // Parameters of the source d are parsed onto the new instance rsc.
                rsc.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(d,true), rsc, typeof(EntityParameter),true);
            }
            catch (Exception exc)
            {
                string o = "<n/a>";
                // Reading the parameter string again is only for the message; if that fails too,
                // "<n/a>" is shown.
                try { o = ParameterHelper.GetParametersString(d, true); }
                catch { }
                string s = string.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID,o);
                throw new Exception(s,exc);
            }
            return rsc;
        }
    }
}

/*
 * Validates a house letter and a numeric unit code against the limits exposed by the device type,
 * then joins them with the separator into codes such as "A:13". The device type must implement
 * IHouseAndUnitFocusedDeviceType; otherwise the cast throws InvalidCastException before any check
 * runs.
 */
using System;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Entities.DeviceTypes.Abstract;

namespace WelreRel.Common.Entities.DeviceTypes.Handlers
{
    /// <summary>
    /// Provides logic for handling the coding of devices controlled by a code containing a house code and a unit code.
    /// </summary>
    public static class HouseAndUnitCodeHandler
    {
        /// <summary>
        /// Gets the device code.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="codeData"></param>
        /// <param name="paramSeparator"></param>
        /// <returns></returns>
        public static string GetDeviceCode(IDeviceTypeDefined dt, string[] codeData, char paramSeparator)
        {
            IHouseAndUnitFocusedDeviceType dhu = (IHouseAndUnitFocusedDeviceType)dt;
            const int expectedArgsLength = 2;

            // Validate arguments
            if (codeData == null)
                throw new DeviceCodeException("Argument is null.", "codeData");
            if(codeData.Length != expectedArgsLength )
                throw new DeviceCodeException(String.Format("Invalid length of array codeData. Expected length is {1} but length is {0}.", codeData.Length, expectedArgsLength));

            // Both entries are checked here before ToString is called on them, which would
            // otherwise throw NullReferenceException.
            if (codeData[0] == null || codeData[1] == null)
                throw new DeviceCodeException(String.Format("Either codeData[0] or codeData[1] is null."));

            string houseCode = codeData[0].ToString();
            string unitCode = codeData[1].ToString();

            if (houseCode.Length != 1)
                throw new DeviceCodeException(String.Format("Invalid house code {0}.", houseCode));

            // The single character is compared with the bounds by its character code, so upper and
            // lower case letters differ, and the bounds decide which case passes.
            if (houseCode[0] < dhu.MinHouseCode || houseCode[0] > dhu.MaxHouseCode)
                throw new DeviceCodeException(String.Format(
                    "House code {0} is not within the valid range ({1}-{2}).", 
                    houseCode, 
                    dhu.MinHouseCode, 
                    dhu.MaxHouseCode));

            int iUnitCode;
            bool parseResult = Int32.TryParse(unitCode, out iUnitCode);
            if (parseResult == false)
            {
                // When TryParse fails, an empty string gets its own message and any other
                // non-number, such as "x1", gets the general one.
                if (String.IsNullOrEmpty(unitCode))
                    throw new DeviceCodeException(String.Format("Unit code is empty or null."));
                throw new DeviceCodeException(String.Format("Unit code {0} is not numeric.", unitCode));
            }

            // Only the parsed value is range-checked. The text as given goes into the code, so
            // "013" passes as 13 but yields "A:013".
            if (iUnitCode < dhu.MinUnitCode || iUnitCode > dhu.MaxUnitCode)
                throw new DeviceCodeException(String.Format(
                    "Unit code {0} is not within the valid range ({1}-{2}).",
                    unitCode,
                    dhu.MinUnitCode,
                    dhu.MaxUnitCode));

            // Form composite code, e.g. 'A:13'
            string deviceCode = houseCode + paramSeparator + unitCode;
            
            // Ok
            return deviceCode;
        }
    }

    
}

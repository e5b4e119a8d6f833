/*
 * Checks that the code data holds exactly one single-character house code within the type's
 * MinHouseCode to MaxHouseCode bounds. It returns that character as the whole device code and
 * never uses the separator. The type must implement IHouseFocusedDeviceType, or the cast fails
 * before validation.
 */
using System;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Entities.DeviceTypes.Abstract;

namespace WelreRel.Common.Entities.DeviceTypes.Handlers
{
    /// <summary>
    /// Provides logic for handling the coding of devices controlled by a code containing a house code only.
    /// </summary>
    public static class HouseCodeHandler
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
            IHouseFocusedDeviceType dhu = (IHouseFocusedDeviceType)dt;
            const int expectedArgsLength = 1;

            // Validate arguments
            if (codeData == null)
                throw new DeviceCodeException("Argument is null.", "codeData");
            // An array with zero or two entries is rejected here, so no extra data reaches the
            // code.
            if(codeData.Length != expectedArgsLength )
                throw new DeviceCodeException(String.Format("Invalid length of array codeData. Expected length is {1} but length is {0}.", codeData.Length, expectedArgsLength));

            if (codeData[0] == null)
                throw new DeviceCodeException(String.Format("Parameter codeData[0] is null."));

            string houseCode = codeData[0].ToString();

            // Rejects "AB" and the empty string; this also keeps houseCode[0] below from throwing
            // on an empty string.
            if (houseCode.Length != 1)
                throw new DeviceCodeException(String.Format("Invalid house code {0}.", houseCode));

            // Compared by character code: if the bounds are 'A' and 'P', then "Q" is rejected.
            if (houseCode[0] < dhu.MinHouseCode || houseCode[0] > dhu.MaxHouseCode)
                throw new DeviceCodeException(String.Format(
                    "House code {0} is not within the valid range ({1}-{2}).",
                    houseCode,
                    dhu.MinHouseCode, 
                    dhu.MaxHouseCode));

            // Ok
            return houseCode;
        }
    }

    
}

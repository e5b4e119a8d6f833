/*
 * Validates a numeric remote code and a numeric unit code against the ranges the device type
 * exposes, then joins the original texts with the separator into codes like "2:13". The type must
 * implement IRemoteAndUnitFocusedDeviceType. The remote code is checked first for length, then by
 * parsing and range, and the unit code is checked after that.
 */
using System;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Entities.DeviceTypes.Abstract;

namespace WelreRel.Common.Entities.DeviceTypes.Handlers
{
    /// <summary>
    /// Provides logic for handling the coding of devices controlled by a code containing a remote code and a unit code.
    /// </summary>
    public static class RemoteAndUnitCodeHandler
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
            IRemoteAndUnitFocusedDeviceType dru = (IRemoteAndUnitFocusedDeviceType)dt;
            const int expectedArgsLength = 2;

            // Validate arguments
            if (codeData == null)
                throw new DeviceCodeException("Argument is null.", "codeData");
            if (codeData.Length != expectedArgsLength)
                throw new DeviceCodeException(String.Format("Invalid length of array codeData. Expected length is {1} but length is {0}.", codeData.Length, expectedArgsLength));

            if (codeData[0] == null || codeData[1] == null)
                throw new DeviceCodeException(String.Format("Either codeData[0] or codeData[1] is null."));

            string remoteCode = codeData[0].ToString();
            string unitCode = codeData[1].ToString();

            // The length cap is the digit count of MaxRemoteCode. With a maximum of 16, any remote
            // code longer than two characters, such as "100", fails here before parsing.
            if (remoteCode.Length == 0 || remoteCode.Length > dru.MaxRemoteCode.ToString().Length)
                throw new DeviceCodeException(String.Format("Invalid remote code {0}.", remoteCode));

            // The whole remote code's numeric value is compared with the range.
            int iRemoteCode;
            // Non-numeric text like "ab" also lands here and is reported as out of range. A
            // leading-zero value such as "07" parses as 7 and passes if 7 is in range.
            if (!Int32.TryParse(remoteCode, out iRemoteCode) || iRemoteCode < dru.MinRemoteCode || iRemoteCode > dru.MaxRemoteCode)
                throw new DeviceCodeException(String.Format(
                    "Remote code {0} is not within the valid range ({1}-{2}).",
                    remoteCode,
                    dru.MinRemoteCode,
                    dru.MaxRemoteCode));

            int iUnitCode;
            bool parseResult = Int32.TryParse(unitCode, out iUnitCode);
            if (parseResult == false)
            {
                // The unit string comes from a non-null entry, so this test singles out the empty
                // string for its own message.
                if (String.IsNullOrEmpty(unitCode))
                    throw new DeviceCodeException(String.Format("Unit code is empty or null."));
                throw new DeviceCodeException(String.Format("Unit code {0} is not numeric.", unitCode));
            }

            // Only the parsed values are checked. The texts as given go into the code, so remote
            // "07" with unit "013" yields "07:013".
            if (iUnitCode < dru.MinUnitCode || iUnitCode > dru.MaxUnitCode)
                throw new DeviceCodeException(String.Format(
                    "Unit code {0} is not within the valid range ({1}-{2}).",
                    unitCode,
                    dru.MinUnitCode,
                    dru.MaxUnitCode));

            // Form composite code, e.g. '2:13'
            string deviceCode = remoteCode + paramSeparator + unitCode;

            // Ok
            return deviceCode;
        }
    }

    
}

using System;
using System.Linq;
using System.Text;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities.DeviceTypes.Handlers
{
    /// <summary>
    /// Provides logic for handling the coding of devices controlled by a specified binary code.
    /// </summary>
    public static class BinarySpecifiedCodeHandler
    {
        /// <summary>
        /// Gets the device code, which is the single code part as given.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="codeData"></param>
        /// <param name="paramSeparator"></param>
        /// <returns></returns>
        public static string GetDeviceCode_Brateck(IDeviceTypeDefined dt, string[] codeData, char paramSeparator)
        {
            // The cast requires the interface; the value itself is unused.
            IBinarySpecifiedFocusedDeviceType dhd = (IBinarySpecifiedFocusedDeviceType)dt;
            const int expectedArgsLength = 1;

            // Validate arguments
            if (codeData == null)
                throw new DeviceCodeException("Argument is null.", "codeData");
            if (codeData.Length != expectedArgsLength)
                throw new DeviceCodeException(String.Format("Invalid length of array codeData. Expected length is < 3 but length is {0}.", codeData.Length));

            // Form composite code
            System.Text.StringBuilder sb = new System.Text.StringBuilder(10);
            // Returned as given, with no length or digit checks.
            sb.Append(codeData[0]);
            
            // Ok
            return sb.ToString();
        }


        /// <summary>
        /// Gets the device code as a binary code string of length 10. Shorter values will be padded with zeros on the right.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="codeData"></param>
        /// <param name="paramSeparator"></param>
        /// <returns></returns>
        public static string GetDeviceCode(IDeviceTypeDefined dt, string[] codeData, char paramSeparator)
        {
            // Two accepted shapes: ten single-character parts, or a single string.
            IBinarySpecifiedFocusedDeviceType dhd = (IBinarySpecifiedFocusedDeviceType)dt;

            if (codeData == null) throw new DeviceCodeException("Argument is null.", "codeData");
            if (codeData.Length > 10) throw new DeviceCodeException(String.Format("Invalid length of array codeData. Expected length is < {1} but length is {0}.", codeData.Length, 10)); // Limited to 10 due to fixed address spaces of parameters
            
            // Validate content of codeData
            for (int i = 0; i < codeData.Length; i++)
            {
                // Ensure the item is not null
                if (codeData[i] == null) throw new DeviceCodeException(String.Format("Either codeData[{0}] is null.", i));

                // There should only be one character in the string. Can't take length of 10 like binary strings.
                if (codeData[i].ToString().Length != 1 && codeData.Length != 1) throw new DeviceCodeException(String.Format("Invalid length of codeData[{0}]. Expected length is {1} but length was {2}.", i, 1, codeData[i].ToString().Length));
            }
            
            // Form composite code
            if (codeData.Length == 10)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(10);
                // Each of the ten parts must be '0' or '1', e.g. ten parts give "0000000001".
                for (int i = 0; i < codeData.Length; i++)
                {
                    // There should only be two possible characters in the string, a zero or a one.
                    if ((codeData[i][0] != '0') && (codeData[i][0] != '1')) throw new DeviceCodeException(String.Format("CodeData at index {0} contained an invalid value. Value of {1} is not supported. Expected is 0 or 1.", i, codeData[i][0]));

                    // Append character
                    sb.Append(codeData[i]);
                }
                return sb.ToString();
            }
            else if (codeData.Length == 1)
            {
                
                // A single string is not checked for 0/1 content in either branch.
                if (codeData[0].Length == 10)
                    return codeData[0];
                else
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(10);
                    sb.Append(codeData[0]);
                    // Right-pads to ten, e.g. "101" gives "1010000000"; a string longer than ten
                    // makes Substring throw.
                    sb.Append("0000000000".Substring(0, 10 - sb.Length));
                    return sb.ToString();
                }
            }
            else throw new DeviceCodeException(String.Format("Invalid length of CodeData: {0}.", codeData.Length));            
        }
    }
}

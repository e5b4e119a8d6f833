using System;
using System.Linq;
using System.Text;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities.DeviceTypes.Handlers
{
    /// <summary>
    /// Provides logic for handling the coding of devices controlled by a code containing a system code, a binary code and a dim mode.
    /// </summary>
    public static class SystemBinaryAndDimModeCodeHandler
    {
        /// <summary>
        /// Gets the device code by joining the three code parts with the parameter separator.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="codeData"></param>
        /// <param name="paramSeparator"></param>
        /// <returns></returns>
        public static string GetDeviceCode(IDeviceTypeDefined dt, string[] codeData, char paramSeparator)
        {
            // The cast requires the interface though dhd goes unused; a wrong type still throws
            // InvalidCastException.
            ISystemBinaryAndDimModeFocusedDeviceType dhd = (ISystemBinaryAndDimModeFocusedDeviceType)dt;
            const int expectedArgsLength = 3;

            // Validate arguments
            if (codeData == null)
                throw new DeviceCodeException("Argument is null.", "codeData");
            // Exactly three parts are needed; their content is not checked.
            if (codeData.Length != expectedArgsLength)
                throw new DeviceCodeException(String.Format("Invalid length of array codeData. Expected length is < 3 but length is {0}.", codeData.Length));
          
            // Form composite code, e.g. '11:0000000001:1'
            System.Text.StringBuilder sb = new System.Text.StringBuilder(10);
            // A null part appends nothing, leaving an empty field such as ":x:y".
            sb.Append(codeData[0]);
            sb.Append(paramSeparator);
            sb.Append(codeData[1]);
            sb.Append(paramSeparator);
            sb.Append(codeData[2]);            

            // Ok
            return sb.ToString();
        }
    }
}

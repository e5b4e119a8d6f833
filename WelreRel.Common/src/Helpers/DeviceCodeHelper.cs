using System;

namespace WelreRel.Common.Helpers
{
    /// <summary>
    /// Helper class for device code.
    /// </summary>
    [Obsolete]
    public sealed class DeviceCodeHelper
    {
        /// <summary>
        /// Gets the high level code part of the given device code.
        /// </summary>
        /// <param name="deviceCode">The host code.</param>
        /// <returns>The high-level code.</returns>
        [Obsolete]
        public static string GetHouseCodePart(string deviceCode)
        {
            if (deviceCode == null)
                return null;
            // A one-character code is returned whole as the house part.
            if (deviceCode.Length < 2)
                return deviceCode;
            // Takes only the first character as the house code, e.g. "A12" gives "A".
            return deviceCode[0].ToString();
        }

        /// <summary>
        /// Gets the unit code part of the given device code.
        /// </summary>
        /// <param name="deviceCode">The unit code.</param>
        /// <returns>The unit code.</returns>
        [Obsolete]
        public static string GetUnitCodePart(string deviceCode)
        {
            if (deviceCode == null)
                return null;
            // A one-character code has no unit part and returns null instead of throwing.
            if (deviceCode.Length < 2)
                return null;
            int u;
            // Everything after the first character is the unit, e.g. "A12" gives "12"; non-numeric
            // text throws rather than returning null.
            bool couldparse = int.TryParse(deviceCode.Substring(1), out u);
            if (!couldparse)
                throw new ArgumentException(string.Format("Unit code part must be a numeric value. \"{0}\" is not valid as unit code part.", deviceCode.Substring(1)));
            return deviceCode.Substring(1);
        }
    }
}

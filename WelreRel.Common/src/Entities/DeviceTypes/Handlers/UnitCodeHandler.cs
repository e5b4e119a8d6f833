/*
 * Validates a single unit code for a device type whose unit codes lie in a numeric range, and
 * returns it as text. The only entry of codeData must parse as an integer between the type's
 * minimum and maximum, and every failure raises DeviceCodeException.
 */
using System;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities.DeviceTypes.Handlers
{
    public static class UnitCodeHandler
    {
        public static string GetDeviceCode(IDeviceTypeDefined deviceType, string[] codeData, char paramSeparator)
        {
            // The cast throws if deviceType does not implement IUnitFocusedDeviceType, before any
            // argument check runs.
            var unf = (IUnitFocusedDeviceType) deviceType;

            if (codeData == null)
                throw new DeviceCodeException("Argument is null.", "codeData");
            if (codeData.Length != 1)
                throw new DeviceCodeException(string.Format("Invalid length of array codeData. Expected length is {1} but length is {0}.", codeData.Length, 1));
            if (codeData[0] == null)
                throw new DeviceCodeException(string.Format("codeData[0] is null."));

            var unitCodeString = codeData[0].ToString();

            int unitCodeNumeric;
            var wasParsed = Int32.TryParse(unitCodeString, out unitCodeNumeric); // CultureInfo.CurrentCulture should be used implicitly
            if (!wasParsed)
            {
                if (String.IsNullOrEmpty(unitCodeString))
                    throw new DeviceCodeException(string.Format("Unit code is empty or null."));
                throw new DeviceCodeException(string.Format("Unit code {0} is not numeric.", unitCodeString));
            }
            // Both bounds are inclusive: with a range of 1-16, "16" passes and "17" fails.
            if (unitCodeNumeric < unf.MinUnitCode || unitCodeNumeric > unf.MaxUnitCode)
                throw new DeviceCodeException(string.Format("Unit code {0} is not within the valid range ({1}-{2}).",
                                                            unitCodeString, unf.MinUnitCode, unf.MaxUnitCode));

            // The original string is returned rather than the parsed number, so surrounding
            // whitespace accepted by Int32.TryParse is kept.
            return unitCodeString;
        }
    }
}

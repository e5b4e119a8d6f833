using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using WelreRel.Common.Entities;

namespace WelreRel.Common.Helpers
{
    /// <summary>
    /// Helps serializing lists.
    /// </summary>
    public sealed class ListSerializerHelper
    {
        /// <summary>
        /// Gets the serialized enum string.
        /// </summary>
        /// <param name="values">The list of enums.</param>
        /// <returns></returns>
        public static string GetEnumString(List<DeviceStateControllerType> values)
        {
            StringBuilder sb = new StringBuilder(40);

            // Enum values are written as invariant-culture integers separated by commas, for
            // example "0,2,5"; an empty list gives an empty string.
            for (int i = 0; i < values.Count; i++)
            {
                sb.Append(((int)values[i]).ToString(CultureInfo.InvariantCulture));
                if (i < values.Count - 1)
                    sb.Append(',');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets a serialized list of enums from a string.
        /// </summary>
        /// <param name="deviceStateControllerString"></param>
        /// <returns></returns>
        public static List<DeviceStateControllerType> GetList(string deviceStateControllerString)
        {
            // Null or empty input returns null, not an empty list, so callers must check for null.
            if (String.IsNullOrEmpty(deviceStateControllerString))
                return null;

            string[] values = deviceStateControllerString.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            List<DeviceStateControllerType> list = new List<DeviceStateControllerType>(values.Count());
            foreach (var value in values)
            {
                // A non-numeric entry throws, and numbers with no matching enum member are still
                // cast without any error.
                list.Add((DeviceStateControllerType)int.Parse(value));
            }

            return list;
        }
    }
}

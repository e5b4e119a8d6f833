/*
 * Keeps a static array of device ids that have extended debugging switched on and answers
 * membership checks against it. The array is refreshed only when ExtendedDebugDeviceIds is read,
 * so IsInExtendedDebugDeviceIdMode returns false until that property has been read with ids
 * configured.
 */
using System;

namespace WelreRel.Common.Helpers
{
    public static class DebugHelper
    {
        private static Int32[] _debugDeviceIds = new Int32[0];

        public static Int32[] ExtendedDebugDeviceIds
        {
            get
            {
                System.Xml.XmlNode section = ConfigHelper.GetSection("welreRel.common");

                if (section != null)
                {
                    String value = section.GetValue("extendedDebugDeviceIds");

                    if (value != null)
                    {
                        // The setting is a semicolon-separated list; for example, "3;7;x" gives
                        // three slots, and "x" fails to parse, is logged, and leaves its slot at
                        // 0.
                        String[] split = value.Split(';');
                        DebugHelper._debugDeviceIds = new Int32[split.Length];

                        for (int i = 0; i < split.Length; i++)
                        {
                            try
                            {
                                DebugHelper._debugDeviceIds[i] = Int32.Parse(split[i]);
                            }
                            catch
                            {
                                LogHelper.Logger.LogWarning("Common - Helper Operation", String.Format("Failed to enable extended debug. Invalid format {0}.", split[i]));
                            }
                        }
                    }
                }

                // When the section or the setting is missing, the array from an earlier read is
                // returned unchanged.
                return DebugHelper._debugDeviceIds;
            }
        }

        public static Boolean IsInExtendedDebugDeviceIdMode(Int32 deviceId)
        {
            // Ids below 1 never match, so the zero left in the slot of an unparseable entry cannot
            // give a hit.
            if (DebugHelper._debugDeviceIds == null
                || DebugHelper._debugDeviceIds.Length == 0
                || deviceId < 1)
                    return false;

            for (int i = 0; i < DebugHelper._debugDeviceIds.Length; i++)
            {
                if (DebugHelper._debugDeviceIds[i] == deviceId)
                    return true;
            }

            return false;
        }
    }
}

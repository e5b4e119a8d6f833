/*
 * Reports whether an object is lightweight, but returns false for every object. When debug logging
 * is on, it also writes a debug entry naming the object's type, or N/A for null.
 */
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;


namespace WelreRel.Common.Helpers
{
    internal static class LightweightHelper
    {
        public static bool GetLightweightIndication(ref object entity)
        {
            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("Common - Helper Operation", string.Format("A call was made to the method {0} to get an indication of an object's lightweight. The object checked was of type {1}. This method is not implemented and will always return false.", "GetLightweightIndication", entity == null ? "N/A" : entity.GetType().FullName));
            }

            return false;
        }
    }
}

using System;

namespace WelreRel.Server.DataAccess
{
    /// <summary>
    /// Provides an abstract interface for Data Access Objects that implement Entity Pool Stamping
    /// </summary>
    public interface IEntityPoolDataAccessor
    {
        /// <summary>
        /// Overloads return the DateTime marker that was written; the optional value sets it
        /// explicitly.
        /// </summary>
        DateTime UpdateEntityMarker(Type t);
        DateTime UpdateEntityMarker(Type t, DateTime markerValue);
        bool EntityMarkerExists(string entityName);

        /// <summary>
        /// Gets the entity marker value of the named entity.
        /// </summary>
        /// <param name="t">The type.</param>
        long GetEntityMarker(Type t);
        /// <summary>
        /// Markers are read back as long even though they are written as DateTime.
        /// </summary>
        long GetEntityMarker(string entityName);

        /// <summary>
        /// Compares a caller's stored marker against the current one for the named entity.
        /// </summary>
        bool EntityMarkerValid(string entityName, long containerMarker);
        DateTime InsertEntityMarker(string entityName);
    }
}

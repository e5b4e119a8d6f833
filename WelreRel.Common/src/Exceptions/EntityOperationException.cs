using System;
using System.Security.Permissions;

namespace WelreRel.Common.Exceptions
{
    /// <summary>
    /// Indicates there was an error during entity operations like CRUD.
    /// </summary>
    /// <remarks>
    /// That means if the error occured during retrieval of entities the type EntityDataException should be used.
    /// If the error occurs during updates or inserts this type of exception should be used.
    /// </remarks>
    public  class EntityOperationException : Exception
    {
        /// <summary>
        /// Use this for failures during inserts or updates, and EntityDataException for failures
        /// during retrieval.
        /// </summary>
        public EntityOperationException(string msg, Exception innerException)
            : base(msg, innerException)
        {

        }

        public EntityOperationException(string msg)
            : base(msg)
        {

        }
    }
}

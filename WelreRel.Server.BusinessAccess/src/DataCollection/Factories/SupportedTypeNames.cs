using System;

namespace WelreRel.Server.BusinessAccess.DataCollection.Factories
{
    /// <summary>
    /// Information surrounding what type names a command supports creation of.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SupportedTypeNames : Attribute
    {
        #region Public Members

        /// <summary>
        /// Creates SupportedTypeNames attribute class.
        /// </summary>
        /// <param name="typeName">Type name to support.</param>
        public SupportedTypeNames(string typeName)
        {
            // A single name is wrapped in a one-element array, so readers of TypeNames always get
            // an array from this constructor.
            this.TypeNames = new string[] { typeName };
        }

        /// <summary>
        /// Creates SupportedTypeNames attribute class.
        /// </summary>
        /// <param name="typeNames">Type names to support.</param>
        public SupportedTypeNames(string[] typeNames)
        {
            // The array is stored as given, so a null argument leaves TypeNames null and later
            // changes to the caller's array show through.
            this.TypeNames = typeNames;
        }

        /// <summary>
        /// Supported type names for the owning command.
        /// </summary>
        public string[] TypeNames { get; set; }

        #endregion
    }
}

using System;
using System.Xml.Serialization;

namespace WelreRel.Common.Entities.DataSources.ValueInjected
{
  /// <summary>
  /// Data source which injects values given as key/value parameters.
  /// </summary>
  public sealed class ValueInjectedDataSource : InternallyTypedDataSource
  {
        #region Constants

        /// <summary>
        /// Delimiters are several characters long so that values containing single symbols can
        /// still be split.
        /// </summary>
        public const String PARAMETER__KEY_VALUE_SET_DELIMITER = "|##|";
        public const String PARAMETER__KEY_VALUE_DELIMITER = "|][|";
        /// <summary>
        /// This marker stands for a null value, since an injected value is carried as text.
        /// </summary>
        public const String PARAMETER__NULL_VALUE_DEFINITION = "<NULL>";

  #endregion
    /// <summary>
    /// Gets a specifically typed value injected data source.
    /// </summary>
    /// <param name="ds">The generic data source to be copied.</param>
    /// <returns>
    ///  <see cref="ValueInjectedDataSource"/> instance copy of <paramref name="ds"/>.
    ///  </returns>
    public static ValueInjectedDataSource GetTypedValueInjectedDataSource(DataSource ds)
    {
      // Builds the typed instance and copies properties from the generic source into it.
      ValueInjectedDataSource ah = new ValueInjectedDataSource();
      DataSource.TransferPropertiesFromGenericToTyped(ds, ah);
      return ah;
    }



    
  }
}

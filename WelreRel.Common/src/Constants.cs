namespace WelreRel.Common
{
    /// <summary>
    /// Common constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Data contract namespace of the 2010/01 entities.
        /// </summary>
        public const string DCNS_2010_01 = "http://WelreRel.Common/Entities/2010/01";
        /// <summary>
        /// Log category for helper operations.
        /// </summary>
        public const string LOG_CATEGORY__HELPER_OPERATION = "Common - Helper Operation";
        /// <summary>
        /// Log category for licensing.
        /// </summary>
        public const string LOG_CATEGORY__LICENSING = "Common - Licensing";
        /// <summary>
        /// Log category for entity mapping operations.
        /// </summary>
        public const string LOG_CATEGORY__ENTITY_MAPPING_OPERATION = "Common - Entity Mapping Operation";
        /// <summary>
        /// Parameter name for dim percent.
        /// </summary>
        public const string PARAMETER_NAME__DIM_PERCENT = "DimPercent";
        /// <summary>
        /// Data source type name for the temperature RSS feed.
        /// </summary>
        public const string DATASOURCE_TYPE_NAME__SPECIFIC__TEMPERATUR_NU_RSS = "RSSFeed_TemperaturNu";
        /// <summary>
        /// Data source type name for a simple flat file.
        /// </summary>
        public const string DATASOURCE_TYPE_NAME__GENERIC__SIMPLE_FLAT_FILE = "FlatFile_Simple";
        /// <summary>
        /// Data source type name for a simple xml file.
        /// </summary>
        public const string DATASOURCE_TYPE_NAME__GENERIC__SIMPLE_XML_FILE = "XmlFile_Simple";
        /// <summary>
        /// Data source type name for injected values.
        /// </summary>
        public const string DATASOURCE_TYPE_NAME__GENERIC__VALUE_INJECTED = "ValueInjected";
        /// <summary>
        /// Data source type name for Telldus.
        /// </summary>
        public const string DATASOURCE_TYPE_NAME__SPECIFIC__TELLDUS = "Telldus";
        /// <summary>
        /// Supported parameters for device actions.
        /// </summary>
        public static readonly string[] SUPPORTED_PARAMETERS__DEVICE_ACTION = new string[] { PARAMETER_NAME__DIM_PERCENT };
    }
}

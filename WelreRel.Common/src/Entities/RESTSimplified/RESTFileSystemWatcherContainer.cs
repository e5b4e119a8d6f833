using System.Runtime.Serialization;

namespace WelreRel.Common.Entities.RESTSimplified
{
    /// <summary>
    /// Serializes an instance of <see cref="FileSystemWatcher"/> to a REST optimized type.
    /// </summary>
    [DataContract(Name = "RESTFileSystemWatcherContainer", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTFileSystemWatcherContainer
    {
        /// <summary>
        /// Gets or sets the Data source.
        /// </summary>
        /// <value>The Data Source.</value>
        [DataMember]
        public RESTDataSource DataSource { get; set; }

        /// <summary>
        /// Gets or sets the Data source id.
        /// </summary>
        /// <value>The Data source id.</value>
        [DataMember]
        public int DataSourceId { get; set; }

        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        [DataMember]
        public string Filter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [enable raising events].
        /// </summary>
        /// <value><c>true</c> if [enable raising events]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool EnableRaisingEvents { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [include subdirectories].
        /// </summary>
        /// <value><c>true</c> if [include subdirectories]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool IncludeSubdirectories { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        [DataMember]
        public string Path { get; set; }
    }
}

/*
 * Pairs a watched path, filter and event settings with the data source they feed, sent as a sealed
 * data contract.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.RESTEntities
{
    [DataContract(Name = "RESTFileSystemWatcherContainer", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTFileSystemWatcherContainer
    {
        /// <summary>
        /// Holds a full RESTDataSource next to a separate DataSourceId; nothing here keeps the two
        /// consistent.
        /// </summary>
        [DataMember] public RESTDataSource DataSource { get; set; }
        [DataMember] public int DataSourceId { get; set; }
        [DataMember] public string Filter { get; set; }
        [DataMember] public Boolean EnableRaisingEvents { get; set; }
        [DataMember] public Boolean IncludeSubdirectories { get; set; }
        [DataMember] public String Path { get; set; }
    }
}

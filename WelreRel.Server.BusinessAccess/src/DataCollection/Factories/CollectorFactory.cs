using System;
using System.Linq;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Factories
{
    public sealed class CollectorFactory
    {
        private static Type[] _validTypes = null;
        /// <summary>
        /// Scanned once per process; types are kept only when they carry a SupportedTypeNames
        /// attribute.
        /// </summary>
        private static Type[] ValidTypes
        {
            get
            {
                if (_validTypes == null)
                {

                    // Retrieve all available valid types at once.
                    Assembly assembly = Assembly.GetAssembly(typeof(CollectorFactory));
                    Type[] allTypes = assembly.GetTypes();
                    // Inherited attributes are included, so subclasses of an attributed collector
                    // also qualify.
                    _validTypes = allTypes.Where(t => t.GetCustomAttributes(true).FirstOrDefault(attr => attr is SupportedTypeNames) != null).ToArray();
                }
                return _validTypes;
            }
        }

        /// <summary>
        /// Returns the first collector type whose supported names contain the data source type
        /// name, or null when none matches.
        /// </summary>
        public static AbstractCollector CreateCollector(DataSource ds)
        {
            // Check if specified collector was requested. Collectors are typically named according to the type they operate on e.g. TextualCollector.
            // E.g. if a DataSet of type Base64Text is specified to use a collector of type TextualCollector, the parameter "SpecifiedCollector:TextualCollector" would be added to DataSet pertaining to it.

            EntityParameter specifiedCollectorParameter = ds.Parameters.FirstOrDefault(p => "SpecifiedCollector".Equals(p.Name));
            string collectorSpecified = specifiedCollectorParameter?.Value;
            // Any SpecifiedCollector parameter, even an empty value, makes creation throw.
            if(collectorSpecified != null)
            {
                throw new NotImplementedException("Specified Collectors Not Supported");
            }

            // Order follows the assembly's type listing, so when two collectors claim the same
            // type name the first listed one wins.
            for (int i = 0; i < ValidTypes.Length; i++)
            {
                SupportedTypeNames typeNamesAttr = ValidTypes[i].GetCustomAttributes(true).FirstOrDefault(attr => attr is SupportedTypeNames) as SupportedTypeNames;
                if(typeNamesAttr != null)
                {
                    if(typeNamesAttr.TypeNames.Contains(ds.TypeName))
                    {

                        if(LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection", string.Format("Creating collector of type {0} for DataSource with TypeName {1}.", ValidTypes[i], ds.TypeName));
                        }
                        // The collector type must have a public constructor taking the data
                        // source.
                        AbstractCollector collector = Activator.CreateInstance(ValidTypes[i], new object[]{ds}) as AbstractCollector;
                        // The address is rewritten with date formatting at creation time, not on
                        // each collection.
                        collector.Address = ds.Address.ToDateFormattedUri();
                        return collector;
                    }
                }
            }
            return null;
        }
    }
}

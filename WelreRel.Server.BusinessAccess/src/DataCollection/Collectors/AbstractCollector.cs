/*
 * Base class for collectors that fetch raw text from a data source address, either a local file or
 * an HTTP resource, and then hand out the values they collected. Concrete collectors implement
 * Collect and GetCollectedValues, typically calling GetDataFromSource and then
 * PerformDataSourceValueMapping on the values they produce. For HTTP, a collector overrider
 * registered in the static CollectorOverriders list takes precedence over a plain WebClient
 * download. The class also uses reflection to report supported type names and exposed methods, and
 * to invoke an exposed method by name with string arguments converted to the parameter types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DataSources;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection.Factories;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors
{
    public abstract class AbstractCollector
    {

        /// <summary>
        /// Static, so every collector instance consults the same overriders. The first entry whose
        /// EligableForOverride accepts the source and address wins.
        /// </summary>
        public static List<ICollectorOverrider> CollectorOverriders = new List<ICollectorOverrider>(1);

        public Uri Address { get; set; }


        /// <summary>
        /// Stays -1 when the collector is built from a DataSource, because only the int constructor
        /// assigns it.
        /// </summary>
        private int _collectorId = -1;
        public int Id { get => _collectorId; set => _collectorId = value; }
        private bool _deleteSourceDocumentWhenCollected;
        public virtual bool DeleteSourceDocumentWhenCollected { get => _deleteSourceDocumentWhenCollected; set => _deleteSourceDocumentWhenCollected = value; }

        private DataSource _ds;
        public DataSource Source { get => _ds; set => _ds = value; }


        /// <summary>
        /// Leaves Source null. Value mapping reads Source, so it needs Source assigned before use.
        /// </summary>
        protected AbstractCollector(int collectorId)
        {
            _collectorId = collectorId;
        }


        protected AbstractCollector(DataSource ds)
        {
            _ds = ds;
        }


        /// <summary>
        /// Reads the SupportedTypeNames attribute of the concrete runtime type, including inherited
        /// attributes. It returns an empty array when the attribute is absent.
        /// </summary>
        public virtual string[] GetSupportedDataSourceTypeNames()
        {
            var t = GetType();
            var attributes = t.GetCustomAttributes(true);
            var typeNameObject =
                // ReSharper disable once SuspiciousTypeConversion.Global
                attributes.FirstOrDefault(attr => attr is SupportedTypeNames) as SupportedTypeNames;
            return typeNameObject != null ? typeNameObject.TypeNames : new string[0];
        }

        

        /// <summary>
        /// Scans the public methods of the runtime type and keeps those carrying an ExposedMethod
        /// attribute. Each one is turned into a name plus parameter descriptor strings.
        /// </summary>
        public virtual ExposedMethod[] GetSupportedMethods()
        {
            var t = GetType();
            var methods = t.GetMethods().Where(m => m.GetCustomAttributes(true).Length > 0).ToArray();
            var retList = new List<ExposedMethod>();
            for (var i = 0; i < methods.Length; i++)
            {
                var attributes = methods[i].GetCustomAttributes(true);
                // ReSharper disable once SuspiciousTypeConversion.Global
                var isExposedMethod = attributes.FirstOrDefault(attr => attr is ExposedMethod) != null;
                if (isExposedMethod)
                {
                    retList.Add(CreateExposedObjectDataFromMethodInfo(methods[i]));
                }
            }
            return retList.ToArray();
        }


        /// <summary>
        /// Only methods marked ExposedMethod may run, and the argument count must match the
        /// parameter count exactly. Each string argument is converted to its parameter type before
        /// the method is invoked on this instance.
        /// </summary>
        public virtual string[] ExecuteMethod(string methodName, string[] methodParams)
        {

            if (methodName == null) throw new ArgumentException("Method argument is null.", nameof(methodName));
            var t = GetType();
            var method = t.GetMethod(methodName);
            var attributes = method.GetCustomAttributes(true);
            // ReSharper disable once SuspiciousTypeConversion.Global
            var isExposedMethod = attributes.FirstOrDefault(attr => attr is ExposedMethod) != null;
            if (!isExposedMethod)
            {
                throw new ArgumentException($"Method {methodName} is not exposed.");
            }

            // A null argument list is treated as empty, so parameterless methods can be called
            // without passing an array.
            if (methodParams == null) methodParams = new string[0];

            var invokeParams = method.GetParameters();
            if (methodParams.Length != invokeParams.Length)
                throw new ArgumentException(string.Format("Invalid length of params. Method {0} must have {1} parameter(s).", methodName, invokeParams.Length));

            var realParams = new object[invokeParams.Length];
            // Convert.ChangeType does the conversion, so "5" becomes the int 5 for an int
            // parameter. A string that cannot be parsed makes ChangeType throw.
            for (var i = 0; i < realParams.Length; i++)
            {
                var t1 = invokeParams[i].ParameterType;
                var oParam = (object)methodParams[i];
                realParams[i] = Convert.ChangeType(oParam, t1);
            }

            // Results are flattened to strings. Null gives an empty array, an array such as int[]
            // {1, 2} gives {"1", "2"}, and any other object gives a single ToString result.
            var retObject = method.Invoke(this, realParams);
            if (retObject == null)
            {
                return new string[0];
            }

            if (retObject is Array)
            {
                var retArray = new string[((Array)retObject).Length];
                for (var i = 0; i < retArray.Length; i++)
                {
                    retArray[i] = ((Array)retObject).GetValue(i).ToString();
                }
                return retArray;
            }

            return new[] { retObject.ToString() };
        }


        public abstract bool Collect();

        public abstract DataSourceValue[] GetCollectedValues();

        /// <summary>
        /// Does nothing when no string mappings are configured. Null or empty values are left
        /// untouched, and every other value is replaced in place with its mapped form.
        /// </summary>
        protected void PerformDataSourceValueMapping(DataSourceValue value)
        {
            if (value == null || Source.ValueStringMappings == null || Source.ValueStringMappings.Count == 0)
                return;

            if (!string.IsNullOrEmpty(value.Value))
                value.Value = DataSource.GetMappedValue(Source.ValueStringMappings, Source.ValueMappingContent, value.Value);

        }

        protected void PerformDataSourceValueMapping(DataSourceValue[] values)
        {
            if (values == null || values.Length == 0 || Source.ValueStringMappings == null || Source.ValueStringMappings.Count == 0)
                return;

            foreach (var value in values)
            {
                if (!string.IsNullOrEmpty(value.Value))
                    value.Value = DataSource.GetMappedValue(Source.ValueStringMappings, Source.ValueMappingContent, value.Value);
            }
        }


        /// <summary>
        /// Errors never propagate from here. Any exception is returned through ex, status becomes
        /// ErrorCollecting and the result is null.
        /// </summary>
        protected string GetDataFromSource(Uri address, out CollectorStatus status, out Exception ex)
        {
            status = CollectorStatus.NotExecuted;
            ex = null;
            string rd = null;
            try
            {
                // The scheme of the Address property picks the reader, while the reader itself
                // uses the address argument. Any scheme other than file, http or ftp falls through
                // with status NotExecuted and a null result.
                if (Address.Scheme == "file")
                {
                    GetDataFromFileDataSource(address, out status, ref rd);
                }
                else if (Address.Scheme == "http")
                {
                    GetDataFromHttpDataSource(address, out status, out rd);
                }
                else if (Address.Scheme == "ftp")
                {
                    throw new NotImplementedException("FTP Scheme not implemented");
                }

                return rd;
            }
            catch (Exception lex)
            {
                ex = lex;
                status = CollectorStatus.ErrorCollecting;
                return null;
            }
        }

        /// <summary>
        /// A missing file yields status NoData and leaves data unchanged.
        /// </summary>
        private void GetDataFromFileDataSource(Uri address, out CollectorStatus status, ref string data)
        {

            if (System.IO.File.Exists(address.LocalPath))
            {
                var path = address.LocalPath;


                // When the source deletes its files after reading them, the file is opened with
                // FileShare.Read so no other process can write to it during the read. Otherwise
                // FileShare.ReadWrite lets writers keep the file open.
                if (Source is IDeletionResponsibleDataSource deletionSource && (Source as IDeletionResponsibleDataSource).DeleteWhenRead)
                {
                    data = ReadDataFromPathWithFullLock(path);
                }
                else
                {
                    data = ReadDataFromPathWithNoLock(path);
                }

                status = CollectorStatus.ExecutedFully;
            }
            else
            {
                status = CollectorStatus.NoData;
            }


        }

        private string ReadDataFromPathWithFullLock(string localPath)
        {
            using (var fs = CreateFileStreamForReadWriteAccess(localPath))
            {
                using (var sr = new StreamReader(fs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Despite the method name, the stream is opened read-only. Only the sharing mode differs
        /// from CreateFileStreamForReadAccessOnly: this one blocks concurrent writers.
        /// </summary>
        private FileStream CreateFileStreamForReadWriteAccess(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        private FileStream CreateFileStreamForReadAccessOnly(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        private string ReadDataFromPathWithNoLock(string localPath)
        {
            using (var fs = CreateFileStreamForReadAccessOnly(localPath))
            {
                using (var sr = new StreamReader(fs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Status is set to ExecutedFully on both paths, whether the data came from an overrider or
        /// from WebClient. A failure surfaces as an exception that GetDataFromSource catches.
        /// </summary>
        private void GetDataFromHttpDataSource(Uri address, out CollectorStatus status, out string data)
        {

            if (HasCollectorOverrider(address))
            {
                var overriderResult = CollectByCollectorOverrider(address);
                data = overriderResult.Data;
            }
            else
            {

                var webClient = new WebClient();


                // Basic credentials are cached against the data source's own Address, so they are
                // offered only for requests under that URI.
                if (Source != null && Source.Impersonation != null && Source.Impersonation.Enabled)
                {
                    var cache = new CredentialCache();
                    cache.Add(Source.Address, "Basic", new NetworkCredential(Source.Impersonation.User, Source.Impersonation.Password));
                    webClient.Credentials = cache;
                }

                // On Windows the raw bytes are decoded with code page 1252. On other platforms
                // WebClient's own string decoding is used.
                if (PlatformHelper.GetPlatform() == OSPlatform.Windows)
                {
                    var bIndata = webClient.DownloadData(address);
                    data = Encoding.GetEncoding(1252).GetString(bIndata);
                }
                else
                {
                    data = webClient.DownloadString(address);
                }


            }

            // Runs after both the overrider and the WebClient paths, so text before an XML
            // declaration is always stripped.
            data = CleanFromGarbage(data);

            status = CollectorStatus.ExecutedFully;
        }

        private bool HasCollectorOverrider(Uri address)
        {
            return GetCollectorOverrider(address) != null;
        }

        /// <summary>
        /// Returns the first eligible overrider in list order, or null when the list is empty or
        /// none is eligible.
        /// </summary>
        private ICollectorOverrider GetCollectorOverrider(Uri address)
        {
            if (CollectorOverriders.Count == 0)
                return null;

            return CollectorOverriders.Where(overrider => overrider.EligableForOverride(_ds, address)).FirstOrDefault();

        }

        private CollectorResult CollectByCollectorOverrider(Uri address)
        {
            return GetCollectorOverrider(address).GetDataFromSource(address);
        }

        /// <summary>
        /// Drops everything before the first XML declaration when one appears but not at the start.
        /// For example, "abc&lt;?xml..." becomes "&lt;?xml...". Text without a declaration is
        /// returned as is.
        /// </summary>
        private string CleanFromGarbage(string data)
        {
            if (data.Contains("<?xml") && !data.StartsWith("<?xml"))
                return data.Substring(data.IndexOf("<?xml", StringComparison.Ordinal));
            return data;
        }



        protected ExposedMethod CreateExposedObjectDataFromMethodInfo(MethodInfo method)
        {
            var returnObject = new ExposedMethod { Name = method.Name };
            var parameters = method.GetParameters();
            returnObject.Parameters = parameters.Select(t => ExposedMethod.BuildParamString(t.ParameterType, t.Name)).ToArray();
            return returnObject;
        }
    }
}

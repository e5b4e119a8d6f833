/*
 * Merges the REST data of a second server into the answers the local server has already built, and
 * forwards actions on that server's items to it. Each Intercept method gets the local result as
 * DataContract XML bytes. List methods fetch the matching list from the configured address over
 * HTTP with the configured credentials, shift the remote ids up by 100000, append the remote items
 * to the local ones, usually sort them, and serialize the result again. By-id and action methods
 * call the second server only for an id above 100000, and undo the shift before building the
 * remote URL. A failure on the remote path falls back to the local bytes, or for actions to an
 * error string with intercepted set to false.
 */
using WelreRel.Server.Plugins.Interfaces;
using WelreRel.Server.Plugins.RESTSlaveCollector.Diagnostics;
using WelreRel.Server.Plugins.RESTSlaveCollector.Events;
using WelreRel.Common.Entities.RESTSimplified;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace WelreRel.Server.Plugins.RESTSlaveCollector
{
    [ServerPlugIn("Intercepts REST calls and enables merge of data from two servers.")]
    public class Plugin : IRESTInterceptor
    {
        /// <summary>
        /// Returned by the action methods when parsing or the remote call fails, and written into a
        /// failed command's Status.
        /// </summary>
        private const string ERROR = "Error";
        /// <summary>
        /// Returned by the action methods for ids that stay local; the string overload of
        /// InterceptAddCommand returns its own text instead.
        /// </summary>
        private const string NOT_INTERCEPTED = "Not intercepted";

        /// <summary>
        /// In this class, only the constructor writes through LogWriter.
        /// </summary>
        private EventLogWriter LogWriter = new EventLogWriter();

        public Plugin()
        {
            // The try covers the three setting reads. If the config file cannot be opened or a key
            // is missing, the exception is swallowed, no start message is written, and
            // construction still succeeds.
            try
            {
                // Each value is shown as "[not configured]" when null or empty. The password
                // itself is never written, only asterisks when it is set.
                string message = string.Format("Starting plugin RESTSlaveCollector. Server is configured to connect to {0} with user {1} and password to {2}", String.IsNullOrEmpty(this.Address) ? "[not configured]" : this.Address, String.IsNullOrEmpty(this.User) ? "[not configured]" : this.User, String.IsNullOrEmpty(this.Pass) ? "[not configured]" : "*********");
                EventLogEventArgs eventLogArgs = new EventLogEventArgs(System.Diagnostics.EventLogEntryType.Information, message);
                this.LogWriter.OnLogWriteRequest(this, eventLogArgs);
            }
            catch
            {
 
            }
        }

        #region Settings

        private string User
        {
            get
            {
                // OpenExeConfiguration with a file path opens that path plus ".config", so the
                // settings come from the config file next to the plugin assembly, not the host's.
                System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
                // A missing ServerUser key makes the indexer return null, so reading Value throws;
                // the Intercept catch blocks turn that into their fallback.
                return configuration.AppSettings.Settings["ServerUser"].Value;
            }
        }

        private string Pass
        {
            get
            {
                // Read in the same way as User, from the ServerPass key, once for each request
                // built.
                System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
                return configuration.AppSettings.Settings["ServerPass"].Value;
            }
        }

        private string Address
        {
            get
            {
                // ServerAddress is the base that CreateUrl prefixes to every remote path.
                System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
                return configuration.AppSettings.Settings["ServerAddress"].Value;
            }
        }

        #endregion

        #region Serialization - Deserialization

        private static byte[] ToByteArray(object o)
        {
            // using-construction guarantees disposal of the stream once we have
            // materialized it as a byte array.
            using (MemoryStream memoryStream1 = new MemoryStream())
            {
                // The serializer is bound to the runtime type of o, so a List<RESTDevice> is
                // written with its list contract and a single entity with its own.
                DataContractSerializer serializer = new DataContractSerializer(o.GetType());
                serializer.WriteObject(memoryStream1, o);
                // Rewinds to the first byte, because WriteObject left the position at the end and
                // reading from there would yield nothing.
                memoryStream1.Position = 0;
                // The array is sized from the stream length, and the int cast below holds only
                // while the XML stays under 2 GB.
                byte[] b = new byte[memoryStream1.Length];
                int size = (int)memoryStream1.Length;
                int offset = 0;

                // Copies one byte per Read call until size reaches zero or Read returns 0. For 3
                // bytes of XML this takes three passes, leaving offset 3 and size 0.
                while (size > 0)
                {
                    int read = memoryStream1.Read(b, offset, 1);
                    if (read == 0)
                        break;
                    offset += read;
                    size -= read;
                }
                return b;
            }
        }

        private static RESTEntity FromByteArrayToRESTEntity<RESTEntity>(byte[] item)
        {
            // The bytes must be XML of exactly the contract of the type parameter. Any other shape
            // throws, and the callers' catch blocks fall back on that.
            MemoryStream memoryStream = new MemoryStream(item);
            DataContractSerializer serializer = new DataContractSerializer(typeof(RESTEntity));
            return (RESTEntity)serializer.ReadObject(memoryStream);
        }

        private static List<RESTEntity> FromByteArrayToRESTEntityList<RESTEntity>(byte[] item)
        {
            MemoryStream memoryStream = new MemoryStream(item);
            // Expects the root of a List contract, so a single serialized entity passed here
            // throws rather than giving a one-item list.
            DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTEntity>));
            return (List<RESTEntity>)serializer.ReadObject(memoryStream);
        }

        private static RESTDeviceGroup FromByteArrayToRESTDataSourceGroup(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTDeviceGroup>(item);
        }

        /// <summary>
        /// These typed wrappers only fix the type parameter of the two generic readers above.
        /// </summary>
        private static List<RESTCommand> FromByteArrayToRESTCommandList(byte[] item)
        {
            return FromByteArrayToRESTEntityList<RESTCommand>(item);
        }

        private static RESTCommand FromByteArrayToRESTCommand(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTCommand>(item);
        }

        private static List<RESTDevice> FromByteArrayToRESTDeviceList(byte[] item)
        {
            return FromByteArrayToRESTEntityList<RESTDevice>(item);
        }

        private static RESTDevice FromByteArrayToRESTDevice(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTDevice>(item);
        }

        private static List<RESTDataSource> FromByteArrayToRESTDataSourceList(byte[] item)
        {
            return FromByteArrayToRESTEntityList<RESTDataSource>(item);
        }

        private static RESTDataSource FromByteArrayToRESTDataSource(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTDataSource>(item);
        }

        private static List<RESTDeviceGroup> FromByteArrayToRESTDeviceGroupList(byte[] item)
        {
            return FromByteArrayToRESTEntityList<RESTDeviceGroup>(item);
        }

        private static RESTDeviceGroup FromByteArrayToRESTDeviceGroup(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTDeviceGroup>(item);
        }

        private static List<RESTScenario> FromByteArrayToRESTScenarioList(byte[] item)
        {
            return FromByteArrayToRESTEntityList<RESTScenario>(item);
        }

        private static RESTScenario FromByteArrayToRESTScenario(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTScenario>(item);
        }

        private static List<RESTEvent> FromByteArrayToRESTEventList(byte[] item)
        {
            return FromByteArrayToRESTEntityList<RESTEvent>(item);
        }

        private static RESTEvent FromByteArrayToRESTEvent(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTEvent>(item);
        }

        private static RESTEntityLogEntry FromByteArrayToRESTEntityLogEntry(byte[] item)
        {
            return FromByteArrayToRESTEntity<RESTEntityLogEntry>(item);
        }

        private static List<RESTEntityLogEntry> FromByteArrayToRESTEntityLogEntryList(byte[] item)
        {
            return FromByteArrayToRESTEntityList<RESTEntityLogEntry>(item);
        }

        #endregion

        #region HTTP Communication

        /// <summary>
        /// Any exception, whether in serializing or in the request, is passed on to the caller.
        /// </summary>
        private string Post(string url, Object data)
        {
            string retVal = null;
            MemoryStream memoryStream1 = new MemoryStream();
            // The runtime type of data picks the contract; for InterceptAddCommand that is
            // RESTCommand.
            DataContractSerializer serializer = new DataContractSerializer(data.GetType());
            serializer.WriteObject(memoryStream1, data);
            memoryStream1.Position = 0;

            // ToArray copies the whole buffer whatever the position, so the rewind above does not
            // change what is sent.
            byte[] b1 = memoryStream1.ToArray();

            System.Net.HttpWebRequest request = GetWebRequest(url);
            request.Method = "POST";
            // The body is DataContract XML, sent as such.
            request.ContentType = "application/xml";
            // ContentLength must equal the bytes written below exactly, or the request fails.
            request.ContentLength = b1.Length;
            System.IO.Stream newStream = request.GetRequestStream();

            newStream.Write(b1, 0, b1.Length);
            // Closing the request stream completes the body before GetResponse sends the request
            // and waits.
            newStream.Close();

            // A non-success HTTP status makes GetResponse throw a WebException, which reaches the
            // caller's catch.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            StreamReader myStreamReader = new StreamReader(responseStream);

            // The body is returned as text; InterceptAddCommand discards it and treats the absence
            // of an exception as success.
            retVal = myStreamReader.ReadToEnd();

            memoryStream1.Close();
            memoryStream1.Dispose();
            return retVal;
        }

        /// <summary>
        /// As with Post, failures throw here, and the callers rely on their own catch blocks to fall
        /// back to local data.
        /// </summary>
        private byte[] Get(string url)
        {
            byte[] retVal = null;

            System.Net.HttpWebRequest request = GetWebRequest(url);
            request.Method = "GET";

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            // StreamReader consumes any byte order mark while decoding, and GetBytes below adds
            // none, so the deserializers receive the body text as plain UTF-8 bytes.
            StreamReader myStreamReader = new StreamReader(responseStream, System.Text.Encoding.UTF8);

            string sResult = myStreamReader.ReadToEnd();
            retVal = System.Text.Encoding.UTF8.GetBytes(sResult);

            response.Close();
            myStreamReader.Close();

            return retVal;
        }

        private HttpWebRequest GetWebRequest(string url)
        {
            // A new CookieContainer for each request means no cookie from one remote call is seen
            // by the next.
            CookieContainer cookies = new CookieContainer();

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            // The credentials are read from configuration again for each request, so changed
            // settings take effect without a restart.
            request.Credentials = new NetworkCredential(User, Pass);
            request.CookieContainer = cookies;
            request.PreAuthenticate = true;

            return request;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The boundary itself is excluded: 100000 reads as local and 100001 as remote. Any local
        /// id above 100000 is therefore also routed to the second server.
        /// </summary>
        public bool IsFakeId(int id)
        {
            return id > 100000; // these are no real ids, only from slave servers
        }

        /// <summary>
        /// Shifts a second-server id into the merged id space, so 42 becomes 100042.
        /// </summary>
        public int ToFakeId(int id)
        {
            return id + 100000;
        }

        /// <summary>
        /// Reverses ToFakeId, so 100042 becomes 42. The by-id device and data source lookups call
        /// it without checking IsFakeId, where 5 would become -99995.
        /// </summary>
        public int ToRealId(int id)
        {
            return id - 100000;
        }

        /// <summary>
        /// With Address "A" and query "devices/7" this gives "A/devices/7". A trailing slash on
        /// Address yields a double slash, and the query text is inserted without escaping.
        /// </summary>
        private string CreateUrl(string query)
        {
            return String.Format("{0}/{1}", this.Address, query);
        }

        /// <summary>
        /// Writes the contract XML of the runtime type of toSerialize into s at its current
        /// position.
        /// </summary>
        private void SerializeToStream(Stream s, object toSerialize)
        {
            DataContractSerializer serializer = new DataContractSerializer(toSerialize.GetType());
            serializer.WriteObject(s, toSerialize);
        }

        #endregion

        #region Command interception

        public byte[] InterceptAddCommand(byte[] item, out bool intercepted)
        {
            try
            {
                // The command is decoded from the local bytes before anything else, so undecodable
                // bytes go straight to the catch.
                RESTCommand cmd = FromByteArrayToRESTCommand(item);
                // Target must be a decimal integer; any other text throws FormatException and ends
                // in the error path.
                int targetId = int.Parse(cmd.Target);
                if (IsFakeId(targetId))
                {
                    // The target is rewritten before posting so the second server receives its own
                    // id, for example "100042" becomes "42".
                    cmd.Target = ToRealId(targetId).ToString();
                    // The Post reply is ignored. A thrown exception, such as a non-success status,
                    // is the only sign of failure.
                    this.Post(CreateUrl("commandqueue"), cmd);
                    intercepted = true;
                }
                else
                {
                    intercepted = false;
                }
                // For a remote target the returned bytes carry the rewritten target. For a local
                // one the same command is serialized again with its target unchanged.
                return Plugin.ToByteArray(cmd);

            }
            catch (Exception ex)
            {
                try
                {
                    // The command is read again from item, so the error copy carries the original
                    // target even if cmd had already been rewritten before the Post failed.
                    RESTCommand cmd = FromByteArrayToRESTCommand(item);
                    // The exception message goes into Information and Status becomes ERROR;
                    // intercepted stays false.
                    cmd.Information = ex.Message;
                    cmd.Status = ERROR;

                    intercepted = false;
                    return Plugin.ToByteArray(cmd);
                }
                catch
                {
                    // deliberately left blank so this will continue to the standard return value
                }
                
                // Reached only when item cannot be decoded at all. The original bytes are then
                // returned untouched at the end of the method.
                intercepted = false;

            }
            return item;
        }

        public string InterceptAddCommand(string operation, string target, string param1, string param2, string param3, out bool intercepted)
        {

            try
            {
                // Parsed before the id check, so a non-numeric target returns the parse error
                // message with intercepted false.
                int targetId = int.Parse(target);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);

                    // For target "100007" and operation "x" this requests
                    // "A/commandqueue?operation=x&target=7&param1=..." with values inserted
                    // unescaped. A null parameter becomes an empty value.
                    byte[] response = this.Get(CreateUrl(String.Format("commandqueue?operation={0}&target={1}&param1={2}&param2={3}&param3={4}", operation, targetId, param1, param2, param3)));

                    intercepted = true;

                    // The second server's reply is its answer serialized as a string; the string it
                    // holds goes back, as a local command's answer does.
                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                }
            }
            catch (Exception ex)
            {
                intercepted = false;
                // The exception message itself becomes the returned answer.
                return ex.Message;
            }
            // Reached only for local targets, and it is a different text from NOT_INTERCEPTED.
            return "No interception";
        }

        #endregion

        #region DataSource interception

        public byte[] InterceptGetDataSources(byte[] collectedByServer)
        {
            try
            {
                // The local list is decoded first. If those bytes are not a data source list, no
                // remote call is made and they are returned as they came.
                List<RESTDataSource> serverDataSources = Plugin.FromByteArrayToRESTDataSourceList(collectedByServer);
                string url = this.CreateUrl("datasources");

                byte[] datasources = this.Get(url);
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDataSource>));
                List<RESTDataSource> fakeDataSources = (List<RESTDataSource>)serializer.ReadObject(new MemoryStream(datasources));

                for (int i = 0; i < fakeDataSources.Count; i++)
                {
                    // Example: remote data source 5 in group 2 becomes 100005 in group 100002.
                    fakeDataSources[i].ID = this.ToFakeId(fakeDataSources[i].ID);
                    // A positive group id is shifted as for devices, to match the shifted data
                    // source group ids.
                    if (fakeDataSources[i].GroupID > 0)
                    {
                        fakeDataSources[i].GroupID = this.ToFakeId(fakeDataSources[i].GroupID);
                    }
                }

                // Remote items are appended after the local ones, which matters for the sort
                // below.
                serverDataSources.AddRange(fakeDataSources);

                // OrderBy is stable, so entries with equal names keep local before remote. Local
                // "Hall" (3) and remote "Attic" (100005) come out as Attic, then Hall.
                serverDataSources = serverDataSources.OrderBy(e => e.Name).ToList();
                return Plugin.ToByteArray(serverDataSources);
            }
            catch
 	        {
                 // This came after we started intercepting, but before response - Ignore.
             }

            // When the second server is unreachable or replies with something unreadable, its
            // items are simply missing and the local answer passes through.
            return collectedByServer;
        }

        public byte[] InterceptGetDataSourceById(string id, byte[] collectedByServer)
        {
            // A non-null local result means the id was resolved locally. The second server is
            // asked only when the local server found nothing.
            if (collectedByServer != null)
            {
                return collectedByServer;
            }

            try
            {
                // No IsFakeId test is made, so any id the local server did not resolve is shifted
                // back and requested: "100009" becomes "datasource/9".
                string url = this.CreateUrl("datasource/" + ToRealId(int.Parse(id)));

                byte[] datasource = this.Get(url);
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDataSource>));
                // The single-item reply is read as a list.
                List<RESTDataSource> fakeDataSources = (List<RESTDataSource>)serializer.ReadObject(new MemoryStream(datasource));

                for (int i = 0; i < fakeDataSources.Count; i++)
                {
                    fakeDataSources[i].ID = this.ToFakeId(fakeDataSources[i].ID);
                    if (fakeDataSources[i].GroupID > 0)
                    {
                        fakeDataSources[i].GroupID = this.ToFakeId(fakeDataSources[i].GroupID);
                    }
                }

                // Only the first element is returned. An empty list throws, and the catch then
                // returns collectedByServer, which is null on this path.
                return Plugin.ToByteArray(fakeDataSources[0]);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }
            return collectedByServer;
        }

        #endregion

        #region DataSourceGroup interception

        public byte[] InterceptGetDataSourceGroups(byte[] collectedByServer)
        {
            try
            {
                // Unlike the data source list, the remote call comes before the local bytes are
                // decoded, so a bad local payload still costs one remote request.
                string url = this.CreateUrl("datasourcegroups");

                byte[] datasourcegroups = this.Get(url);
                List<RESTDataSourceGroup> serverdataSourceGroups = Plugin.FromByteArrayToRESTEntityList<RESTDataSourceGroup>(collectedByServer);

                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDataSourceGroup>));
                List<RESTDataSourceGroup> fakeDataSourceGroups = (List<RESTDataSourceGroup>)serializer.ReadObject(new MemoryStream(datasourcegroups));

                for (int i = 0; i < fakeDataSourceGroups.Count; i++)
                {
                    // Only the group ID is shifted; the groups keep their other fields as the
                    // second server sent them.
                    fakeDataSourceGroups[i].ID = this.ToFakeId(fakeDataSourceGroups[i].ID);
                }

                serverdataSourceGroups.AddRange(fakeDataSourceGroups);
                serverdataSourceGroups = serverdataSourceGroups.OrderBy(e => e.Name).ToList();
                return Plugin.ToByteArray(serverdataSourceGroups);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        public byte[] InterceptGetDataSourceGroups(string includeDataSources, byte[] collectedByServer)
        {
            try
            {
                // The includeDataSources text is passed through verbatim as the query value.
                string url = this.CreateUrl("datasourcegroups?includedatasources=" + includeDataSources);

                byte[] datasourcegroups = this.Get(url);
                List<RESTDataSourceGroup> serverdataSourceGroups = Plugin.FromByteArrayToRESTEntityList<RESTDataSourceGroup>(collectedByServer);

                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDataSourceGroup>));
                List<RESTDataSourceGroup> fakeDataSourceGroups = (List<RESTDataSourceGroup>)serializer.ReadObject(new MemoryStream(datasourcegroups));

                for (int i = 0; i < fakeDataSourceGroups.Count; i++)
                {
                    fakeDataSourceGroups[i].ID = this.ToFakeId(fakeDataSourceGroups[i].ID);
                }

                serverdataSourceGroups.AddRange(fakeDataSourceGroups);
                serverdataSourceGroups = serverdataSourceGroups.OrderBy(e => e.Name).ToList();
                return Plugin.ToByteArray(serverdataSourceGroups);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        public byte[] InterceptGetDataSourceGroupById(string id, byte[] collectedByServer)
        {
            // Same rule as for data sources: a local hit is returned without any remote call.
            if (collectedByServer != null)
            {
                return collectedByServer;
            }

            try
            {
                int targetId = int.Parse(id);
                // An unresolved id of 100000 or less returns null without asking the second
                // server.
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);

                    byte[] datasourcegroups = this.Get(CreateUrl("datasourcegroups/" + targetId.ToString()));
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDataSourceGroup>));
                    List<RESTDataSourceGroup> fakeDataSourceGroups = (List<RESTDataSourceGroup>)serializer.ReadObject(new MemoryStream(datasourcegroups));

                    // The group id is shifted so it matches its entry in the merged list.
                    fakeDataSourceGroups[0].ID = this.ToFakeId(fakeDataSourceGroups[0].ID);
                    return Plugin.ToByteArray(fakeDataSourceGroups[0]);
                }
                else
                {
                    return collectedByServer;
                }
            }
            catch
 	        {
                 // This came after we started intercepting, but before response - Ignore.
                return collectedByServer;
            }
        }

        public byte[] InterceptGetDataSourceGroupById(string id, string includeDataSources, byte[] collectedByServer)
        {
            if (collectedByServer != null)
            {
                return collectedByServer;
            }

            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);

                    // The include flag is appended after the shifted-back id, for example
                    // "datasourcegroups/4?includedatasources=true".
                    byte[] datasourcegroups = this.Get(CreateUrl("datasourcegroups/" + targetId.ToString() + "?includedatasources=" + includeDataSources));
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDataSourceGroup>));
                    List<RESTDataSourceGroup> fakeDataSourceGroups = (List<RESTDataSourceGroup>)serializer.ReadObject(new MemoryStream(datasourcegroups));

                    fakeDataSourceGroups[0].ID = this.ToFakeId(fakeDataSourceGroups[0].ID);
                    return Plugin.ToByteArray(fakeDataSourceGroups[0]);
                }
                else
                {
                    return collectedByServer;
                }
            }
            catch
 	        {
                 // This came after we started intercepting, but before response - Ignore.
                return collectedByServer;
            }
        }

        #endregion

        #region Device interception

        public byte[] InterceptGetDevices(byte[] collectedByServer)
        {
            try
            {
                // Follows the same decode, fetch, shift, append and sort sequence as
                // InterceptGetDataSources.
                List<RESTDevice> serverDevices = Plugin.FromByteArrayToRESTDeviceList(collectedByServer);
                string url = this.CreateUrl("devices");

                byte[] devices = this.Get(url);
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDevice>));
                List<RESTDevice> fakeDevices = (List<RESTDevice>)serializer.ReadObject(new MemoryStream(devices));

                for (int i = 0; i < fakeDevices.Count; i++)
                {
                    fakeDevices[i].ID = this.ToFakeId(fakeDevices[i].ID);
                    // A GroupID of 0 or below is left unshifted, so it never lands in the remote
                    // id range.
                    if (fakeDevices[i].GroupID > 0)
                    {
                        fakeDevices[i].GroupID = this.ToFakeId(fakeDevices[i].GroupID);
                    }
                }

                serverDevices.AddRange(fakeDevices);
                serverDevices = serverDevices.OrderBy(e => e.Name).ToList();
                return Plugin.ToByteArray(serverDevices);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        /// <summary>
        /// Only a shifted groupId is looked up on the second server, turned back into that
        /// server's own id.
        /// </summary>
        public byte[] InterceptGetDevices(string groupId, byte[] collectedByServer)
        {
            try
            {
                // The local list is decoded before the group check, so bad local bytes fall to the
                // catch even for a local group.
                List<RESTDevice> serverDevices = Plugin.FromByteArrayToRESTDeviceList(collectedByServer);
                int groupIdValue = int.Parse(groupId);
                // A local group id returns the local bytes without a remote call.
                if (!IsFakeId(groupIdValue))
                {
                    return collectedByServer;
                }
                // Example: groupId "100003" requests "devices?groupid=3".
                string url = this.CreateUrl("devices?groupid=" + ToRealId(groupIdValue));

                byte[] devices = this.Get(url);
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDevice>));
                List<RESTDevice> fakeDevices = (List<RESTDevice>)serializer.ReadObject(new MemoryStream(devices));

                for (int i = 0; i < fakeDevices.Count; i++)
                {
                    fakeDevices[i].ID = this.ToFakeId(fakeDevices[i].ID);
                    if (fakeDevices[i].GroupID > 0)
                    {
                        fakeDevices[i].GroupID = this.ToFakeId(fakeDevices[i].GroupID);
                    }
                }

                // The remote group's devices are appended to whatever the local server returned
                // for this group id, then sorted by name.
                serverDevices.AddRange(fakeDevices);
                serverDevices = serverDevices.OrderBy(e => e.Name).ToList();
                return Plugin.ToByteArray(serverDevices);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        public byte[] InterceptGetDeviceById(string id, byte[] collectedByServer)
        {
            // A local hit ends the lookup. Otherwise any id is shifted back, as in
            // InterceptGetDataSourceById.
            if (collectedByServer != null)
            {
                return collectedByServer;
            }

            try
            {
                // The shifted id is turned back into the second server's own id for this lookup.
                byte[] device = this.Get(CreateUrl("devices/" + ToRealId(int.Parse(id))));
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDevice>));
                List<RESTDevice> devices = (List<RESTDevice>)serializer.ReadObject(new MemoryStream(device));
                for (int i = 0; i < devices.Count; i++)
                {
                    devices[i].ID = this.ToFakeId(devices[i].ID);
                    if (devices[i].GroupID > 0)
                    {
                        devices[i].GroupID = this.ToFakeId(devices[i].GroupID);
                    }
                }
                // Only the first device of the reply is returned. An empty reply ends in the catch
                // and returns null.
                return Plugin.ToByteArray(devices[0]);
            }
            catch
 	        {
                return collectedByServer;
             }
        }

        /// <summary>
        /// This and the following action methods share one shape: parse the id, forward only
        /// shifted ids with the action path, return the remote reply, and otherwise report
        /// NOT_INTERCEPTED or ERROR.
        /// </summary>
        public string InterceptTurnDeviceOnByDeviceId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    // Example: id "100012" requests "devices/12/turnon" on the second server.
                    byte[] response = this.Get(CreateUrl(String.Format("devices/{0}/turnon", targetId)));
                    
                    intercepted = true;

                    // The remote reply is a DataContract-serialized string, and its content is
                    // what the caller receives.
                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                // Any failure, including a non-numeric id, yields ERROR with intercepted false, so
                // the caller can tell it apart from a remote answer only through the flag.
                return ERROR;
            }
        }

        public string InterceptTurnDeviceOffByDeviceId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    byte[] response = this.Get(CreateUrl(String.Format("devices/{0}/turnoff", targetId)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        public string InterceptDimDeviceByDeviceId(string id, string level, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                // The level is parsed before the id check, so a non-numeric level gives ERROR even
                // for a local device. A level such as "050" is forwarded as 50.
                int targetLevel = int.Parse(level);

                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);

                    byte[] response = this.Get(CreateUrl(String.Format("devices/{0}/dim/{1}", targetId, targetLevel)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        public string InterceptSynchronizeDeviceByDeviceId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    // Same forwarding as turnon, with the synchronize path.
                    byte[] response = this.Get(CreateUrl(String.Format("devices/{0}/synchronize", targetId)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        public string InterceptCancelDeviceSemiAutoByDeviceId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    // Same forwarding as turnon, with the cancelsemiauto path.
                    byte[] response = this.Get(CreateUrl(String.Format("devices/{0}/cancelsemiauto", targetId)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        #endregion

        #region Device Group interception

        public byte[] InterceptGetDeviceGroups(byte[] collectedByServer)
        {
            try
            {
                string url = this.CreateUrl("devicegroups");

                // As with the data source groups, the remote list is fetched before the local
                // bytes are decoded.
                byte[] devicegroups = this.Get(url);
                List<RESTDeviceGroup> serverdevicegroups = Plugin.FromByteArrayToRESTDeviceGroupList(collectedByServer);

                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDeviceGroup>));
                List<RESTDeviceGroup> fakeDeviceGroups = (List<RESTDeviceGroup>)serializer.ReadObject(new MemoryStream(devicegroups));

                for (int i = 0; i < fakeDeviceGroups.Count; i++)
                {
                    // Only the group ID is shifted, which lets the by-id and action methods below
                    // recognise these groups as remote.
                    fakeDeviceGroups[i].ID = this.ToFakeId(fakeDeviceGroups[i].ID);
                }

                serverdevicegroups.AddRange(fakeDeviceGroups);
                serverdevicegroups = serverdevicegroups.OrderBy(e => e.Name).ToList();
                return Plugin.ToByteArray(serverdevicegroups);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        public byte[] InterceptGetDeviceGroups(string includeDevices, byte[] collectedByServer)
        {
            try
            {
                // includeDevices is passed through verbatim as the query value.
                string url = this.CreateUrl("devicegroups?includedevices=" + includeDevices);

                byte[] devicegroups = this.Get(url);
                List<RESTDeviceGroup> serverdevicegroups = Plugin.FromByteArrayToRESTDeviceGroupList(collectedByServer);

                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDeviceGroup>));
                List<RESTDeviceGroup> fakeDeviceGroups = (List<RESTDeviceGroup>)serializer.ReadObject(new MemoryStream(devicegroups));

                for (int i = 0; i < fakeDeviceGroups.Count; i++)
                {
                    fakeDeviceGroups[i].ID = this.ToFakeId(fakeDeviceGroups[i].ID);
                }

                serverdevicegroups.AddRange(fakeDeviceGroups);
                serverdevicegroups = serverdevicegroups.OrderBy(e => e.Name).ToList();
                return Plugin.ToByteArray(serverdevicegroups);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        public byte[] InterceptGetDeviceGroupById(string id, byte[] collectedByServer)
        {
            // A non-null local result is returned without any remote call.
            if (collectedByServer != null)
            {
                return collectedByServer;
            }

            try
            {
                int targetId = int.Parse(id);
                // An unresolved id of 100000 or less returns null without asking the second
                // server.
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);

                    byte[] devicegroups = this.Get(CreateUrl("devicegroups/" + targetId.ToString()));
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDeviceGroup>));
                    List<RESTDeviceGroup> fakeDeviceGroups = (List<RESTDeviceGroup>)serializer.ReadObject(new MemoryStream(devicegroups));

                    // The returned group keeps the id the second server gave it; no ToFakeId is
                    // applied on this path.
                    return Plugin.ToByteArray(fakeDeviceGroups[0]);
                }
                else
                {
                    return collectedByServer;
                }
            }
            catch
 	        {
                 // This came after we started intercepting, but before response - Ignore.
                return collectedByServer;
            }
        }

        public byte[] InterceptGetDeviceGroupById(string id, string includeDevices, byte[] collectedByServer)
        {
            if (collectedByServer != null)
            {
                return collectedByServer;
            }

            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);

                    // Builds "devicegroups/{real id}?includedevices=..." and, as in the overload
                    // above, returns the first group as it came.
                    byte[] devicegroups = this.Get(CreateUrl("devicegroups/" + targetId.ToString() + "?includedevices=" + includeDevices));
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTDeviceGroup>));
                    List<RESTDeviceGroup> fakeDeviceGroups = (List<RESTDeviceGroup>)serializer.ReadObject(new MemoryStream(devicegroups));

                    return Plugin.ToByteArray(fakeDeviceGroups[0]);
                }
                else
                {
                    return collectedByServer;
                }
            }
            catch
 	        {
                 // This came after we started intercepting, but before response - Ignore.
                return collectedByServer;
            }
        }

        public string InterceptTurnDeviceGroupOnByDeviceGroupId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    // Example: id "100004" requests "devicegroups/4/turnon".
                    byte[] response = this.Get(CreateUrl(String.Format("devicegroups/{0}/turnon", targetId)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        public string InterceptTurnDeviceGroupOffByDeviceGroupId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    byte[] response = this.Get(CreateUrl(String.Format("devicegroups/{0}/turnoff", targetId)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        public string InterceptDimDeviceGroupByDeviceGroupId(string id, string level, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                // As with devices, the level is parsed before the id check, so a bad level gives
                // ERROR for every group.
                int targetLevel = int.Parse(level);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    byte[] response = this.Get(CreateUrl(String.Format("devicegroups/{0}/dim/{1}", targetId, targetLevel)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        public string InterceptSynchronizeDeviceGroupByDeviceGroupId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    // Same forwarding as the group turnon, with the synchronize path.
                    byte[] response = this.Get(CreateUrl(String.Format("devicegroups/{0}/synchronize", targetId)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        public string InterceptCancelDeviceGroupSemiAutoByDeviceGroupId(string id, out bool intercepted)
        {
            try
            {
                int targetId = int.Parse(id);
                if (IsFakeId(targetId))
                {
                    targetId = ToRealId(targetId);
                    // Same forwarding as the group turnon, with the cancelsemiauto path.
                    byte[] response = this.Get(CreateUrl(String.Format("devicegroups/{0}/cancelsemiauto", targetId)));

                    intercepted = true;

                    return FromByteArrayToRESTEntity<string>(response);
                }
                else
                {
                    intercepted = false;
                    return NOT_INTERCEPTED;
                }
            }
            catch
            {
                intercepted = false;
                return ERROR;
            }
        }

        #endregion

        #region Event interception

        public byte[] InterceptGetFutureEvents(int maxCount, byte[] collectedByServer)
        {
            try
            {
                List<RESTEvent> serverEvents = Plugin.FromByteArrayToRESTEventList(collectedByServer);
                // The same maxCount goes to the second server, so each side is limited on its own.
                string url = this.CreateUrl(String.Format("events/future?maxcount={0}", maxCount));

                byte[] events = this.Get(url);
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTEvent>));
                List<RESTEvent> fakeEvents = (List<RESTEvent>)serializer.ReadObject(new MemoryStream(events));

                // Events are appended without any id shift, and the merged list is not cut back to
                // maxCount, so it can hold up to both counts together.
                serverEvents.AddRange(fakeEvents);
                // Stable sort by EventDate, so events at the same moment keep local before remote.
                serverEvents = serverEvents.OrderBy(e => e.EventDate).ToList();
                return Plugin.ToByteArray(serverEvents);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        public byte[] InterceptGetHistoricEvents(int maxCount, byte[] collectedByServer)
        {
            // Historic events always come from the local server only.
            return collectedByServer;
        }

        #endregion

        #region Scenario interception

        public byte[] InterceptGetScenarios(byte[] collectedByServer)
        {
            try
            {
                // The remote list is requested before the local bytes are decoded.
                byte[] response = this.Get(CreateUrl("scenarios"));
                List<RESTScenario> serverScenarios = Plugin.FromByteArrayToRESTScenarioList(collectedByServer);

                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTScenario>));
                List<RESTScenario> fakeScenarios = (List<RESTScenario>)serializer.ReadObject(new MemoryStream(response));

                // Scenarios are appended without id shift or sorting: local order first, then the
                // remote order.
                serverScenarios.AddRange(fakeScenarios);

                return Plugin.ToByteArray(serverScenarios);
            }
            catch
            {
            }

            return collectedByServer;
        }

        public byte[] InterceptGetActiveScenario(byte[] collectedByServer)
        {
            // The active scenario is always the local server's.
            return collectedByServer;
        }

        #endregion

        #region Logging interception

        public byte[] InterceptGetEntityLogEntries(int maxCount, DateTime newerThan, byte[] collectedByServer)
        {
            try
            {
                List<RESTEntityLogEntry> serverEntries = Plugin.FromByteArrayToRESTEntityLogEntryList(collectedByServer);
                // newerThan is formatted with DateTime's default ToString, which depends on the
                // current culture, and is inserted unescaped into the query.
                string url = this.CreateUrl(String.Format("entitylogentries?maxcount={0}&newerthan={1}", maxCount, newerThan));

                byte[] entries = this.Get(url);
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTEntityLogEntry>));
                List<RESTEntityLogEntry> fakeEntries = (List<RESTEntityLogEntry>)serializer.ReadObject(new MemoryStream(entries));

                // Appended after the local entries without sorting or trimming to maxCount.
                serverEntries.AddRange(fakeEntries);
                return Plugin.ToByteArray(serverEntries);
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        public byte[] InterceptGetLatestEntityLogEntry(byte[] collectedByServer)
        {
            try
            {
                string url = this.CreateUrl(String.Format("entitylogentries/latest"));

                byte[] entries = this.Get(url);
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<RESTEntityLogEntry>));
                // The remote reply is decoded but not used, so a remote failure only decides which
                // return is taken; the local bytes are returned either way.
                List<RESTEntityLogEntry> fakeEntries = (List<RESTEntityLogEntry>)serializer.ReadObject(new MemoryStream(entries));

                // Only have interest in the local part
                return collectedByServer;
            }
            catch
 	        {
                // This came after we started intercepting, but before response - Ignore.
             }

            return collectedByServer;
        }

        #endregion
    }
}

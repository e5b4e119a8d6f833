/*
 * Turns the configured Address into parsed XML documents with file details attached.
 * GetDataFromSource(int, ...) picks one of three paths: a wildcard file batch, a single file, or a
 * non-file address. Each path fetches raw text through the base class's GetDataFromSource(Uri,
 * ...) and parses it in GetXmlDataFromContent. Address must be set before the batch call, or it
 * throws ConfigurationException. Collect and GetCollectedValues stay abstract for derived
 * collectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using WelreRel.Common.Entities;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors.Xml
{

    public abstract class AbstractXmlCollector : AbstractCollector
    {
        /// <summary>
        /// Details of one fetched document; Content keeps the raw text that was parsed.
        /// </summary>
        protected struct FileData
        {
            public string FileName;
            public Uri Address;
            public DateTime Created;
            public DateTime Modified;
            public string Content;
        }

        /// <summary>
        /// One parsed document with the address it came from; File.Address holds the same address.
        /// </summary>
        protected struct XmlData
        {
            public XmlDocument Document;
            public Uri Address;
            public FileData File;
        }


        protected AbstractXmlCollector(int collectorId) : base(collectorId)
        {
        }

        protected AbstractXmlCollector(DataSource ds)
            : base(ds)
        {

        }


        /// <summary>
        /// maxBatchSize -1 means no limit. A file address containing "*" is treated as a mask, and
        /// matching files are read oldest first by creation time, up to the batch size.
        /// </summary>
        protected List<XmlData> GetDataFromSource(int maxBatchSize, out CollectorStatus status, out int documentsCollected, out List<Uri> urisCollectedSuccessfully)
        {
            // Capacity 1 suits the single-document paths; the wildcard branch replaces this list.
            var retList = new List<XmlData>(1);
            status = CollectorStatus.NotExecuted;
            documentsCollected = 0;
            urisCollectedSuccessfully = new List<Uri>();
            if (Address == null)
                throw new ConfigurationException(string.Format("Address for {0} not set.", MethodBase.GetCurrentMethod().DeclaringType.Name));

            // After this, the loop bound only limits explicit sizes. A size of 0 or any other
            // negative value collects nothing and leaves status NotExecuted.
            if (maxBatchSize == -1) maxBatchSize = Int32.MaxValue;

            if (Address.IsFile)
            {

                var baseFileName = Path.GetFileName(Address.LocalPath);
                if (baseFileName != null && baseFileName.Contains("*"))
                {
                    var directoryName = Path.GetDirectoryName(Address.LocalPath);
                    var fileMask = Path.GetFileName(Address.LocalPath);
                    var allFiles = Directory.GetFiles(directoryName, fileMask);

                    var dta = new FileData[allFiles.Length];
                    Exception ex;
                    retList = new List<XmlData>(allFiles.Length);
                    for (int i = 0; i < allFiles.Length; i++)
                    {
                        // Only the name and creation time are filled here; they are used for
                        // sorting and reading.
                        dta[i] = new FileData() { Created = System.IO.File.GetCreationTime(allFiles[i]), FileName = allFiles[i] };

                    }



                    // OrderBy is stable, so files with equal creation times keep the order
                    // GetFiles returned.
                    var order = dta.OrderBy(fd => fd.Created).AsEnumerable().GetEnumerator();
                    for (var i = 0; i < maxBatchSize && order.MoveNext(); i++)
                    {
                        // A Uri built from an absolute local path is a file URI. The base method
                        // still picks the scheme from Address, which is a file address here.
                        var uri = new Uri(order.Current.FileName);
                        CollectorStatus fileStatus;
                        var data = GetDataFromSource(uri, out fileStatus, out ex);
                        if (fileStatus == CollectorStatus.ExecutedFully)
                        {
                            documentsCollected++;
                            urisCollectedSuccessfully.Add(uri);
                            // The first file sets the status; after that, any success or failure
                            // following an earlier result of a different kind gives
                            // ExecutedPartial.
                            if (i == 0) status = CollectorStatus.ExecutedFully;
                            else if (status == CollectorStatus.ErrorCollecting) status = CollectorStatus.ExecutedPartial;

                        }
                        else
                        {
                            if (documentsCollected == 0) status = CollectorStatus.ErrorCollecting;
                            else status = CollectorStatus.ExecutedPartial;
                        }


                        // Failed files have no content and are not parsed.
                        if (data != null)
                        {
                            // GetXmlDataFromContent fills in the mask address, so these lines
                            // replace it with the file actually read.
                            var xd = GetXmlDataFromContent(data);
                            xd.Address = uri;
                            xd.File.Address = uri;
                            xd.File.FileName = order.Current.FileName;
                            xd.File.Created = order.Current.Created;
                            // The modified time is read here because the sort step only gathered
                            // creation times.
                            xd.File.Modified = System.IO.File.GetLastWriteTime(order.Current.FileName);
                            retList.Add(xd);
                        }

                        if (ex != null)
                            LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", $"Failed to collect data from Uri {Address}. Exception: {LogHelper.BuildExceptionString(ex)}");

                    }



                }
                else
                {
                    // A missing file gives NoData and null data, not an exception.
                    var data = GetDataFromSource(Address, out status, out var ex);

                    // Only ExecutedFully counts as a collected document; NoData and
                    // ErrorCollecting give 0.
                    if (status == CollectorStatus.ExecutedFully) documentsCollected = 1;
                    else documentsCollected = 0;
                    var xd = GetXmlDataFromContent(data);
                    retList.Add(xd);
                    if (ex != null)
                        LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", $"Failed to collect data from Uri {Address}. Exception: {LogHelper.BuildExceptionString(ex)}");
                }

            }
            else
            {
                // Non-file schemes go through the base method. ftp ends as ErrorCollecting, and
                // other unknown schemes stay NotExecuted with null data.
                var data = GetDataFromSource(Address, out status, out var ex);

                if (status == CollectorStatus.ExecutedFully) documentsCollected = 1;
                else documentsCollected = 0;
                // For non-file addresses, the address is listed as collected even when collection
                // failed.
                urisCollectedSuccessfully.Add(Address);
                var xd = GetXmlDataFromContent(data);
                retList.Add(xd);
                if (ex != null)
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", $"Failed to collect data from Uri {Address}. Exception: {LogHelper.BuildExceptionString(ex)}");
            }


            return retList;

        }

        /// <summary>
        /// Every result records the configured Address; wildcard batches replace it with the file actually read.
        /// </summary>
        private XmlData GetXmlDataFromContent(string content)
        {
            var retObject = new XmlData();
            var document = new XmlDocument();
            // LoadXml throws XmlException on malformed content. Nothing in this class catches it,
            // so it leaves GetDataFromSource and ends the whole batch.
            document.LoadXml(content);
            retObject.Document = document;
            retObject.Address = Address;
            retObject.File = new FileData() { FileName = Address.ToString(), Address = Address, Content = content };
            // Timestamps come from the file system when the address is an existing file; otherwise
            // both fall back to the current time.
            if (Address.IsFile && System.IO.File.Exists(Address.LocalPath))
            {
                retObject.File.Created = System.IO.File.GetCreationTime(Address.LocalPath);
                retObject.File.Modified = System.IO.File.GetLastWriteTime(Address.LocalPath);

            }
            else
            {
                // Two separate DateTime.Now calls, so Created and Modified can differ by a few
                // ticks.
                retObject.File.Created = DateTime.Now;
                retObject.File.Modified = DateTime.Now;
            }



            return retObject;
        }




    }
}

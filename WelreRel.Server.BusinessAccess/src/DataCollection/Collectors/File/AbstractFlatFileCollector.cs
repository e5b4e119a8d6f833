/*
 * Turns a configured file or http address into a list of FileData records without interpreting
 * their content. GetDataFromSource checks Address and then takes one of three paths: one http
 * fetch, a wildcard directory listing read oldest-first up to a batch limit, or one local file.
 * Each path hands the reading of each Uri to a GetDataFromSource overload that reports a status
 * and an exception. It folds those results into the combined status, the collected count and the
 * list of successful Uris returned through out parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors.File
{
    /// <summary>
    /// Helps implements connectors that read text-ish-files, like csv or xml. It is agnostic to the actual content of the files.
    /// </summary>
    public abstract class AbstractFlatFileCollector : AbstractCollector
    {
        /// <summary>
        /// Used to store and route file data.
        /// </summary>
        protected struct FileData
        {
            /// <summary>
            /// Name of data file.
            /// </summary>
            public string FileName;

            /// <summary>
            /// Uri of data file.
            /// </summary>
            public Uri Address;

            /// <summary>
            /// When the file was created.
            /// </summary>
            public DateTime Created;

            /// <summary>
            /// When the file was last modified.
            /// </summary>
            public DateTime Modified;

            /// <summary>
            /// String representation of data from file.
            /// </summary>
            public string Content;
        }

        /// <summary>
        /// Initialize connector. Call first.
        /// </summary>
        protected AbstractFlatFileCollector(int collectorId)
            : base(collectorId)
        {
        }

        /// <summary>
        /// Initialize connector. Call first.
        /// </summary>
        protected AbstractFlatFileCollector(DataSource ds)
            : base(ds)
        {
        }

        /// <summary>
        /// Get data files by Uri, specifying wildcards in, folderName.
        /// </summary>
        /// <param name="maxBatchSize">Max number of files per query. -1 to collect all.</param>
        /// <param name="status">Indicator of how the data collection went.</param>
        /// <param name="documentsCollected">How many documents that were actually collected.</param>
        /// <param name="urisCollectedSuccessfully">Returns a list of Uris that could be collected without problem.</param>
        /// <returns>List must contain <em>maxBatchSize</em> or less data objects. One FileData for each data file.</returns>
        /// <exception cref="ConfigurationException">If Address is null or Address does not use the file or http scheme.</exception>
        protected virtual List<FileData> GetDataFromSource(int maxBatchSize, out CollectorStatus status, out int documentsCollected, out List<Uri> urisCollectedSuccessfully)
        {
            // Capacity one fits the http and single-file paths, which add exactly one record; the
            // wildcard path swaps in a list sized to the number of matches.
            var returnValue = new List<FileData>(1);

            // The out parameters get defaults first, so a wildcard that matches no files returns
            // an empty list with status NotExecuted and zero documents.
            status = CollectorStatus.NotExecuted;

            documentsCollected = 0;

            urisCollectedSuccessfully = new List<Uri>();

            if (Address == null)
            {
                // GetCurrentMethod reports the type that declares this method, so the message
                // names AbstractFlatFileCollector even when a subclass runs; the null check covers
                // reflection giving no declaring type.
                var callingType = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;

                if (callingType != null)
                    throw new ConfigurationException(String.Format("Address for {0} not set.", callingType.Name));

                throw new ConfigurationException(String.Format("Address not set."));
            }

            // Only -1 means unlimited; it becomes Int32.MaxValue so the loop bound never stops
            // early. Zero or any other negative makes the wildcard loop read nothing, while the
            // http and single-file paths ignore the limit.
            if (maxBatchSize == -1)
                maxBatchSize = Int32.MaxValue;

            // Every other scheme is rejected before any reading, so the branches below only need
            // to tell http from file.
            if (!Address.Scheme.Equals("file") && !Address.Scheme.Equals("http"))
            {
                throw new ConfigurationException(String.Format("The address supplied to this connector does not specify a file scheme or a http scheme. These are the only schemes supported by this collector. Address supplied is {0}.", Address));
            }

            string collectedData;

            Exception ex;

            if (Address.Scheme.Equals("http"))
            {
                // The http path ignores maxBatchSize and yields exactly one record, with
                // documentsCollected set to 1 only when the fetch reports ExecutedFully;
                // urisCollectedSuccessfully stays empty on this path.
                collectedData = GetDataFromSource(Address, out status, out ex);

                if (status == CollectorStatus.ExecutedFully)
                    documentsCollected = 1;
                else
                    documentsCollected = 0;

                var data = new FileData {
                                            Address = Address,
                                            FileName = Address.LocalPath,
                                            Content = collectedData
                                        };
                // An http address has no file to read timestamps from, so both are the time it was
                // read.
                data.Created = DateTime.Now;
                data.Modified = DateTime.Now;

                // The failure is logged but not rethrown, so the record is still returned with
                // whatever content the overload produced.
                if (ex != null)
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", String.Format("Failed to collect data from Uri {0}. Exception: {1}", Address, LogHelper.BuildExceptionString(ex)));

                returnValue.Add(data);
            }
            else
            {
                // Only an asterisk in the last path segment triggers the directory search; a
                // pattern that uses only "?" goes to the single-file branch.
                var fileName = Path.GetFileName(Address.LocalPath);
                if(fileName == null)
                    throw new IOException("Filename was null when resolving Path.GetFileName(Address.LocalPath).");

                if (fileName.Contains("*"))
                {        
                    var dirName = Path.GetDirectoryName(Address.LocalPath);

                    if(dirName == null)
                        throw new IOException("Directory was null when resolving Path.GetDirectoryName(Address.LocalPath).");

                    // The pattern is matched in this one directory, not in subdirectories, and
                    // full paths come back because dirName is taken from the local path.
                    var filePaths = Directory.GetFiles(dirName, fileName);

                    // An array is used because writing fields of array elements updates the stored
                    // structs in place, which a List indexer would not allow. Only the path and
                    // timestamps are filled here; content is read later, and only for files inside
                    // the batch.
                    var fileDatas = new FileData[filePaths.Length];

                    returnValue = new List<FileData>(filePaths.Length);

                    for (int i = 0; i < filePaths.Length; i++)
                    {
                        fileDatas[i].Created = System.IO.File.GetCreationTime(filePaths[i]);
                        fileDatas[i].Modified = System.IO.File.GetLastWriteTime(filePaths[i]);
                        fileDatas[i].FileName = filePaths[i];
                    }

                    // Ascending Modified order makes the batch take the oldest files first: with
                    // maxBatchSize 2 and files modified at 9:00, 8:00 and 10:00, the 8:00 and 9:00
                    // files are read.
                    var fileDataEnumerator = fileDatas.OrderBy(fd => fd.Modified).AsEnumerable().GetEnumerator();

                    for (int i = 0; i < maxBatchSize && fileDataEnumerator.MoveNext(); i++)
                    {
                        CollectorStatus dataCollectorStatus;
                        // The path from GetFiles becomes a file Uri, so the same per-Uri overload
                        // used by the other branches reads it.
                        var fileUri = new Uri(fileDataEnumerator.Current.FileName);
                        collectedData = GetDataFromSource(fileUri, out dataCollectorStatus, out ex);

                        if (dataCollectorStatus == CollectorStatus.ExecutedFully)
                        {
                            documentsCollected++;
                            urisCollectedSuccessfully.Add(fileUri);
                            // Trace: a first success gives ExecutedFully, a following error with
                            // one document collected gives ExecutedPartial, and a later success
                            // keeps ExecutedPartial. If the first file fails and the second
                            // succeeds, ErrorCollecting becomes ExecutedPartial.
                            if (i == 0)
                                status = CollectorStatus.ExecutedFully;
                            else if (status == CollectorStatus.ErrorCollecting)
                                status = CollectorStatus.ExecutedPartial;
                        }
                        else if (dataCollectorStatus == CollectorStatus.NoData)
                        {
                            // NoData sets ErrorCollecting whatever came before, and the warning
                            // names the configured pattern address rather than the single file.
                            status = CollectorStatus.ErrorCollecting;
                            LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", String.Format("No data found for Uri {0}", Address));
                        }
                        else // Collector.ErrorCollecting
                        {
                            // A failure after at least one success lowers the status to
                            // ExecutedPartial instead of ErrorCollecting.
                            if (documentsCollected == 0)
                                status = CollectorStatus.ErrorCollecting;
                            else
                                status = CollectorStatus.ExecutedPartial;
                        }

                        // A record is added for every file in the batch, whether or not it was
                        // read successfully, so the list can hold more entries than
                        // documentsCollected.
                        var data = new FileData {
                                                    Address = Address,
                                                    FileName = Address.ToString(),
                                                    Content = collectedData,
                                                    Created = fileDataEnumerator.Current.Created,
                                                    Modified = fileDataEnumerator.Current.Modified
                                                };

                        returnValue.Add(data);
						                        
                        if (ex != null)
                            LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", 
                                String.Format("Failed to collect data from Uri {0}. Exception: {1}", 
                                Address, LogHelper.BuildExceptionString(ex)));
                    }

                }
                else
                {
                    // A plain file address is read once through the overload, with the same count
                    // of 0 or 1 documents as http; urisCollectedSuccessfully stays empty here as
                    // well.
                    collectedData = GetDataFromSource(Address, out status, out ex);

                    if (status == CollectorStatus.ExecutedFully)
                        documentsCollected = 1;
                    else
                        documentsCollected = 0;

                    var data = new FileData {
                                                Address = Address,
                                                FileName = Address.LocalPath,
                                                Content = collectedData
                                            };
                    // Unlike the http branch, the timestamps come from the file's own metadata at
                    // its local path, read after the content.
                    data.Created = System.IO.File.GetCreationTime(data.FileName);
                    data.Modified = System.IO.File.GetLastWriteTime(data.FileName);
					returnValue.Add(data);

                    if (ex != null)
                        LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", String.Format("Failed to collect data from Uri {0}. Exception: {1}", Address, LogHelper.BuildExceptionString(ex)));
                }
            }

            return returnValue;
        }
    }
}

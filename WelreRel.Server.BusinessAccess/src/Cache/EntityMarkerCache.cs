/*
 * Keeps a process-wide, in-memory table of per-entity change markers, each a timestamp stored with
 * its tick count and keyed by entity name. Updates stamp a marker with the given or current time.
 * Reads return the stored ticks, and a missing marker is created on first read or validation.
 * Holders of cached data pass the ticks they recorded to EntityMarkerValid to learn whether the
 * entity changed since. A configuration flag, read once and defaulting to true, reports whether
 * markers are kept only in memory.
 */
using System;
using System.Collections.Generic;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.Cache {
    public sealed class EntityMarkerCache : DataAccess.IEntityPoolDataAccessor {
        private const string LogFacility = "BusinessAccess - Pooling";

        /// <summary>
        /// Keeps the timestamp with its tick count: reads and validation compare Ticks, while
        /// InsertEntityMarker returns Date.
        /// </summary>
        private struct MarkerContainer {
            public DateTime Date;
            public long Ticks;
        }

        /// <summary>
        /// Static, so every instance shares one table; types are keyed by their Name alone, without
        /// namespace.
        /// </summary>
        private static readonly Dictionary<String, MarkerContainer> Cache = new Dictionary<string, MarkerContainer>(10);

        /// <summary>
        /// Null until the first read of UseEntityMarkerCache; after that the parsed or default
        /// value is reused and the configuration is not read again.
        /// </summary>
        private static bool? _useEntityMarkerCache;
        public static bool UseEntityMarkerCache {
            get {
                if (_useEntityMarkerCache == null) {
                    var xmlNode = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");

                    // A missing section leaves the field null, so every read logs and throws again
                    // rather than caching a value.
                    if (xmlNode == null) {
                        LogHelper.Logger.LogFatal(LogFacility, "Setting section missing for entity marker cache setting. Configuration file may be missing or corrupt.");
                        throw new ApplicationException("Setting section missing for entity marker cache setting. Configuration file may be missing or corrupt.");
                    }

                    var entityMarkerSettingString = xmlNode.GetValue("entityMarkersStoredInMemoryOnly");
                    if (string.IsNullOrEmpty(entityMarkerSettingString)) {
                        LogHelper.Logger.LogWarning(LogFacility, "Entity Marker Cache is not configured. Set \"entityMarkersStoredInMemoryOnly\" to true or false in configuration file. Default value of true will be used.");
                        _useEntityMarkerCache = true;
                    }
                    else {
                        try {
                            // bool.Parse accepts true or false in any letter case; anything else
                            // throws and falls back to true below.
                            _useEntityMarkerCache = bool.Parse(entityMarkerSettingString);
                        }
                        catch (Exception ex) {
                            var exception = String.Format("Failed to parse value for \"entityMarkersStoredInMemoryOnly\" to true or false in configuration file. Default value of true will be used. Error: {0}", LogHelper.BuildExceptionString(ex));
                            LogHelper.Logger.LogWarning(LogFacility, exception);
                            _useEntityMarkerCache = true;
                        }
                    }
                }
                return _useEntityMarkerCache.Value;
            }
        }

        #region EntityMarkerCache Methods
        public DateTime UpdateEntityMarker(Type t) {
            return UpdateEntityMarker(t, DateTime.Now);
        }

        public DateTime UpdateEntityMarker(Type t, DateTime markerValue) {
            return UpdateEntityMarker(t.Name, markerValue);
        }

        private static DateTime UpdateEntityMarker(string entityName, DateTime markerValue) {
            // Overwrites any existing marker, so a holder of the old tick value fails
            // EntityMarkerValid from now on.
            lock (Cache) Cache[entityName] = new MarkerContainer { Date = markerValue, Ticks = markerValue.Ticks };
            return markerValue;
        }

        public bool EntityMarkerExists(string entityName) {
            return Cache.ContainsKey(entityName);
        }

        public long GetEntityMarker(Type t) {
            return GetEntityMarker(t.Name);
        }

        /// <summary>
        /// A miss inserts a marker stamped now but returns DateTime.MaxValue.Ticks, which differs
        /// from the inserted ticks, so a caller that stores this value fails its next validity
        /// check.
        /// </summary>
        public long GetEntityMarker(string entityName) {
            if (EntityMarkerExists(entityName)) return System.Convert.ToInt64(Cache[entityName].Ticks);

            if (LogHelper.DebugLogging) LogHelper.Logger.LogDebug(LogFacility, string.Format("No entity marker for {0} exists in cache. An entity marker for {0} will be created.", entityName));
            InsertEntityMarker(entityName);
            return DateTime.MaxValue.Ticks;
        }

        public bool EntityMarkerValid(string entityName, long containerMarker) {
            // Zero counts as never recorded; with stored ticks 500, a containerMarker of 500 gives
            // true and 499 gives false.
            if (containerMarker == 0) return false;
            // A missing marker is created and the check fails, since no caller can yet hold the
            // fresh value.
            if (!EntityMarkerExists(entityName)) {
                LogHelper.Logger.LogDebug(LogFacility, string.Format("No entity marker for {0} exists in cache. An entity marker for {0} will be created.", entityName));
                InsertEntityMarker(entityName);
                return false;
            }
            var existingMarker = Cache[entityName];
            var ticks = System.Convert.ToInt64(existingMarker.Ticks);
            return ticks == containerMarker;
        }

        public DateTime InsertEntityMarker(string entityName) {
            var now = DateTime.Now;
            var marker = new MarkerContainer { Date = now, Ticks = now.Ticks };

            // Unlike UpdateEntityMarker, an existing marker is kept; a marker created by another
            // thread since the caller checked is returned instead of being replaced.
            lock (Cache) {
                MarkerContainer existing;
                if (Cache.TryGetValue(entityName, out existing)) return existing.Date;
                Cache.Add(entityName, marker);
            }
            return now;
        }

        #endregion
    }
}

namespace WelreRel.Server.BusinessAccess
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
    using System.Reflection;
	using WelreRel.Common;
	using WelreRel.Common.Helpers;
    using WelreRel.Common.Entities;
    using WelreRel.Common.Engines;
    using WelreRel.Common.Server;
	using WelreRel.Server.DataAccess;
    using WelreRel.Server.DataAccess.Schemas;
    using WelreRel.Server.BusinessAccess.Cache;
    using WelreRel.Server.BusinessAccess.Helpers;
    using WelreRel.Server.BusinessAccess.Utils;


    /// <summary>
    /// Provides system setting and calendar date definition entity access to external consumers. 
    /// These object/tables are pooled, cached and kept valid as they are queried via entity markers. 
    /// </summary>
    public sealed class SettingsAccess : AbstractAccess
    {
        #region Pooling

        private static PoolStatus _poolCollectionStatus;
        static SettingsAccess()
        {
            try
            {
                //
                // Init the static pools. 
                //
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    // A static constructor runs once per AppDomain. Building an instance here runs
                    // the instance constructor first, and that constructor already fills the
                    // pools. The InitializePools call that follows then returns early because the
                    // status is no longer Uninitialized.
                    new SettingsAccess().InitializePools();
                }
            }
            catch (Exception exc)
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(exc));
                // Rethrowing from a static constructor surfaces as a TypeInitializationException,
                // and the type stays unusable for the rest of the AppDomain.
                throw;
            }
        }

        internal SettingsAccess()
        {
            try
            {
                //
                // Init the instance pools. 
                //
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    InitializePools();
                }
            }
            catch (Exception exc)
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(exc));
                throw;
            }
        }

        internal static PoolStatus PoolCollectionStatus 
        {
            get { return _poolCollectionStatus; } 
            set { _poolCollectionStatus = value; } 
        }

        protected override void InitializePools()
        {
            //
            // We make sure not to re-initialize while we are/have already initialized. 
            //
            if (PoolCollectionStatus != PoolStatus.Uninitialized) return;

            //
            // Well, that means we haven't. 
            //
            PoolCollectionStatus = PoolStatus.Initializing;

            string accessClassName = this.GetType().Name;

            //
            // Init the settings pool. 
            //
            if (EntityPool.PoolingEnabled)
            {
                //
                // CalendarDateDefinition
                //
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(CalendarDateDefinition)))
                {
                    // While the status is Initializing, GetCalendarDateDefinitions bypasses the
                    // pool and reads the database. The call just below therefore loads from the
                    // store rather than from the empty pool.
                    PoolStatusProperties.CalendarDateDefinitions = PoolStatus.Initializing;

                    CalendarDateDefinitionEntity access = BusinessInstances.CalendarDate;
                    CalendarDateDefinition[] instances = access.GetCalendarDateDefinitions();

                    // With zero rows, the pool is not filled and no entity marker is recorded, yet
                    // the status below still becomes OpenForBusiness. Later reads then depend on
                    // EntityMarkerValid to decide whether to go to the database.
                    if (instances.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", accessClassName, instances[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(instances, typeof(CalendarDateDefinition));
                        // The marker is recorded only after the pool is refilled. Otherwise a
                        // reader could see a valid marker paired with stale pool contents.
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(CalendarDateDefinition), GetEntityMarkerFromDB(typeof(CalendarDateDefinition)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", accessClassName, instances[0].GetType().Name));
                    }

                    PoolStatusProperties.CalendarDateDefinitions = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.CalendarDateDefinitions = PoolStatus.Disabled;
                }
                //
                // SystemSetting
                //
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(SystemSetting)))
                {
                    // As with calendar definitions, Initializing makes GetSystemSettings read the
                    // database during this fill.
                    PoolStatusProperties.SystemSettings = PoolStatus.Initializing;

                    SystemSettingEntity access = BusinessInstances.SystemSetting;
                    SystemSetting[] instances = access.GetSystemSettings();

                    if (instances.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", accessClassName, instances[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(instances, typeof(SystemSetting));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(SystemSetting), GetEntityMarkerFromDB(typeof(SystemSetting)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", accessClassName, instances[0].GetType().Name));
                    }

                    PoolStatusProperties.SystemSettings = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.SystemSettings = PoolStatus.Disabled;
                }
            
                // The collection reaches OpenForBusiness only after both entity pools are settled.
                // If either load throws, the status stays Initializing and the constructor
                // rethrows.
                PoolCollectionStatus = PoolStatus.OpenForBusiness;
            }
            else
            {
                //
                // Pooling disabled.
                //
                PoolStatusProperties.CalendarDateDefinitions = PoolStatus.Disabled;
                PoolStatusProperties.SystemSettings = PoolStatus.Disabled;
                
                LogHelper.Logger.LogStatus("BusinessAccess - Pooling", string.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", accessClassName));
                
                PoolCollectionStatus = PoolStatus.Disabled;
            }
        }
        #endregion Pooling

        #region Access Classes
        /// <summary>
        /// Provides settings system setting access. 
        /// </summary>
        public sealed class SystemSettingEntity : AbstractEventAwareEntityAccess<SystemSetting>
        {
            #region Constructors
            internal SystemSettingEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized) new SettingsAccess().InitializePools();
            }
            #endregion Constructors

            /// <summary>
            /// Keep this in step with the Value of the built-in "MaxFreeDevices" setting in
            /// GetSystemSettingByName, which is also 5.
            /// </summary>
            public int GetMaxNumberOfFreeDevices()
            {
                return 5;
            }

            public bool SystemSettingEntityMarkerValid()
            {
                return EntityMarkerValid(typeof(SystemSetting));
            }

            /// <summary>
            /// Returns the names of system settings that are protected. 
            /// </summary>
            /// <remarks>Pass empty string[] to the UpdateSettings function of ROA to not override. Pass any other value to override.</remarks>
            /// <returns></returns>
            public string[] GetProtectedSystemSettingNames()
            {
                // These names must match the Name values stored for those settings. A new array is
                // returned on each call, so callers may modify it.
                return (new string[] { 
                    "RESTUser", 
                    "RESTPass", 
                    "MaxFreeDevices",
                    "LicenseName",
                    "LicenseKey" });
            }

            /// <summary>
            /// Get the system settings. 
            /// </summary>
            /// <returns></returns>
            public SystemSetting[] GetSystemSettings()
            {
                //
                // Note: We are not guarding this code for intra com access as it is read-only.
                //
                if (PoolStatusProperties.SystemSettings == PoolStatus.Initializing ||
                    PoolStatusProperties.SystemSettings == PoolStatus.Disabled ||
                    PoolStatusProperties.SystemSettings == PoolStatus.Uninitialized ||
                    EntityMarkerValid(typeof(SystemSetting)) == false)
                {
                    // Reload path. It is taken while the pool is not in service or when another
                    // part has renewed the entity marker since the pool was last filled.
                    SystemData_V10 data = Instances.SystemSetting.GetSystemSettings();

                    SystemSetting[] instances = new SystemSetting[data.SystemSettings.Count];

                    for (int i = 0; i < instances.Length; i++)
                    {
                        instances[i] = GetEntityFromDataRow(data.SystemSettings[i]);
                    }

                    // FlagAndUpdatePool returns the new pool status. That result decides whether
                    // the marker below is recorded.
                    PoolStatusProperties.SystemSettings = FlagAndUpdatePool(typeof(SystemSetting), instances, PoolStatusProperties.SystemSettings);

                    if (PoolStatusProperties.SystemSettings != PoolStatus.Disabled) EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(SystemSetting), GetEntityMarkerFromDB(typeof(SystemSetting)));
                    
                    // The settings cache is refreshed only on this database path. Pool hits return
                    // without touching it.
                    SettingsPool.Update(ref instances);

                    //
                    // Send event-trigger (condition is reevaluated if settings has changed).
                    //
                    InvocationEvalStateHelper.ForceEval();

                    return instances;
                }
                else
                {
                    // The pool holds objects, so they are copied into a new typed array. Callers
                    // get their own array; the elements themselves are the pooled instances.
                    object[] objInstances = EntityPool.GetAllFromPool(typeof(SystemSetting));
                    SystemSetting[] instances = new SystemSetting[objInstances.Length];
                    objInstances.CopyTo(instances, 0);
                    return instances;
                }
            }

            /// <summary>
            /// Returns all the system defined system setting names. 
            /// Note: The system has hardcoded support for certain system settings. 
            /// Use this function to obtain the names of the system defined settings. 
            /// </summary>
            /// <returns></returns>
            public string[] GetSystemDefinedSystemSettingNames()
            {
                // Collects every public static field of Constants whose name starts with
                // SYSTEM_SETTING_NAME. The argument to GetValue is ignored for static fields. A
                // non-string field yields a null entry because of the "as" cast.
                var names = from field in typeof(Constants).GetFields(BindingFlags.Public | BindingFlags.Static).Where(field => field.Name.StartsWith("SYSTEM_SETTING_NAME"))
                            select (field.GetValue(this) as string);

                return names.ToArray();
            }

            /// <summary>
            /// Gets a specific system setting entity from the store. 
            /// </summary>
            /// <param name="id">The id of the system setting to obtain.</param>
            /// <returns>This function returns NULL if the entity cannot be found.</returns>
            public SystemSetting GetSystemSettingById(int id) 
            {
                SystemSetting[] systemSettings = GetSystemSettings();
                if (systemSettings == null) return null;

                // SingleOrDefault throws if two settings share the same ID. It returns null when
                // none matches.
                return systemSettings.Where(ut => ut.ID == id).SingleOrDefault();
            }

            /// <summary>
            /// Gets a specific system setting entity from the store. 
            /// </summary>
            /// <param name="name">The name of the system setting to obtain.</param>
            /// <returns>This function returns NULL if the entity cannot be found.</returns>
            public SystemSetting GetSystemSettingByName(string name) 
            {
                //
                // Some system settings are not persisted, but still need to be available
                // through the interface (ex. server version). Check if it's one of these settings
                // and send to back it back without bothering with persistant storage. 
                // 
                if ("ServerVersion".Equals(name))
                {
                    // Built-in settings are created fresh on every call with ID -1 and ReadOnly
                    // set, and never come from the store. Because SaveSystemSetting looks names up
                    // here first, a setting with any of these four names can never be saved.
                    // GetSystemSettings and GetSystemSettingById do not return them.
                    SystemSetting setting = new SystemSetting();
                    setting.ID = -1;
                    setting.CanBeDeleted = false;
                    setting.DataType = typeof(string).FullName;
                    setting.IsLightweight = false;
                    setting.Name = "ServerVersion";
                    setting.ReadOnly = true;
                    setting.Value = "3.2.1.0";
                    return setting;
                }
                else if ("ServerBuildDateTime".Equals(name))
                {
                    SystemSetting setting = new SystemSetting();
                    setting.ID = -1;
                    setting.CanBeDeleted = false;
                    setting.DataType = typeof(DateTime).FullName;
                    setting.IsLightweight = false;
                    setting.Name = "ServerBuildDateTime";
                    setting.ReadOnly = true;
                    setting.Value = DateStamp.BuildTime;
                    return setting;
                }
                else if ("MaxFreeDevices".Equals(name))
                {
                    SystemSetting setting = new SystemSetting();
                    setting.ID = -1;
                    setting.CanBeDeleted = false;
                    setting.DataType = typeof(int).FullName;
                    setting.IsLightweight = false;
                    setting.Name = "MaxFreeDevices";
                    setting.ReadOnly = true;
                    setting.Value = 5;
                    return setting;
                }
                else if ("Platform".Equals(name))
                {
                    SystemSetting setting = new SystemSetting();
                    setting.ID = -1;
                    setting.CanBeDeleted = false;
                    setting.DataType = typeof(string).FullName;
                    setting.IsLightweight = false;
                    setting.Name = "Platform";
                    setting.ReadOnly = true;
                    setting.Value = PlatformHelper.GetPlatform();
                    return setting;
                }
                else
                {

                    // The name comparison is ordinal and case-sensitive. If names repeat, the
                    // first match in pool or store order wins.
                    SystemSetting[] systemSettings = GetSystemSettings();
                    if (systemSettings == null) return null;

                    return systemSettings.FirstOrDefault(ut => ut.Name == name);
                }

            }

            /// <summary>
            /// Saves a system setting in the store. 
            /// </summary>
            /// <param name="s"></param>
            public int SaveSystemSetting(SystemSetting s)
            {
                // Any ID of 0 or below counts as new. This is computed before the ID is
                // overwritten with the stored ID further down, so the saved event still reports
                // Insert for new objects.
                bool newObject = (s.ID < 1);

                try
                {
                    //
                    // Validate. 
                    // 1. If it's a new system setting, make sure the name is not already in use. 
                    // 2. If it's not a new setting, make sure that if the name has been changed, then the new one does not already exist. 
                    // 3. Also, if it's not a new setting, make sure we do not update a read-only setting. 
                    //
                    SystemSetting checkSetting = GetSystemSettingByName(s.Name);

                    if (checkSetting != null)
                    {
                        bool invalid = false;

                        // For an existing setting, finding its own name is allowed. Finding the
                        // name under a different ID means a rename onto a name already taken.
                        if (!newObject && checkSetting.ID != s.ID) invalid = true;
                        else if (newObject) invalid = true;

                        if (invalid)
                        {
                            string errMssg = string.Format("There is already a setting with the name {0}. A new setting with the same name can not be saved. Update the existing setting.", s.Name);
                            LogHelper.Logger.LogError("BusinessAccess - System Settings", errMssg);
                            throw new InvalidOperationException(errMssg);
                        }
                    }
                    
                    if (!newObject)
                    {
                        // The read-only rule uses the stored record found by ID, not the ReadOnly
                        // flag on the incoming object. Setting s.ReadOnly to false therefore does
                        // not unlock a stored read-only setting.
                        checkSetting = GetSystemSettingById(s.ID);

                        if (checkSetting != null)
                        {
                            if (checkSetting.ReadOnly)
                            {
                                string errMssg = string.Format("Setting with id {0} is readonly. Setting can not be saved.", s.ID);
                                LogHelper.Logger.LogError("BusinessAccess - System Settings", errMssg);
                                throw new InvalidOperationException(errMssg);
                            }
                        }
                    }

                    SystemData_V10.SystemSettingsRow dr = GetDataRowFromEntity(s);
                    int retVal = Instances.SystemSetting.SaveSystemSetting(dr);
                    // The store returns the persisted ID. Writing it back lets the cache update
                    // and the saved event below carry the real ID of a new row.
                    s.ID = retVal;

                    // Cache update and the side effects below run only after the row is stored. A
                    // failed save skips them but still reaches the finally block.
                    SettingsPool.Update(ref s);
                    // Raised only once the row is stored, so a refused or failed save raises no
                    // saved event.
                    FireEntitySaved(s, (newObject) ? EntityStorageOperation.New : EntityStorageOperation.Update);

                    if ("LicenseKey".Equals(s.Name)) StaticStore.LicenseKeyJustSavedToStore = true;
                    else if ("RESTServicePort".Equals(s.Name))
                    {
                        // Convert.ToInt32 throws on a non-numeric value. This happens after the
                        // row has already been stored.
                        ConfigurationUtils.ApplyRESTServicePort(Convert.ToInt32(s.Value));
                    }

                    return retVal;

                }
                finally
                {
                    //
                    // Had to do this. At least until TS is using support for event messaging. 
                    //
                    if (s.Name == "AutoSyncIntervalMinutes")
                    {
                        try
                        {
                            // This only ever moves the next auto sync earlier, never later.
                            // Example: at 10:00 with a value of 15, the candidate is 10:15. It
                            // replaces a planned 10:40 but leaves a planned 10:05 unchanged. A
                            // non-integer value is swallowed by the catch.
                            DateTime nextAutoSync = System.DateTime.Now.AddMinutes(int.Parse((s.Value).ToString()));

                            if (nextAutoSync < IntraCommunicationStore.GetNextAutoSyncOccasion()) IntraCommunicationStore.SetNextAutoSyncOccasion(nextAutoSync);
                        }
                        catch
                        {
                            // So what.
                        }
                    }

                    //
                    // Renew the entity marker. 
                    //
                    IntraCommunicationStore.UpdateEntityMarker<SystemSetting>(EntityPoolDataAccessInstance);

                    //
                    // Send event-trigger (condition is reevaluated if settings has changed).
                    //
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Saves a setting by settint its name and string value. If the setting doesn't exist, this function creates the system setting. 
            /// Use this function to store system settings of a non-codified nature. Name, settable and value are the only properties populated.
            /// Note: The system does not need these setting and they will not have an impact on system behavior. They do runtime however have a value of
            /// providing access to user/plugin/extension/client defined settings maintained through world of ephemeral design patterns. 
            /// </summary>
            /// <param name="name"></param>
            /// <param name="value"></param>
            /// <returns></returns>
            public int SaveSystemSettingByNameAndStringValue(string name, string value)
            {
                // Built-in names resolve to read-only settings and throw here. They never reach
                // SaveSystemSetting.
                SystemSetting s = GetSystemSettingByName(name);

                if (s != null)
                {
                    if (s.ReadOnly)
                        throw new InvalidOperationException(string.Format("Setting with name {0} is readonly. Setting can not be saved.", name));

                    s.Value = value;
                    return SaveSystemSetting(s);
                }
                else
                {
                    // Settings created here are string typed, deletable and writable, and have ID
                    // 0, so SaveSystemSetting inserts them.
                    s = new SystemSetting() { ReadOnly = false, IsLightweight = false, Name = name, Value = value, CanBeDeleted = true, DataType = typeof(string).FullName };
                    return SaveSystemSetting(s);
                }
            }

            /// <summary>
            /// Deletes a specific system setting from the store. 
            /// </summary>
            /// <param name="id">The id of the system setting to delete.</param>
            /// <returns>Returns true if successful, false if not, i.e. a failure has occured.</returns>
            public bool DeleteSystemSettingById(int id) 
            {
                try
                {
                    SystemSetting s = GetSystemSettingById(id);

                    // Returns false both when the ID is unknown and when the setting is marked
                    // non-deletable. The marker is renewed in either case.
                    if (s != null && s.CanBeDeleted)
                        return Instances.SystemSetting.DeleteSystemSettingById(id);
                    else
                        return false;
                }
                finally
                {
                    //
                    // Renew the entity marker. 
                    //
                    IntraCommunicationStore.UpdateEntityMarker<SystemSetting>(EntityPoolDataAccessInstance);

                    //
                    // Send event-trigger (condition is reevaluated if settings has changed).
                    //
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Private static helper function for translating the BOL (Business Object Layer) representation
            /// to the DAL (Data Access Layer) data representation. 
            /// </summary>
            /// <param name="s">The SystemSetting instance from which to construct a data access layer row.</param>
            /// <returns>A SystemData_V10.SystemSettingsRow instance.</returns>
            internal static SystemData_V10.SystemSettingsRow GetDataRowFromEntity(SystemSetting s)
            {
                SystemData_V10 data = new SystemData_V10();
                SystemData_V10.SystemSettingsRow dr = data.SystemSettings.NewSystemSettingsRow();

                // The ID is passed through unchanged. A new entity still carries its 0 or negative
                // ID, and the data layer's save decides insert versus update.
                dr.SystemSettingID = s.ID;
                dr.SystemSettingName = s.Name;
                dr.SystemSettingCanBeDeleted = s.CanBeDeleted;
                // A null DataType or Value leaves the column at its row default. On reading back,
                // a null data type becomes string and a null value stays null.
                if (s.DataType != null) dr.SystemSettingDataType = s.DataType;
                dr.SystemSettingReadOnly = s.ReadOnly;
                if (s.Value != null) dr.SystemSettingValue = s.Value.ToString(); // Will be "" if stored value is of type string string.empty. 

                return dr;
            }

            /// <summary>
            /// Private static helper function for translating the DAL (Data Access Layer) data representation
            /// to the BOL (Business Object Layer) representation. 
            /// </summary>
            /// <param name="dr">The SystemData_V10.SystemSettingsRow of the data access layer from which to construct an entity data access layer instance.</param>
            /// <returns>A SystemSetting instance.</returns>
            internal static SystemSetting GetEntityFromDataRow(SystemData_V10.SystemSettingsRow dr)
            {
                SystemSetting s = new SystemSetting();

                s.ID = dr.SystemSettingID;
                s.Name = dr.SystemSettingName;
                // Rows without a data type are treated as strings, matching what
                // SaveSystemSettingByNameAndStringValue writes.
                s.DataType = (dr.IsSystemSettingDataTypeNull()) ? typeof(string).FullName : dr.SystemSettingDataType;
                s.CanBeDeleted = dr.SystemSettingCanBeDeleted;
                s.ReadOnly = dr.SystemSettingReadOnly;
                object val = (dr.IsSystemSettingValueNull()) ? null : dr.SystemSettingValue;

                //
                // Convert
                //
                if (val != null)
                {
                    try
                    {
                        // DataType holds a Type.FullName, not an assembly-qualified name. If
                        // GetType cannot resolve it, the null result makes the next line throw,
                        // which is logged and rethrown, so one bad row fails the whole load.
                        Type datatype = Type.GetType(s.DataType);
                        if (datatype.IsEnum)
                        {
                            // Enum values are stored via ToString and parsed back by member name.
                            // Renaming an enum member makes existing rows unreadable.
                            s.Value = Enum.Parse(datatype, val.ToString());
                        }
                        else
                        {
                            // ChangeType uses the current culture. For example, a DateTime or
                            // decimal stored as text must parse under the culture the server runs
                            // with.
                            s.Value = Convert.ChangeType(val, datatype);
                        }
                    }
                    catch (Exception exc)
                    {
                        LogHelper.Logger.LogError("BusinessAccess - System Settings", string.Format("Error parsing system setting. Error: {0}", LogHelper.BuildExceptionString(exc)));
                        throw;
                    }
                }

                s.IsLightweight = false;

                return s;
            }

        }

        /// <summary>
        /// Provides calendar date definition access. 
        /// </summary>
        public sealed class CalendarDateDefinitionEntity : AbstractEntityAccess
        {
            #region Constructors
            internal CalendarDateDefinitionEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized) new SettingsAccess().InitializePools();
            }
            #endregion Constructors

            /// <summary>
            /// Builds calendar dates from the specified time period.
            /// </summary>
            /// <param name="from"></param>
            /// <param name="to"></param>
            /// <returns></returns>
            public CalendarDate[] GetCalendarDatesByTimePeriod(DateTime from, DateTime to)
            {
                DateEngine builder = new DateEngine();

                CalendarDateDefinition[] definitions = GetCalendarDateDefinitions();

                // The definitions array is passed by ref, so the engine may replace it. The
                // replacement is not written back to the pool.
                return builder.ConstructCalendarDatesByTimePeriod(ref definitions, from, to);
            }

            /// <summary>
            /// Get the calendar date definitions. 
            /// </summary>
            /// <returns></returns>
            public CalendarDateDefinition[] GetCalendarDateDefinitions()
            {
                //
                // Note: We are not guarding this code for intra com access as it is read-only.
                //
                if (PoolStatusProperties.CalendarDateDefinitions == PoolStatus.Initializing ||
                    PoolStatusProperties.CalendarDateDefinitions == PoolStatus.Disabled ||
                    PoolStatusProperties.CalendarDateDefinitions == PoolStatus.Uninitialized ||
                    EntityMarkerValid(typeof(CalendarDateDefinition)) == false)
                {
                    // Unlike system settings, calendar definitions have no separate cache to
                    // refresh on reload.
                    SystemData_V10 data = Instances.CalendarDateDefinition.GetCalendarDateDefinitions();

                    CalendarDateDefinition[] instances = new CalendarDateDefinition[data.CalendarDateDefinitions.Count];

                    for (int i = 0; i < instances.Length; i++)
                    {
                        instances[i] = GetEntityFromDataRow(data.CalendarDateDefinitions[i]);
                    }

                    PoolStatusProperties.CalendarDateDefinitions = FlagAndUpdatePool(typeof(CalendarDateDefinition), instances, PoolStatusProperties.CalendarDateDefinitions);

                    if (PoolStatusProperties.CalendarDateDefinitions != PoolStatus.Disabled) EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(CalendarDateDefinition), GetEntityMarkerFromDB(typeof(CalendarDateDefinition)));
                    
                    //
                    // Send event-trigger (condition is reevaluated if settings has changed).
                    //
                    InvocationEvalStateHelper.ForceEval();

                    return instances;
                }
                else
                {
                    object[] objInstances = EntityPool.GetAllFromPool(typeof(CalendarDateDefinition));
                    CalendarDateDefinition[] instances = new CalendarDateDefinition[objInstances.Length];
                    objInstances.CopyTo(instances, 0);
                    return instances;
                }
            }

            /// <summary>
            /// Gets a specific calendardatedefinition entity from the store. 
            /// </summary>
            /// <param name="id">The id of the calendardatedefinition to obtain.</param>
            /// <returns>This function returns NULL if the entity cannot be found.</returns>
            public CalendarDateDefinition GetCalendarDateDefinitionById(int id)
            {
                CalendarDateDefinition[] calendarDateDefinitions = GetCalendarDateDefinitions();
                if (calendarDateDefinitions == null) return null;

                // SingleOrDefault throws if two definitions share an ID.
                return calendarDateDefinitions.Where(ut => ut.ID == id).SingleOrDefault();
            }

            /// <summary>
            /// Saves a calendardatedefinition in the store. 
            /// </summary>
            /// <param name="c"></param>
            public int SaveCalendarDateDefinition(CalendarDateDefinition c)
            {
                SystemData_V10.CalendarDateDefinitionsRow dr = GetDataRowFromEntity(c);

                try
                {
                    // The returned ID is not written back to c. Callers that need it must use the
                    // return value.
                    return Instances.CalendarDateDefinition.SaveCalendarDateDefinition(dr);
                }
                finally
                {
                    //
                    // Renew the entity marker. 
                    //
                    IntraCommunicationStore.UpdateEntityMarker<CalendarDateDefinition>(EntityPoolDataAccessInstance);

                    //
                    // Send event-trigger (condition is reevaluated if settings has changed).
                    //
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Deletes a specific calendardatedefinition from the store. 
            /// </summary>
            /// <param name="id">The id of the calendardatedefinition to delete.</param>
            /// <returns>Returns true if successful, false if not, i.e. a failure has occured.</returns>
            public bool DeleteCalendarDateDefinitionById(int id)
            {
                try
                {
                    return Instances.CalendarDateDefinition.DeleteCalendarDateDefinitionById(id);
                }
                finally
                {
                    //
                    // Renew the entity marker. 
                    //
                    IntraCommunicationStore.UpdateEntityMarker<CalendarDateDefinition>(EntityPoolDataAccessInstance);

                    //
                    // Send event-trigger (condition is reevaluated if settings has changed).
                    //
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            #region Entity/DAL Mapping
            /// <summary>
            /// Private static helper function for translating the BOL (Business Object Layer) representation
            /// to the DAL (Data Access Layer) data representation. 
            /// </summary>
            /// <param name="c">The CalendarDateDefinition instance from which to construct a data access layer row.</param>
            /// <returns>A SystemData_V10.CalendarDateDefinitionsRow instance.</returns>
            internal static SystemData_V10.CalendarDateDefinitionsRow GetDataRowFromEntity(CalendarDateDefinition c)
            {
                SystemData_V10 data = new SystemData_V10();
                SystemData_V10.CalendarDateDefinitionsRow dr = data.CalendarDateDefinitions.NewCalendarDateDefinitionsRow();

                dr.CalendarDateDefinitionID = c.ID;
                if (c.Name != null) dr.CalendarDateDefinitionName = c.Name;
                // A null Year or Month leaves the column unset on the new row.
                if (c.Year.HasValue) dr.CalendarDateDefinitionYear = c.Year.Value;
                if (c.Month.HasValue) dr.CalendarDateDefinitionMonth = c.Month.Value;
                dr.CalendarDateDefinitionDay = c.Day;
                // The day type is stored by enum name and parsed back by name in
                // GetEntityFromDataRow. Renaming a TypeOfDay member breaks existing rows.
                dr.CalendarDateDefinitionTypeOfDay = c.TypeOfDay.ToString();

                return dr;
            }

            /// <summary>
            /// Private static helper function for translating the DAL (Data Access Layer) data representation
            /// to the BOL (Business Object Layer) representation. 
            /// </summary>
            /// <param name="dr">The SystemData_V10.CalendarDateDefinitionsRow of the data access layer from which to construct an entity data access layer instance.</param>
            /// <returns>A CalendarDateDefinition instance.</returns>
            internal static CalendarDateDefinition GetEntityFromDataRow(SystemData_V10.CalendarDateDefinitionsRow dr)
            {
                CalendarDateDefinition c = new CalendarDateDefinition();

                c.ID = dr.CalendarDateDefinitionID;
                c.Name = (dr.IsCalendarDateDefinitionNameNull()) ? null : dr.CalendarDateDefinitionName;
                // A null Year comes back as an empty Nullable. Together with Month, this lets a
                // definition apply every year.
                c.Year = (dr.IsCalendarDateDefinitionYearNull()) ? new Nullable<int>() : dr.CalendarDateDefinitionYear;
                c.Month = (dr.IsCalendarDateDefinitionMonthNull()) ? new Nullable<int>() : dr.CalendarDateDefinitionMonth;
                c.Day = dr.CalendarDateDefinitionDay;
                c.TypeOfDay = (TypeOfDay)Enum.Parse(typeof(TypeOfDay), dr.CalendarDateDefinitionTypeOfDay);
                c.IsLightweight = false;

                return c;
            }
            #endregion Entity/DAL Mapping
        }
        #endregion Access Classes

        /// <summary>
        /// A helper class that houses all data access layer instances used by this class.
        /// </summary>
        internal sealed class Instances
        {
            private static WelreRel.Server.DataAccess.Settings.CalendarDateDefinitionDataAccess _calendarDateDefinitionDataAccess;
            private static WelreRel.Server.DataAccess.Settings.SystemSettingDataAccess _systemSettingsDataAccess;

            internal static WelreRel.Server.DataAccess.Settings.CalendarDateDefinitionDataAccess CalendarDateDefinition
            {
                get
                {
                    // Each data access object is created on first use and then reused for all
                    // later calls.
                    if (_calendarDateDefinitionDataAccess == null) _calendarDateDefinitionDataAccess = new WelreRel.Server.DataAccess.Settings.CalendarDateDefinitionDataAccess();
                    return _calendarDateDefinitionDataAccess;
                }
            }

            internal static WelreRel.Server.DataAccess.Settings.SystemSettingDataAccess SystemSetting
            {
                get
                {
                    if (_systemSettingsDataAccess == null) _systemSettingsDataAccess = new WelreRel.Server.DataAccess.Settings.SystemSettingDataAccess();
                    return _systemSettingsDataAccess;
                }
            }
        }

        internal sealed class PoolStatusProperties
        {
            /// <summary>
            /// The status fields are volatile, so a change made by one thread is seen by readers on
            /// other threads without a lock.
            /// </summary>
            private static volatile PoolStatus _calendarDateDefinitionsPoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _systemSettingsPoolStatus = PoolStatus.Uninitialized;

            internal static PoolStatus SystemSettings 
            {
                get { return _systemSettingsPoolStatus; }
                set { 
                    PoolStatus oldPoolStatus = _systemSettingsPoolStatus;
                    _systemSettingsPoolStatus = value;
                    // Every status change is logged with its old and new value, which traces the
                    // pool lifecycle.
                    LogPoolStatusSet(oldPoolStatus, value, MethodBase.GetCurrentMethod().DeclaringType.Name, typeof(SystemSetting)); 
                }
            }

            internal static PoolStatus CalendarDateDefinitions
            {
                get { return _calendarDateDefinitionsPoolStatus; }
                set { 
                    PoolStatus oldPoolStatus = _calendarDateDefinitionsPoolStatus;
                    _calendarDateDefinitionsPoolStatus = value;
                    LogPoolStatusSet(oldPoolStatus, value, MethodBase.GetCurrentMethod().DeclaringType.Name, typeof(CalendarDateDefinition)); 
                }
            }

            /// <summary>
            /// Uninitialized makes both Get methods read from the database until a reload sets a
            /// new status.
            /// </summary>
            internal static void SetAllToUninitialized()
            {
                SystemSettings = PoolStatus.Uninitialized;
                CalendarDateDefinitions = PoolStatus.Uninitialized;
            }
        }
	}
}

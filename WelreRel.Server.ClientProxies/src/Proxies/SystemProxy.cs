/*
 * Wraps remote server operations behind plain synchronous methods: version info, the entity log,
 * licensing, system settings, system states, system time, device state sync and sun-event times.
 * Every method follows one pattern. It builds a ChannelFactory for the matching contract from a
 * fresh binding and the inherited Endpoint, creates a channel and forwards one call with its
 * arguments unchanged. It then closes the channel and disposes the factory. No channel or factory
 * outlives a call, so no call order is required. Faults from the remote operation reach the
 * caller, while CommunicationException and TimeoutException raised while closing are absorbed.
 */
using WelreRel.Common.Contracts.Framework.Logs;
using WelreRel.Common.Contracts.Framework.Licensing;
using WelreRel.Common.Contracts.Framework.Settings;
using WelreRel.Common.Contracts.Framework.States;
using WelreRel.Common.Contracts.Framework.Synchronization;
using WelreRel.Common.Contracts.Framework.SunCalc;
using WelreRel.Common.Contracts.Framework.Version;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Abstract;
using WelreRel.Server.ClientProxies.Factories;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WelreRel.Server.ClientProxies.Proxies
{
    /// <summary>
    /// The class adds no fields, and every member is virtual, so a subclass can replace any single
    /// remote call without affecting the others.
    /// </summary>
    public class SystemProxy : Proxy
    {
        /// <summary>
        /// Both arguments go straight to the base constructor; each method later reads
        /// BindingFactory and Endpoint from the base on every call rather than caching a channel
        /// here.
        /// </summary>
        public SystemProxy(
            IProxyBindingFactory bindingFactory,
            string endpointAddress)
            : base(bindingFactory, endpointAddress)
        {

        }
        /// <summary>
        /// Returns the server's array as received; the proxy does not inspect or filter it, so a
        /// null or empty result reaches the caller unchanged.
        /// </summary>
        public virtual string[] GetServerAssembliesLoaded()
        {            
            // A new binding and a new factory are created on each call, so nothing is reused
            // between calls; the using block disposes the factory only after the finally below has
            // tried to close the channel.
            using (ChannelFactory<IVersionContract> factory = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                // CreateChannel yields a typed channel for IVersionContract; the same object is
                // later cast to IClientChannel so it can be closed explicitly.
                IVersionContract proxy = factory.CreateChannel();

                try
                {
                    // The return value is computed before the finally block runs, so the channel
                    // is closed only after the reply has arrived, and the value is then handed
                    // back.
                    return proxy.GetServerAssembliesLoaded();                    
                }
                finally
                {
                    // Only CommunicationException and TimeoutException from Close are caught, so
                    // these two cannot replace the result or an exception thrown by the call
                    // above; any other exception type from Close still propagates. The as-cast
                    // with ?. skips closing when the channel is not an IClientChannel.
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Same pattern as above; the version text is returned as a string and this proxy does no
        /// parsing or comparison of it.
        /// </summary>
        public virtual string GetMinRequiredClientVersion()
        {            
            using (ChannelFactory<IVersionContract> factory = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetMinRequiredClientVersion();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Opens its own channel; reading this value together with the maximum below costs two
        /// separate round trips, each on a fresh factory.
        /// </summary>
        public virtual string GetTelldusVersionMinRequired()
        {            
            using (ChannelFactory<IVersionContract> factory = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetTelldusVersionMinRequired();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Returned as received; the proxy does not check it against the value from
        /// GetTelldusVersionMinRequired.
        /// </summary>
        public virtual string GetTelldusVersionMaxAllowed()
        {            
            using (ChannelFactory<IVersionContract> factory = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetTelldusVersionMaxAllowed();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Returns a DateTime value type, so unlike the sun-event methods further down, no null can
        /// come back from this call.
        /// </summary>
        public virtual DateTime GetServerBuildDateTime()
        {            
            using (ChannelFactory<IVersionContract> factory = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetServerBuildDateTime();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Uses the same Endpoint as the version calls but a different contract, so the service at
        /// that address must answer IEntityLogContract messages too. All entries come back in one
        /// array from a single call.
        /// </summary>
        public virtual EntityLogEntry[] GetEntityLogEntries()
        {            
            using (ChannelFactory<IEntityLogContract> factory = new ChannelFactory<IEntityLogContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityLogContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetEntityLogEntries();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// The filtering is done on the server; the proxy only sends d across unchanged and returns
        /// whatever array the server selects.
        /// </summary>
        public virtual EntityLogEntry[] GetEntityLogEntriesRegisteredNewerThan(DateTime d)
        {           
            using (ChannelFactory<IEntityLogContract> factory = new ChannelFactory<IEntityLogContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityLogContract proxy = factory.CreateChannel();

                try
                {
                    // d is the only argument sent; no local bounds or defaults are applied to it
                    // before the call.
                    return proxy.GetEntityLogEntriesRegisteredNewerThan(d);                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// The licensing calls each open a separate channel, so reading key, name, status and
        /// device limit costs four round trips.
        /// </summary>
        public virtual string GetLicenseKey()
        {            
            using (ChannelFactory<ILicensingContract> factory = new ChannelFactory<ILicensingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ILicensingContract proxy = factory.CreateChannel();

                try
                {
                    // The key string is passed through to the caller without any local processing.
                    return proxy.GetLicenseKey();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Same licensing contract as GetLicenseKey, opened again on a new factory for this single
        /// call.
        /// </summary>
        public virtual string GetLicenseName()
        {            
            using (ChannelFactory<ILicensingContract> factory = new ChannelFactory<ILicensingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ILicensingContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetLicenseName();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// LicenseStatus is whatever value the contract returns; no mapping or default is applied
        /// here.
        /// </summary>
        public virtual LicenseStatus GetLicenseStatus()
        {            
            using (ChannelFactory<ILicensingContract> factory = new ChannelFactory<ILicensingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ILicensingContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetLicenseStatus();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Returns the server's int unchanged; the proxy applies no range check.
        /// </summary>
        public virtual int GetMaxFreeDevices()
        {            
            using (ChannelFactory<ILicensingContract> factory = new ChannelFactory<ILicensingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ILicensingContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetMaxFreeDevices();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Fetches every setting in one call; to read a single one, the by-id and by-name calls
        /// below avoid transferring the whole array.
        /// </summary>
        public virtual SystemSetting[] GetSystemSettings()
        {            
            using (ChannelFactory<ISystemSettingContract> factory = new ChannelFactory<ISystemSettingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemSettingContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemSettings();                    
                }
                finally
                {
                   try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// id is forwarded unchanged; the result for an unknown id, null or a fault, is decided by
        /// the server and passed on as is.
        /// </summary>
        public virtual SystemSetting GetSystemSettingById(int id)
        {            
            using (ChannelFactory<ISystemSettingContract> factory = new ChannelFactory<ISystemSettingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemSettingContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemSettingById(id);                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// name is sent as given, including null, with no trimming or case handling in this proxy.
        /// </summary>
        public virtual SystemSetting GetSystemSettingByName(string name)
        {            
            using (ChannelFactory<ISystemSettingContract> factory = new ChannelFactory<ISystemSettingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemSettingContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemSettingByName(name);                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Returns the server's list of names as an array, unchanged; together with
        /// GetSystemSettingByName it lets a caller read settings by name one at a time.
        /// </summary>
        public virtual string[] GetSystemDefinedSystemSettingNames()
        {            
            using (ChannelFactory<ISystemSettingContract> factory = new ChannelFactory<ISystemSettingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemSettingContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemDefinedSystemSettingNames();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// States follow the same layout as settings: a full list here, then name list, id lookup
        /// and name lookup below, each on its own channel.
        /// </summary>
        public virtual SystemState[] GetSystemStates()
        {            
            using (ChannelFactory<ISystemStateContract> factory = new ChannelFactory<ISystemStateContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemStateContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemStates();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Array returned exactly as received from the state contract.
        /// </summary>
        public virtual string[] GetSystemDefinedSystemStateNames()
        {            
            using (ChannelFactory<ISystemStateContract> factory = new ChannelFactory<ISystemStateContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemStateContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemDefinedSystemStateNames();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// id goes to the server unchanged; any lookup failure surfaces either as the returned
        /// value or as an exception from the call.
        /// </summary>
        public virtual SystemState GetSystemStateById(int id)
        {            
            using (ChannelFactory<ISystemStateContract> factory = new ChannelFactory<ISystemStateContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemStateContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemStateById(id);                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// name is passed through without local checks, so a null name reaches the server.
        /// </summary>
        public virtual SystemState GetSystemStateByName(string name)
        {            
            using (ChannelFactory<ISystemStateContract> factory = new ChannelFactory<ISystemStateContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemStateContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemStateByName(name);                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// System.DateTime is the same type as DateTime used elsewhere in this class. The value is
        /// produced on the server before the reply travels back, so it is behind the local clock by
        /// at least the transit time.
        /// </summary>
        public virtual System.DateTime GetSystemTime()
        {            
            using (ChannelFactory<ISystemTimeContract> factory = new ChannelFactory<ISystemTimeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemTimeContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemTime();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// The uptime TimeSpan comes from the server's own clock, not from this process.
        /// </summary>
        public virtual TimeSpan GetSystemUptime()
        {            
            using (ChannelFactory<ISystemTimeContract> factory = new ChannelFactory<ISystemTimeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemTimeContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSystemUptime();                    
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Returns nothing; if the call throws, the exception propagates after the finally block
        /// has tried to close the channel.
        /// </summary>
        public virtual void SyncAllDevicesNow()
        {           
            using (ChannelFactory<IStateSyncContract> factory = new ChannelFactory<IStateSyncContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IStateSyncContract proxy = factory.CreateChannel();

                try
                {
                    // Only the call itself is made here; no result or confirmation is read back by
                    // this proxy.
                    proxy.SyncAllDevicesNow();
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// id is forwarded unchanged to the sync contract; like SyncAllDevicesNow, this call hands
        /// nothing back.
        /// </summary>
        public virtual void SyncDeviceByDeviceId(int id)
        {
            using (ChannelFactory<IStateSyncContract> factory = new ChannelFactory<IStateSyncContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IStateSyncContract proxy = factory.CreateChannel();

                try
                {
                    proxy.SyncDeviceByDeviceId(id);
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// The result is nullable and the proxy passes a null from the server straight through, so
        /// callers must check HasValue before use.
        /// </summary>
        public virtual DateTime? GetSunriseByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            using (ChannelFactory<ISunCalcContract> factory = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract proxy = factory.CreateChannel();

                try
                {
                    // Both cs and d are sent unchanged; no local validation of the coordinates or
                    // date is done.
                    return proxy.GetSunriseByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Same contract and handling as sunrise: one channel per call, nullable result passed on
        /// unchanged.
        /// </summary>
        public virtual DateTime? GetSunsetByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            using (ChannelFactory<ISunCalcContract> factory = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetSunsetByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Nullable like the other single sun-event calls, so a missing value arrives as null
        /// rather than as an exception from this proxy.
        /// </summary>
        public virtual DateTime? GetCivilDuskByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            using (ChannelFactory<ISunCalcContract> factory = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetCivilDuskByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Each sun-event method opens its own factory, so asking for dawn, sunrise, sunset and
        /// dusk separately takes four round trips.
        /// </summary>
        public virtual DateTime? GetCivilDawnByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            using (ChannelFactory<ISunCalcContract> factory = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract proxy = factory.CreateChannel();

                try
                {
                    return proxy.GetCivilDawnByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }

        /// <summary>
        /// Returns all events in one SunEventSet from a single call, which saves the separate round
        /// trips of the four calls above.
        /// </summary>
        public virtual SunEventSet GetSunEventSetByDate(CoordinateSet cs, DateTime d)
        {
            using (ChannelFactory<ISunCalcContract> factory = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract proxy = factory.CreateChannel();

                try
                {
                    // cs and d are forwarded as they are; the set is returned without any local
                    // checks, just like the single-event results.
                    return proxy.GetSunEventSetByDate(cs, d);
                }
                finally
                {
                    try { (proxy as IClientChannel)?.Close(); } catch (CommunicationException ce) { } catch (TimeoutException te) { }
                }
            }
        }
    }
}

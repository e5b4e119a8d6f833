/*
 * Forwards administrative requests to a WCF service at one endpoint: clearing entity pools,
 * version queries, postponing and resuming invocation, licensing, system settings and states,
 * system time, the device registry, device state sync, calendar dates and sun-event times. Every
 * public method other than the constructor uses the same pattern. It builds a fresh binding from
 * the inherited BindingFactory, opens a ChannelFactory for one service contract against the
 * inherited Endpoint, creates one channel, makes exactly one call, and closes the channel in a
 * finally block. No state is kept between calls, so the methods can be called in any order, and
 * each call pays for a new factory and channel. Several methods override base-proxy members, so
 * callers holding the base type reach the admin service through them.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.Pools;
using WelreRel.Common.Contracts.Framework.Postpone;
using WelreRel.Common.Contracts.Framework.Registry;
using WelreRel.Common.Contracts.Framework.Settings;
using WelreRel.Common.Contracts.Framework.States;
using WelreRel.Common.Contracts.Framework.SunCalc;
using WelreRel.Common.Contracts.Framework.Synchronization;
using WelreRel.Common.Contracts.Framework.Version;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Factories;
using WelreRel.Common.Contracts.Framework.Licensing;


namespace WelreRel.Server.ClientProxies.Proxies.Admin
{
    /// <summary>
    /// Admin variant of the system proxy. It adds admin-only operations and overrides the base
    /// members that query versions, time, device sync and sun events, all using the same per-call
    /// channel pattern.
    /// </summary>
    public sealed class SystemProxy : Proxies.SystemProxy
    {
        /// <summary>
        /// Keeps no fields of its own. Both arguments go unchanged to the base class, which exposes
        /// the BindingFactory and Endpoint members used by every method below. Nothing is checked
        /// here, so a bad address only shows up when the first call opens a channel.
        /// </summary>
        public SystemProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
            : base(bindingFactory, endpointAddress)
        {
        }

        /// <summary>
        /// Asks the service to clear its entity pools and returns the Boolean it reports. A service
        /// or transport exception from the call reaches the caller after the channel close has been
        /// attempted.
        /// </summary>
        public Boolean ClearEntityPools()
        {
            // A new binding and factory are built on every call. The using block disposes the
            // factory only after the inner finally has closed the channel, so the channel is
            // always torn down before the factory that created it.
            using (var cf = new ChannelFactory<IEntityPoolContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                // The object returned is typed as the contract, but WCF channel proxies also
                // implement IClientChannel. That is why the cast in the finally block can close
                // it.
                IEntityPoolContract channel = cf.CreateChannel();
                // The try/finally makes the close attempt run whether the remote call returns
                // normally or throws.
                try
                {
                    // The result is already in hand before the finally runs. Closing the channel
                    // afterwards cannot change the value that is returned.
                    Boolean retVal = channel.ClearEntityPools();
                    return retVal;
                }
                finally
                {
                    // Only CommunicationException and TimeoutException from Close are swallowed.
                    // An exception thrown out of a finally block would replace the call's own
                    // exception or discard a result that was already obtained. Any other exception
                    // type from Close still propagates.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the server's list of loaded assemblies exactly as the version contract sends it.
        /// The base-class override lets code typed to the base proxy get the admin endpoint's
        /// answer.
        /// </summary>
        public override string[] GetServerAssembliesLoaded()
        {
            // Opens the version contract, which also backs the three version methods and the
            // build-time method that follow. Each of them still builds its own factory rather than
            // sharing one.
            using (var cf = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                // One channel per call. It is never reused after the finally block closes it.
                IVersionContract channel = cf.CreateChannel();
                try
                {
                    return channel.GetServerAssembliesLoaded();
                }
                finally
                {
                    // Same close-and-swallow step as above, so a slow or broken close cannot hide
                    // the array already returned.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the minimum client version the server reports, as a string. This proxy does no
        /// parsing or comparison of the value.
        /// </summary>
        public override string GetMinRequiredClientVersion()
        {
            // Uses the version contract with a newly created binding, the same as the other
            // version queries.
            using (var cf = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract channel = cf.CreateChannel();
                try
                {
                    // Returning from inside the try still runs the finally. The channel is closed
                    // after the string is obtained and before the caller receives it.
                    return channel.GetMinRequiredClientVersion();
                }
                finally
                {
                    // A timeout while closing is ignored here, so a successful version answer is
                    // not lost to a late close failure.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the server-reported lower version bound for an external component as a string,
        /// unchanged by this proxy.
        /// </summary>
        public override string GetTelldusVersionMinRequired()
        {
            // Same version contract and per-call factory as the other version methods.
            using (var cf = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract channel = cf.CreateChannel();
                try
                {
                    // Whatever the service returns, including null, is passed straight back to the
                    // caller.
                    return channel.GetTelldusVersionMinRequired();
                }
                finally
                {
                    // Close failures of the two listed types are dropped, and the result above
                    // still reaches the caller.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the server-reported upper version bound for the same component. Together with
        /// the previous method, the caller gets a range to check against.
        /// </summary>
        public override string GetTelldusVersionMaxAllowed()
        {
            // A fresh factory again, so concurrent callers do not share channels.
            using (var cf = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract channel = cf.CreateChannel();
                try
                {
                    // The value is forwarded unchanged; checking it against the lower bound is
                    // left to the caller.
                    return channel.GetTelldusVersionMaxAllowed();
                }
                finally
                {
                    // The channel is closed regardless of the call's outcome, with only
                    // communication and timeout errors suppressed.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the server's build timestamp as a DateTime from the version contract. Any
        /// time-zone handling depends on how the service serialises the value.
        /// </summary>
        public override DateTime GetServerBuildDateTime()
        {
            // Opens the version contract for this single query.
            using (var cf = new ChannelFactory<IVersionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IVersionContract channel = cf.CreateChannel();
                try
                {
                    // The DateTime is a value type, so the caller gets its own copy once the call
                    // returns.
                    return channel.GetServerBuildDateTime();
                }
                finally
                {
                    // Standard close step. An exception from the call itself still propagates
                    // after this runs.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the postpone service whether invocation is currently postponed. It reads the flag
        /// that the three postpone and resume methods below change.
        /// </summary>
        public Boolean GetInvocationPostponedFlag()
        {
            // The postpone contract has its own channel factory. There is no link to the other
            // contracts' channels.
            using (var cf = new ChannelFactory<IPostponeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IPostponeContract channel = cf.CreateChannel();
                try
                {
                    // The flag is read at call time. It can change as soon as the service has
                    // answered.
                    return channel.GetInvocationPostponedFlag();
                }
                finally
                {
                    // Ignoring close errors here keeps a flag already read from turning into an
                    // exception.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Tells the service to resume invocation. The call returns nothing, so success is shown
        /// only by the absence of an exception.
        /// </summary>
        public void ResumeInvocation()
        {
            // Same postpone contract as the flag query above.
            using (var cf = new ChannelFactory<IPostponeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IPostponeContract channel = cf.CreateChannel();
                try
                {
                    // One-way in effect: no result is inspected, and only an exception tells the
                    // caller the request failed.
                    channel.ResumeInvocation();
                }
                finally
                {
                    // Close is attempted even if the resume call threw, so the channel does not
                    // stay open after a failure.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the service to postpone invocation for a duration in milliseconds. For example,
        /// 1500 is sent as 1500.0 and the service applies it. No range or sign check is done here.
        /// </summary>
        public void PostponeInvocationForMs(Double ms)
        {
            // Opens a new postpone channel for this request.
            using (var cf = new ChannelFactory<IPostponeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IPostponeContract channel = cf.CreateChannel();
                try
                {
                    // The Double goes over the wire unchanged. How negative, zero or very large
                    // values are handled is up to the service.
                    channel.PostponeInvocationForMs(ms);
                }
                finally
                {
                    // Same suppression of communication and timeout errors during close.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Postpones invocation until an absolute DateTime instead of a relative duration. The
        /// value is forwarded without adjustment, so its Kind is whatever the caller set.
        /// </summary>
        public void PostponeInvocationTo(DateTime d)
        {
            // Uses the postpone contract again, with a per-call binding.
            using (var cf = new ChannelFactory<IPostponeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IPostponeContract channel = cf.CreateChannel();
                try
                {
                    // No check is made that the target time lies in the future; that is up to the
                    // service.
                    channel.PostponeInvocationTo(d);
                }
                finally
                {
                    // The close runs after the request, whether it succeeded or threw.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sends a license name and key for the service to store and returns the LicenseStatus it
        /// reports. Null or empty arguments are passed through unchanged.
        /// </summary>
        public LicenseStatus SaveLicenseData(String name, String key)
        {
            // Opens the licensing contract, which this method shares with the check method below.
            using (var cf = new ChannelFactory<ILicensingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ILicensingContract channel = cf.CreateChannel();
                try
                {
                    // Whatever status the service decides is returned; this proxy does not
                    // interpret it.
                    LicenseStatus retVal = channel.SaveLicenseData(name, key);
                    return retVal;
                }
                finally
                {
                    // Closing after a status has been obtained must not throw away that status, so
                    // these two close failures are ignored.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sends the same pair of values as the save method but calls the check operation,
        /// returning the service's LicenseStatus for them.
        /// </summary>
        public LicenseStatus CheckLicenseData(String name, String key)
        {
            // A separate licensing factory from the save call. The two calls share nothing on this
            // side.
            using (var cf = new ChannelFactory<ILicensingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ILicensingContract channel = cf.CreateChannel();
                try
                {
                    // The name and key go over the channel exactly as given.
                    LicenseStatus retVal = channel.CheckLicenseData(name, key);
                    return retVal;
                }
                finally
                {
                    // Same guarded close as the save method.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Saves a system setting entity through the settings contract and returns the int the
        /// service produces for it.
        /// </summary>
        public int SaveSystemSetting(SystemSetting s)
        {
            // Opens the settings contract, which backs all three setting methods.
            using (var cf = new ChannelFactory<ISystemSettingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemSettingContract channel = cf.CreateChannel();
                try
                {
                    // The entity is serialised for the call. Changes the service makes to it on
                    // its side do not come back through this parameter; only the returned int
                    // does.
                    return channel.SaveSystemSetting(s);
                }
                finally
                {
                    // The channel is closed with communication and timeout errors suppressed.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Saves a setting from just a name and a string value, for callers that have no
        /// SystemSetting object. It returns the service's int result.
        /// </summary>
        public int SaveSystemSettingByNameAndStringValue(String name, String value)
        {
            // Per-call settings factory, the same as the entity-based save.
            using (var cf = new ChannelFactory<ISystemSettingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemSettingContract channel = cf.CreateChannel();
                try
                {
                    // Both strings are forwarded unchanged.
                    return channel.SaveSystemSettingByNameAndStringValue(name, value);
                }
                finally
                {
                    // Close failures of the two listed kinds never replace the returned int.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the service to delete the setting with the given id and returns the Boolean it
        /// reports.
        /// </summary>
        public Boolean DeleteSystemSettingById(int id)
        {
            // Same settings contract as the two save methods.
            using (var cf = new ChannelFactory<ISystemSettingContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemSettingContract channel = cf.CreateChannel();
                try
                {
                    // No check of id is done here; zero or negative values go to the service as
                    // they are.
                    return channel.DeleteSystemSettingById(id);
                }
                finally
                {
                    // Guarded close, as in every method of this class.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Saves a system state entity through its own contract and returns the service's int
        /// result. This mirrors the setting save above.
        /// </summary>
        public int SaveSystemState(SystemState s)
        {
            // The system-state contract is separate from the settings contract, so it needs its
            // own factory.
            using (var cf = new ChannelFactory<ISystemStateContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemStateContract channel = cf.CreateChannel();
                try
                {
                    // The entity is sent once; only the returned int reflects the service's
                    // outcome.
                    return channel.SaveSystemState(s);
                }
                finally
                {
                    // The channel is closed after the save, with the same two exception types
                    // suppressed.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a system state by id and returns the service's Boolean result.
        /// </summary>
        public Boolean DeleteSystemStateById(int id)
        {
            // Opens the system-state contract for this one call.
            using (var cf = new ChannelFactory<ISystemStateContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemStateContract channel = cf.CreateChannel();
                try
                {
                    // The id is passed through unchecked.
                    return channel.DeleteSystemStateById(id);
                }
                finally
                {
                    // Standard close step after the delete.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the server's current time rather than the local machine's. This override makes
        /// base-typed callers read the admin endpoint's clock.
        /// </summary>
        public override DateTime GetSystemTime()
        {
            // The time contract sits in the system-state namespace, but it gets a factory of its
            // own.
            using (var cf = new ChannelFactory<ISystemTimeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISystemTimeContract channel = cf.CreateChannel();
                try
                {
                    // The value reflects the server clock at the moment it answered; network delay
                    // is not corrected.
                    return channel.GetSystemTime();
                }
                finally
                {
                    // Close errors are swallowed so the time already fetched is returned.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the devices the registry service reports as not found in the registry.
        /// </summary>
        public Device[] GetDevicesNotFoundInRegistry()
        {
            // Opens the registry contract, which backs the next six methods.
            using (var cf = new ChannelFactory<IRegistryContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IRegistryContract channel = cf.CreateChannel();
                try
                {
                    // The array is returned as the service sends it, including null or empty.
                    return channel.GetDevicesNotFoundInRegistry();
                }
                finally
                {
                    // The channel is closed once the array has been received.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the devices the service reads from the registry, as opposed to the not-found
        /// list above.
        /// </summary>
        public Device[] GetDevicesFromRegistry()
        {
            // A new registry channel factory for this call.
            using (var cf = new ChannelFactory<IRegistryContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IRegistryContract channel = cf.CreateChannel();
                try
                {
                    // The array is handed back without filtering or copying on this side.
                    return channel.GetDevicesFromRegistry();
                }
                finally
                {
                    // The same guarded close.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the service to synchronise stored devices with the registry and returns the int it
        /// reports for the run.
        /// </summary>
        public int SynchronizeStoredDevicesWithRegistry()
        {
            // Registry contract, built fresh as in the other registry methods.
            using (var cf = new ChannelFactory<IRegistryContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IRegistryContract channel = cf.CreateChannel();
                try
                {
                    // The synchronisation happens on the service. This proxy only waits for the
                    // int, so a long run is limited by the binding's timeouts.
                    return channel.SynchronizeStoredDevicesWithRegistry();
                }
                finally
                {
                    // A close timeout after a long synchronisation is ignored, and the result is
                    // still returned.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the service to synchronise each device's name, code and type with the registry. It
        /// returns nothing, so only an exception signals failure.
        /// </summary>
        public void SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithRegistry()
        {
            // Per-call registry factory.
            using (var cf = new ChannelFactory<IRegistryContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IRegistryContract channel = cf.CreateChannel();
                try
                {

                    // No result is read. The method returns once the service call completes.
                    channel.SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithRegistry();
                }
                finally
                {
                    // The close is attempted even after the call has failed.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the registry mode the service currently reports.
        /// </summary>
        public RegistryMode GetRegistryMode()
        {
            // Opens the registry contract for a single read.
            using (var cf = new ChannelFactory<IRegistryContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IRegistryContract channel = cf.CreateChannel();
                try
                {
                    // The enum value is returned as received.
                    return channel.GetRegistryMode();
                }
                finally
                {
                    // Standard guarded close.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sets the service's registry mode to the given value. Pairing this with GetRegistryMode
        /// lets a caller read the mode, change it and read it again.
        /// </summary>
        public void SetRegistryMode(RegistryMode newMode)
        {
            // A separate factory from the getter's, so a read followed by a set uses two channels.
            using (var cf = new ChannelFactory<IRegistryContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IRegistryContract channel = cf.CreateChannel();
                try
                {

                    // The enum is forwarded without range checking. An undefined value is left for
                    // the service to handle.
                    channel.SetRegistryMode(newMode);
                }
                finally
                {
                    // The channel is closed after the mode change whatever the outcome.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the installed version string of an external component as read through the
        /// registry contract, not the version contract.
        /// </summary>
        public String GetTelldusVersion()
        {
            // The registry contract is used here, unlike the version-bound methods above that use
            // the version contract.
            using (var cf = new ChannelFactory<IRegistryContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IRegistryContract channel = cf.CreateChannel();
                try
                {
                    // The string is forwarded unchanged, so comparing it with the reported bounds
                    // is left to the caller.
                    return channel.GetTelldusVersion();
                }
                finally
                {
                    // Guarded close as elsewhere.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the state-sync service to synchronise every device now. This override routes
        /// base-typed callers to the admin endpoint.
        /// </summary>
        public override void SyncAllDevicesNow()
        {
            // Opens the state-sync contract, which this method shares with the single-device sync
            // below.
            using (var cf = new ChannelFactory<IStateSyncContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IStateSyncContract channel = cf.CreateChannel();
                try
                {

                    // No value comes back. Completion of this call means only that the service
                    // accepted and returned from the request.
                    channel.SyncAllDevicesNow();
                }
                finally
                {
                    // Close failures of the two listed kinds are ignored.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the state-sync service to synchronise one device, identified by id. This is the
        /// single-device form of SyncAllDevicesNow.
        /// </summary>
        public override void SyncDeviceByDeviceId(int id)
        {
            // A new state-sync factory per call.
            using (var cf = new ChannelFactory<IStateSyncContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IStateSyncContract channel = cf.CreateChannel();
                try
                {

                    // The id is passed through without validation.
                    channel.SyncDeviceByDeviceId(id);
                }
                finally
                {
                    // Standard close after the request.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the calendar dates the service produces for the range from 'from' to 'to'.
        /// Whether the ends are inclusive, and what happens when from is after to, is decided by
        /// the service.
        /// </summary>
        public CalendarDate[] GetCalendarDatesByTimePeriod(DateTime from, DateTime to)
        {
            // Opens the calendar contract, which backs this and the next three methods.
            using (var cf = new ChannelFactory<ICalendarDateDefinitionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ICalendarDateDefinitionContract channel = cf.CreateChannel();
                try
                {
                    // Both DateTimes are sent as given, including their Kind.
                    return channel.GetCalendarDatesByTimePeriod(from, to);
                }
                finally
                {
                    // The channel is closed once the array has been received.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns all calendar date definitions stored by the service. These are the definitions
        /// the dates in the previous method are presumably built from, but this code does not
        /// combine them.
        /// </summary>
        public CalendarDateDefinition[] GetCalendarDateDefinitions()
        {
            // Per-call calendar factory.
            using (var cf = new ChannelFactory<ICalendarDateDefinitionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ICalendarDateDefinitionContract channel = cf.CreateChannel();
                try
                {
                    // The array is returned as sent.
                    return channel.GetCalendarDateDefinitions();
                }
                finally
                {
                    // Guarded close.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Saves a calendar date definition and returns the service's int result, following the
        /// same save pattern as settings and states.
        /// </summary>
        public int SaveCalendarDateDefinition(CalendarDateDefinition c)
        {
            // Calendar contract, created anew.
            using (var cf = new ChannelFactory<ICalendarDateDefinitionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ICalendarDateDefinitionContract channel = cf.CreateChannel();
                try
                {
                    // Only the returned int carries the service's outcome back.
                    return channel.SaveCalendarDateDefinition(c);
                }
                finally
                {
                    // Close errors of the two listed types are suppressed.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a calendar date definition by id and returns the service's Boolean result.
        /// </summary>
        public Boolean DeleteCalendarDateDefinitionById(int id)
        {
            // Opens the calendar contract for the delete.
            using (var cf = new ChannelFactory<ICalendarDateDefinitionContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ICalendarDateDefinitionContract channel = cf.CreateChannel();
                try
                {
                    // The id is forwarded unchecked.
                    return channel.DeleteCalendarDateDefinitionById(id);
                }
                finally
                {
                    // Standard close step.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the sunrise for a coordinate set and date as computed by the service. The
        /// nullable result lets the service answer null when it has no sunrise to report.
        /// </summary>
        public override DateTime? GetSunriseByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            // Opens the sun-calculation contract, shared by the five sun-event methods.
            using (var cf = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract channel = cf.CreateChannel();
                try
                {
                    // The coordinates and date are forwarded unchanged, and the service does all
                    // the calculation.
                    return channel.GetSunriseByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    // Guarded close, so a computed time is not lost to a close failure.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the service's sunset time for the same inputs as the sunrise method. It is
        /// nullable for the same reason.
        /// </summary>
        public override DateTime? GetSunsetByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            // A fresh sun-calculation factory.
            using (var cf = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract channel = cf.CreateChannel();
                try
                {
                    // The value is passed through, null included.
                    return channel.GetSunsetByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    // Standard guarded close.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the service's civil dusk time for a coordinate set and date, or null if the
        /// service gives none.
        /// </summary>
        public override DateTime? GetCivilDuskByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            // Per-call sun-calculation factory.
            using (var cf = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract channel = cf.CreateChannel();
                try
                {
                    // Inputs are forwarded; nothing is adjusted here.
                    return channel.GetCivilDuskByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    // Close errors of the two listed kinds are ignored.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the service's civil dawn time, nullable like the other single-event queries.
        /// </summary>
        public override DateTime? GetCivilDawnByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            // Opens the sun-calculation contract again.
            using (var cf = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract channel = cf.CreateChannel();
                try
                {
                    // The result is returned unchanged.
                    return channel.GetCivilDawnByCoordinatesAndDate(cs, d);
                }
                finally
                {
                    // Same guarded close as the other sun queries.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Fetches a whole SunEventSet for a coordinate set and date in one call. Calling it costs
        /// one channel setup where the four single-event methods above would cost four.
        /// </summary>
        public override SunEventSet GetSunEventSetByDate(CoordinateSet cs, DateTime d)
        {
            // Sun-calculation contract with a newly built binding.
            using (var cf = new ChannelFactory<ISunCalcContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                ISunCalcContract channel = cf.CreateChannel();
                try
                {
                    // The set is returned as the service builds it.
                    return channel.GetSunEventSetByDate(cs, d);
                }
                finally
                {
                    // Guarded close ends the last call in the same way as every other method here.
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

    }
}

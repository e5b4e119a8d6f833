/*
 * Wraps the schedule, scenario and schedule mode operations of a remote service as synchronous
 * methods. Each method opens a new ChannelFactory on one of IScheduleContract, IScenarioContract
 * or IScheduleModeContract, using a fresh binding and the inherited endpoint. It makes a single
 * call on a new channel and closes that channel in a finally block, where communication and
 * timeout errors from the close are ignored. No channel outlives its method, so the only shared
 * state is the binding factory and endpoint. The methods that change the active scenario or
 * schedule mode are each their own round trip and can be called in any order.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.Modes;
using WelreRel.Common.Contracts.Framework.Scenarios;
using WelreRel.Common.Contracts.Framework.Schedules;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Abstract;
using WelreRel.Server.ClientProxies.Factories;

namespace WelreRel.Server.ClientProxies.Proxies
{
    public class SchedulingProxy : Proxy
    {
        #region Constructors

        /// <summary>
        /// Both arguments pass unchanged to the Proxy constructor; this class keeps no fields of
        /// its own.
        /// </summary>
        public SchedulingProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
            : base(bindingFactory, endpointAddress)
        {
        }

        #endregion Constructors

        #region Public Voids

       public DeviceEvent[] GetScheduledDeviceEventsByPeriod(DateTime fromDate, DateTime toDate)
        {
            // The first two methods use IScheduleContract. A new factory and binding are made per
            // call, and the using block disposes the factory even when the call throws.
            using (var proxy = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                // The channel returned here also implements IClientChannel, which is what the cast
                // in the finally block relies on.
                IScheduleContract scheduleContract = proxy.CreateChannel();
                try
                {
                    // fromDate and toDate are sent as given, with no check that fromDate precedes
                    // toDate and no check on their DateTimeKind.
                    return scheduleContract.GetScheduledDeviceEventsByPeriod(fromDate, toDate);
                }
                finally
                {
                    // Swallowing only CommunicationException and TimeoutException from Close keeps
                    // a close failure from replacing the returned events or an exception from the
                    // service call. Other exception types still escape.
                    try
                    {
                        ((IClientChannel)scheduleContract).Close();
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

       public double GetDeviceHoursOnAccordingToSchedule(int deviceId, DateTime fromDate, DateTime toDate)
       {
           using (var proxy = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
           {
               IScheduleContract scheduleContract = proxy.CreateChannel();
               try
               {
                   // The hours figure is computed by the service for the given device and period,
                   // and this method returns the double untouched.
                   return scheduleContract.GetDeviceHoursOnAccordingToSchedule(deviceId, fromDate, toDate);
               }
               finally
               {
                   // Close runs after the double has been obtained, so a failed close does not
                   // change the figure returned.
                   try
                   {
                       ((IClientChannel)scheduleContract).Close();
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

        public void SetScenarioActive(int id)
        {
            // The scenario methods below open their factory on IScenarioContract, at the same
            // endpoint used for the schedule contract.
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // This is a void call, so success shows only as a normal return. Any fault
                    // from the service reaches the caller after the close attempt.
                    scenarioContract.SetScenarioActive(id);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public void SetScenarioInactive(int id)
        {
            // Opens its own factory, separate from any made by SetScenarioActive, so activating
            // and deactivating are two independent round trips.
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // Mirrors SetScenarioActive with the opposite state change; the id is
                    // forwarded unchanged.
                    scenarioContract.SetScenarioInactive(id);
                }
                finally
                {
                    // The channel close sits in finally, so it is attempted whether or not
                    // SetScenarioInactive threw.
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public Scenario[] GetScenarios()
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // Returns the service's array directly; no filtering or ordering happens here.
                    return scenarioContract.GetScenarios();
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public Scenario GetActiveScenario()
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // Takes no argument; which scenario counts as active is decided entirely by
                    // the service.
                    return scenarioContract.GetActiveScenario();
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public Scenario GetScenarioById(int id)
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // The lookups by id, abbreviation and name differ only in which contract
                    // operation they call.
                    return scenarioContract.GetScenarioById(id);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public Scenario GetScenarioByAbbreviation(string abbrev)
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // abbrev is forwarded without trimming, case folding or a null check.
                    return scenarioContract.GetScenarioByAbbreviation(abbrev);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public Scenario GetScenarioByName(string name)
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // The name is forwarded without a null or empty check, as with the
                    // abbreviation lookup.
                    return scenarioContract.GetScenarioByName(name);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public Device[] GetDevicesByScenarioId(int scenarioId)
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // Returns the devices the service reports for one scenario;
                    // GetScenariosByDeviceId below asks the reverse question for one device.
                    return scenarioContract.GetDevicesByScenarioId(scenarioId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public Scenario[] GetScenariosByDeviceId(int deviceId)
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // The lookup key here is a device id, and the result is the scenarios the
                    // service reports for that device.
                    return scenarioContract.GetScenariosByDeviceId(deviceId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public DeviceStateContainer? GetDeviceStateContainerByDeviceIdAndScenarioId(int deviceId, int scenarioId)
        {
            // Both ids are int, so passing them in the wrong order would still compile. They must
            // be given as deviceId first, then scenarioId.
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // The return type is nullable, so callers must check for null before using the
                    // container. This method adds no default of its own.
                    return scenarioContract.GetDeviceStateContainerByDeviceIdAndScenarioId(deviceId, scenarioId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public ScheduledScenario[] GetScheduledScenarios(int maxCountReturned)
        {
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    // maxCountReturned is forwarded without a range check, so zero or a negative
                    // number reaches the service unchanged.
                    return scenarioContract.GetScheduledScenarios(maxCountReturned);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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

        public int DeleteScheduledScenarios()
        {
            // Takes no argument and changes state on the service. The int returned is passed back
            // without being interpreted here.
            using (var proxy = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScenarioContract scenarioContract = proxy.CreateChannel();
                try
                {
                    return scenarioContract.DeleteScheduledScenarios();
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scenarioContract).Close();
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
        /// Returns every schedule mode (system mode) the server knows about.
        /// </summary>
        public ScheduleMode[] GetScheduleModes()
        {
            // The schedule mode methods switch to IScheduleModeContract, again with a new factory
            // and binding per call at the same endpoint.
            using (var proxy = new ChannelFactory<IScheduleModeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScheduleModeContract scheduleModeContract = proxy.CreateChannel();
                try
                {
                    // The array is captured before the finally block runs, so the close cannot
                    // alter what is returned.
                    return scheduleModeContract.GetScheduleModes();
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scheduleModeContract).Close();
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
        /// Looks up one schedule mode by its id. A missing id is handled by the service.
        /// </summary>
        public ScheduleMode GetScheduleModeById(int scheduleModeId)
        {
            using (var proxy = new ChannelFactory<IScheduleModeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScheduleModeContract scheduleModeContract = proxy.CreateChannel();
                try
                {
                    return scheduleModeContract.GetScheduleModeById(scheduleModeId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scheduleModeContract).Close();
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
        /// Makes the schedule mode with the given id the active one. A failure is reported only
        /// through an exception raised by the service call.
        /// </summary>
        public void SetScheduleModeActive(int scheduleModeId)
        {
            // Like the other setters, this builds a fresh factory, so activating a mode shares no
            // channel with earlier reads of the modes.
            using (var proxy = new ChannelFactory<IScheduleModeContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IScheduleModeContract scheduleModeContract = proxy.CreateChannel();
                try
                {
                    // This call returns nothing, so the close in finally is the last step. If
                    // Close fails with one of the ignored exception types, the caller still sees a
                    // normal return.
                    scheduleModeContract.SetScheduleModeActive(scheduleModeId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)scheduleModeContract).Close();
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

        #endregion
    }
}

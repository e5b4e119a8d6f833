/*
 * Client-side wrapper that forwards schedule, schedule-entry and scenario operations to a remote
 * WCF service, one remote call per public method. Each of these methods follows the same sequence.
 * It builds a ChannelFactory for the relevant contract from the inherited BindingFactory and
 * Endpoint, creates a channel, and invokes exactly one operation with the caller's arguments
 * unchanged. It then closes the channel in a finally block and disposes the factory when its using
 * block ends. No channel or factory is kept between calls, so the methods have no required call
 * order. Exceptions from the remote operation reach the caller, while communication and timeout
 * errors raised while closing are discarded.
 */
using System;
using System.Linq;
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.Scenarios;
using WelreRel.Common.Contracts.Framework.Schedules;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Factories;
using WelreRel.Server.ClientProxies.Proxies.Admin;


namespace WelreRel.Server.ClientProxies.Proxies.Admin
{
	/// <summary>
	/// Shares its simple name with the base class it extends. The base supplies BindingFactory and
	/// Endpoint, which every operation method here reads. This class declares no fields of its own.
	/// </summary>
	public sealed class SchedulingProxy : WelreRel.Server.ClientProxies.Proxies.SchedulingProxy
	{

        /// <summary>
        /// Both arguments go straight to the base constructor, and nothing is validated in this
        /// constructor itself.
        /// </summary>
        public SchedulingProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
            : base(bindingFactory, endpointAddress)
        { }

		# region ICalculation
		/// <summary>
		/// Asks the service for the expected state of one device at the given date under calcMode.
		/// The calculation happens remotely, and the returned DeviceState is whatever the service
		/// sends back.
		/// </summary>
		public DeviceState GetExpectedDeviceStateByDeviceIdAndDate(int deviceId, DateTime date, ScheduleCalculationMode calcMode)
		{
			// A fresh factory is built for each call, so CreateBinding runs every time. The using
			// block disposes the factory only after the return value has been captured.
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				// Declared outside the try so it stays in scope after the finally block. On the
				// normal path it is assigned before the return; if the call throws, the return is
				// never reached.
				DeviceState result;
				// A channel from ChannelFactory also implements IClientChannel, which the cast in
				// the finally block relies on.
				var channel = factory.CreateChannel();
				try
				{
					// Any exception from this remote call propagates to the caller, but only after
					// the finally block has tried to close the channel.
					result = channel.GetExpectedDeviceStateByDeviceIdAndDate(deviceId, date, calcMode);
				}
				finally
				{
					// Close runs whether or not the call succeeded. Only CommunicationException
					// and TimeoutException from Close are swallowed, so a failed close neither
					// replaces the call's own exception nor discards a result already received.
					// Any other exception type thrown by Close still propagates.
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				// Reached only after the channel has been closed, and before the using block
				// disposes the factory.
				return result;
			}
		}

		/// <summary>
		/// Returns the events the service calculates for one schedule between from and to, filtered
		/// by actions. The array is forwarded as is, so a null or empty actions array reaches the
		/// service unchanged and its meaning is decided there.
		/// </summary>
		public DeviceEvent[] GetCalculatedDeviceEventsByScheduleId(int scheduleId, DateTime from, DateTime to,
			ScheduleCalculationMode calculationMode, DeviceAction[] actions)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				DeviceEvent[] result;
				var channel = factory.CreateChannel();
				try
				{
					// from, to, calculationMode and actions keep their order here; the two
					// DateTime parameters share a type, so swapping them would still compile.
					result = channel.GetCalculatedDeviceEventsByScheduleId(scheduleId, from, to, calculationMode, actions);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}


		/// <summary>
		/// Single-action counterpart of the schedule-keyed event query: it takes one DeviceAction
		/// instead of an array and returns only dates rather than DeviceEvent objects.
		/// </summary>
		public DateTime[] GetCalculatedDeviceEventDatesByScheduleId(int scheduleId, DateTime from, DateTime to,
			ScheduleCalculationMode calculationMode, DeviceAction action)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				DateTime[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetCalculatedDeviceEventDatesByScheduleId(scheduleId, from, to, calculationMode, action);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}



		/// <summary>
		/// Same query shape as the schedule-keyed version, but keyed by deviceId. The remaining
		/// arguments are forwarded in the same order.
		/// </summary>
		public DeviceEvent[] GetCalculatedDeviceEventsByDeviceId(int deviceId, DateTime from, DateTime to,
			ScheduleCalculationMode calculationMode, DeviceAction[] actions)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				DeviceEvent[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetCalculatedDeviceEventsByDeviceId(deviceId, from, to, calculationMode, actions);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}

		/// <summary>
		/// Device-keyed event query that takes includeMostPreviousEvent in place of an action
		/// filter. The flag is forwarded unchanged, and its effect on the returned events is
		/// applied by the service.
		/// </summary>
		public DeviceEvent[] GetCalculatedDeviceEventsByDeviceIdExtended(int deviceId, DateTime from, DateTime to,
			ScheduleCalculationMode calculationMode, bool includeMostPreviousEvent)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				DeviceEvent[] result;
				var channel = factory.CreateChannel();
				try
				{
					// Although the call spans two lines, it is still the single remote operation
					// this channel carries before it is closed.
					result = channel.GetCalculatedDeviceEventsByDeviceIdExtended(deviceId, from, to, calculationMode,
						includeMostPreviousEvent);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}


		/// <summary>
		/// Device-keyed counterpart of GetCalculatedDeviceEventDatesByScheduleId: it takes one
		/// action and returns dates only.
		/// </summary>
		public DateTime[] GetCalculatedDeviceEventDatesByDeviceId(int deviceId, DateTime from, DateTime to,
			ScheduleCalculationMode calculationMode, DeviceAction action)
		{

			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				DateTime[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetCalculatedDeviceEventDatesByDeviceId(deviceId, from, to, calculationMode, action);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}
		# endregion

		# region IRead

		/// <summary>
		/// Fetches schedules with no filter argument. The whole array arrives in one reply, so its
		/// size is subject to the message limits of the binding that CreateBinding returns.
		/// </summary>
		public Schedule[] GetSchedules()
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				Schedule[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetSchedules();
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Passes id to the contract's GetSchedulesByDeviceId operation without a range check, so
		/// zero or negative values reach the service as given.
		/// </summary>
		public Schedule[] GetSchedulesByDeviceId(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				Schedule[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetSchedulesByDeviceId(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Group-schedule counterpart of GetSchedules, served by the same IScheduleContract
		/// endpoint.
		/// </summary>
		public GroupSchedule[] GetGroupSchedules()
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				GroupSchedule[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetGroupSchedules();
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}
		/// <summary>
		/// Same pattern as GetSchedulesByDeviceId, with GroupSchedule results.
		/// </summary>
		public GroupSchedule[] GetGroupSchedulesByDeviceId(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				GroupSchedule[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetGroupSchedulesByDeviceId(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}
		# endregion

		# region IWrite
		/// <summary>
		/// Sends the schedule to the service for saving and returns the int the service reports
		/// back. This proxy does not interpret that number.
		/// </summary>
		public int SaveSchedule(Schedule s)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				int result;
				var channel = factory.CreateChannel();
				try
				{
					// s is serialized for the call, so changes the service makes to its copy are
					// not written back into the caller's object; only the int travels back.
					result = channel.SaveSchedule(s);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Group-schedule counterpart of SaveSchedule, with the same serialization behaviour for g.
		/// </summary>
		public int SaveGroupSchedule(GroupSchedule g)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				int result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.SaveGroupSchedule(g);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// A false result from the service is returned as is rather than turned into an exception.
		/// </summary>
		public bool DeleteScheduleById(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				bool result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.DeleteScheduleById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Returns the service's bool for the group-schedule delete unchanged, as
		/// DeleteScheduleById does for schedules.
		/// </summary>
		public bool DeleteGroupScheduleById(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				bool result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.DeleteGroupScheduleById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Conversion between the two schedule shapes is done by the service rather than locally,
		/// so it costs a full factory, channel and round trip like any other call.
		/// </summary>
		public Schedule ConvertToSchedule(GroupSchedule g)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				Schedule result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.ConvertToSchedule(g);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}


		/// <summary>
		/// Reverse of ConvertToSchedule, also performed remotely. The caller's s is serialized and
		/// not modified by the call.
		/// </summary>
		public GroupSchedule ConvertToGroupSchedule(Schedule s)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				GroupSchedule result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.ConvertToGroupSchedule(s);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}
		#endregion

		#region IOther

		/// <summary>
		/// Lists the devices for a schedule id. The group-schedule lookup below is a separate
		/// contract operation, so the caller must choose the method that matches the kind of id it
		/// holds.
		/// </summary>
		public Device[] GetDevicesByScheduleId(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				Device[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetDevicesByScheduleId(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Same shape as GetDevicesByScheduleId, but the id is handed to the group-schedule
		/// operation.
		/// </summary>
		public Device[] GetDevicesByGroupScheduleId(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				Device[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetDevicesByGroupScheduleId(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Calls the contract's owner-device lookup, a different operation from
		/// GetSchedulesByDeviceId. This proxy neither merges nor compares the two results.
		/// </summary>
		public Schedule[] GetSchedulesByOwnerDeviceId(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				Schedule[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetSchedulesByOwnerDeviceId(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}


		/// <summary>
		/// Fetches one schedule by id. This proxy adds no not-found handling, so whatever the
		/// service returns for an unknown id is passed straight back.
		/// </summary>
		public Schedule GetScheduleByScheduleId(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				Schedule result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetScheduleByScheduleId(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Single group-schedule fetch, with the same pass-through behaviour for unknown ids as
		/// GetScheduleByScheduleId.
		/// </summary>
		public GroupSchedule GetGroupScheduleByGroupScheduleId(int id)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				GroupSchedule result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetGroupScheduleByGroupScheduleId(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		#endregion

		#region ScheduleEntry

		/// <summary>
		/// The schedule-entry methods switch to IScheduleEntryContract but reuse the same Endpoint
		/// and binding. The service at that address must therefore expose this contract as well;
		/// nothing here checks that before the call is made.
		/// </summary>
		public ScheduleEntry[] GetScheduleEntries()
		{
			// Only the generic contract type differs from the schedule methods; the channel
			// handling below is the same.
			using (var factory = new ChannelFactory<IScheduleEntryContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				ScheduleEntry[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetScheduleEntries();
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}

		/// <summary>
		/// Fetches one entry by id, passing the result through without any null or not-found
		/// handling.
		/// </summary>
		public ScheduleEntry GetScheduleEntryById(int id)
		{
			using (var factory = new ChannelFactory<IScheduleEntryContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				ScheduleEntry result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetScheduleEntryById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}

		/// <summary>
		/// Entries belonging to one schedule. scheduleId is forwarded without validation.
		/// </summary>
		public ScheduleEntry[] GetScheduleEntriesByScheduleId(int scheduleId)
		{
			using (var factory = new ChannelFactory<IScheduleEntryContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				ScheduleEntry[] result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.GetScheduleEntriesByScheduleId(scheduleId);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}

		/// <summary>
		/// Saves an entry and returns the service's int result. As with SaveSchedule, the caller's
		/// object is serialized and not updated from the reply.
		/// </summary>
		public int SaveScheduleEntry(ScheduleEntry s)
		{
			using (var factory = new ChannelFactory<IScheduleEntryContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				int result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.SaveScheduleEntry(s);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}

		/// <summary>
		/// Returns the service's bool for the entry delete without turning false into an exception.
		/// </summary>
		public bool DeleteScheduleEntryById(int id)
		{
			using (var factory = new ChannelFactory<IScheduleEntryContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				bool result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.DeleteScheduleEntryById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}

				return result;
			}
		}

		#endregion

		/// <summary>
		/// Back on IScheduleContract. Links a device to a schedule and returns the service's bool.
		/// Both parameters are int, so swapping deviceId and scheduleId at a call site would
		/// compile without complaint.
		/// </summary>
		public bool SaveDeviceScheduleConnection(int deviceId, int scheduleId)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				bool result;
				var channel = factory.CreateChannel();
				try
				{
					// Argument order here matches the method's own parameter order: device first,
					// schedule second.
					result = channel.SaveDeviceScheduleConnection(deviceId, scheduleId);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Group-schedule version of SaveDeviceScheduleConnection, with the same device-first
		/// argument order.
		/// </summary>
		public bool SaveDeviceGroupScheduleConnection(int deviceId, int groupScheduleId)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				bool result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.SaveDeviceGroupScheduleConnection(deviceId, groupScheduleId);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

		/// <summary>
		/// Removes a device-schedule link, returning the service's bool. This method and
		/// SaveDeviceScheduleConnection share one contract and one parameter order.
		/// </summary>
		public bool DeleteDeviceScheduleConnection(int deviceId, int scheduleId)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				bool result;
				var channel = factory.CreateChannel();
				try
				{
					result = channel.DeleteDeviceScheduleConnection(deviceId, scheduleId);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}


		/// <summary>
		/// Group-schedule counterpart of DeleteDeviceScheduleConnection.
		/// </summary>
		public bool DeleteDeviceGroupScheduleConnection(int deviceId, int groupScheduleId)
		{
			using (var factory = new ChannelFactory<IScheduleContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				bool result;
				var channel = factory.CreateChannel();
				try
				{
					// This is the last IScheduleContract operation in the class; the methods that
					// follow use the scenario contract.
					result = channel.DeleteDeviceGroupScheduleConnection(deviceId, groupScheduleId);
				}
				finally
				{
					try
					{
						((IClientChannel)channel).Close();
					}
					catch (CommunicationException) { }
					catch (TimeoutException) { }
				}
				return result;
			}
		}

        /// <summary>
        /// The scenario methods use a third contract, IScenarioContract, at the same Endpoint. Like
        /// the rest, each builds and tears down its own factory. The caller's Scenario is
        /// serialized and not updated from the reply.
        /// </summary>
        public int SaveScenario(Scenario s)
        {
            using (var factory = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                int result;
                var channel = factory.CreateChannel();
                try
                {
                    result = channel.SaveScenario(s);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException) { }
                    catch (TimeoutException) { }
                }
                // Reached only after Close has been attempted, so the int is returned with the
                // channel already closed.
                return result;
            }                 
        }

        /// <summary>
        /// Returns the service's bool for the scenario delete unchanged.
        /// </summary>
        public bool DeleteScenarioById(int id)
        {
            using (var factory =
                new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                bool result;
                var channel = factory.CreateChannel();
                try
                {
                    result = channel.DeleteScenarioById(id);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException) { }
                    catch (TimeoutException) { }
                }
                return result;
            }            
        }

        /// <summary>
        /// dimLvl is nullable and forwarded as is, so null reaches the service unchanged. This
        /// proxy does not check deviceStateId and dimLvl against each other.
        /// </summary>
        public bool SaveDeviceScenarioConnection(int deviceId, int scenarioId, int deviceStateId, int? dimLvl)
        {
            using (var factory = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                bool result;
                var channel = factory.CreateChannel();
                try
                {
                    // Four arguments of which three are int, so their order must match the
                    // contract exactly; a swap would still compile.
                    result = channel.SaveDeviceScenarioConnection(deviceId, scenarioId, deviceStateId, dimLvl);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException) { }
                    catch (TimeoutException) { }
                }
                return result;
            }             
        }

        /// <summary>
        /// Removes one device-scenario link identified by both ids, returning the service's bool.
        /// </summary>
        public bool DeleteDeviceScenarioConnection(int deviceId, int scenarioId)
        {
            using (var factory = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                bool result;
                var channel = factory.CreateChannel();
                try
                {
                    result = channel.DeleteDeviceScenarioConnection(deviceId, scenarioId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException) { }
                    catch (TimeoutException) { }
                }
                return result;
            }             
        }

        /// <summary>
        /// Deletes links by device id in a single remote operation rather than one call per
        /// scenario.
        /// </summary>
        public bool DeleteDeviceScenarioConnectionsByDeviceId(int deviceId)
        {
            using (var factory = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                bool result;
                var channel = factory.CreateChannel();
                try
                {
                    result = channel.DeleteDeviceScenarioConnectionsByDeviceId(deviceId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException) { }
                    catch (TimeoutException) { }
                }
                return result;
            }             
        }

        /// <summary>
        /// Deletes links by scenario id in a single remote operation rather than one call per
        /// device.
        /// </summary>
        public bool DeleteDeviceScenarioConnectionsByScenarioId(int scenarioId)
        {
            using (var factory = new ChannelFactory<IScenarioContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                bool result;
                var channel = factory.CreateChannel();
                try
                {
                    result = channel.DeleteDeviceScenarioConnectionsByScenarioId(scenarioId);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)channel).Close();
                    }
                    catch (CommunicationException) { }
                    catch (TimeoutException) { }
                }
                // As everywhere in this class, the channel has been closed before the result is
                // handed back, and the factory is disposed as the using block exits.
                return result;
            }             
        }
   }
}

/*
 * Wraps the server's device-related WCF services behind plain method calls, reaching all of them
 * through the single endpoint address and binding factory held by the base class. Every method
 * follows the same sequence: build a fresh ChannelFactory for one service contract with a binding
 * newly created by the factory, create a typed channel, make exactly one service call, then close
 * the channel in a finally block and dispose the factory when the using block ends. No channel or
 * factory outlives a call, so the class keeps no per-call state. Seven contracts are used, all at
 * the same address.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.Devices;
using WelreRel.Common.Contracts.Framework.Synchronization;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Abstract;
using WelreRel.Server.ClientProxies.Factories;

namespace WelreRel.Server.ClientProxies.Proxies
{
	/// <summary>
	/// Device Proxy class for interacting with the device services
	/// </summary>
	/// <seealso cref="WelreRel.Server.ClientProxies.Abstract.Proxy" />
	public class DeviceProxy : Proxy
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceProxy"/> class.
		/// </summary>
		/// <param name="bindingFactory">The binding factory.</param>
		/// <param name="endpointAddress">The endpoint address.</param>
		public DeviceProxy(IProxyBindingFactory bindingFactory, string endpointAddress) : base(bindingFactory, endpointAddress)
		{

		}
		/// <summary>
		/// Asks the device service for every device and returns the array just as the service sends
		/// it. This method sets the pattern every later method repeats, so a change to channel
		/// handling here needs the same change in each of them.
		/// </summary>
		public Device[] GetDevices()
		{
			// A new binding and factory are built on every call instead of being cached. The using
			// block disposes the factory only after the finally block below has closed the
			// channel, because the channel sits inside the factory's scope.
			using (var pcf = new ChannelFactory<IDeviceContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				// The channel is typed to IDeviceContract and also implements IClientChannel,
				// which is why the finally block can cast it.
				var proxy = pcf.CreateChannel();
				try
				{
					// The return value is computed before the finally block runs, so closing the
					// channel cannot change what the caller gets. If the service call throws, the
					// exception still reaches the caller after the channel has been closed.
					return proxy.GetDevices();
				}
				finally
				{
					// Close may throw CommunicationException or TimeoutException. These two are
					// caught and ignored so that a close failure does not hide a successful result
					// or the original exception from the call. Any other exception type thrown by
					// Close still propagates.
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Forwards the id unchanged. No range check is done here, so any int, including zero or a
		/// negative number, goes to the service.
		/// </summary>
		public Device GetDeviceById(int id)
		{
			using (var pcf = new ChannelFactory<IDeviceContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Sends the device and the flag to the service unchanged and returns the int it answers
		/// with. The device object is not checked here before it is sent.
		/// </summary>
		public int SaveDevice(Device d, bool modifyRegistryAccordingly)
		{
			using (var pcf = new ChannelFactory<IDeviceContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.SaveDevice(d, modifyRegistryAccordingly);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// dimLvl is nullable and is forwarded as is, so a null reaches the service without a
		/// default being filled in. The bool result comes straight from the service.
		/// </summary>
		public bool SetDeviceStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl)
		{
			using (var pcf = new ChannelFactory<IDeviceContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.SetDeviceStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Has the same parameters and flow as the method above. Only the contract operation
		/// invoked differs.
		/// </summary>
		public bool SetDeviceManualTargetStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl)
		{
			using (var pcf = new ChannelFactory<IDeviceContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.SetDeviceManualTargetStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// This operation returns nothing, so the finally block runs as soon as the call completes
		/// or throws.
		/// </summary>
		public void PerformActionByDeviceId(int deviceId, bool switchToSemiAuto, int actionId, int? dimLvl)
		{
			using (var pcf = new ChannelFactory<IDeviceContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					proxy.PerformActionByDeviceId(deviceId, switchToSemiAuto, actionId, dimLvl);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Takes only the device id and calls the same contract as the methods above it.
		/// </summary>
		public void CancelSemiAutoModeByDeviceId(int deviceId)
		{
			using (var pcf = new ChannelFactory<IDeviceContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					proxy.CancelSemiAutoModeByDeviceId(deviceId);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Switches to IStateSyncContract but keeps the same endpoint address. The server address
		/// must therefore expose this contract alongside the device contract.
		/// </summary>
		public void SyncDeviceByDeviceId(int deviceId)
		{
			using (var pcf = new ChannelFactory<IStateSyncContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					proxy.SyncDeviceByDeviceId(deviceId);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Takes no arguments and starts a sync for all devices through the state sync contract.
		/// Control returns once the service call completes.
		/// </summary>
		public void SyncAllDevicesNow()
		{
			using (var pcf = new ChannelFactory<IStateSyncContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					proxy.SyncAllDevicesNow();
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Mode lookups use IDeviceModeContract. As with the other lookup families, there are three
		/// forms: all items, by id, and by name.
		/// </summary>
		public DeviceMode[] GetDeviceModes()
		{
			using (var pcf = new ChannelFactory<IDeviceModeContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceModes();
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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

		public DeviceMode GetDeviceModeById(int id)
		{
			using (var pcf = new ChannelFactory<IDeviceModeContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceModeById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// The name is passed unchanged, including null or an empty string. Matching rules are
		/// whatever the service applies.
		/// </summary>
		public DeviceMode GetDeviceModeByName(string name)
		{
			using (var pcf = new ChannelFactory<IDeviceModeContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceModeByName(name);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// State lookups follow the same three-form pattern as modes, through IDeviceStateContract.
		/// </summary>
		public DeviceState[] GetDeviceStates()
		{
			using (var pcf = new ChannelFactory<IDeviceStateContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceStates();
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		
		public DeviceState GetDeviceStateById(int id)
		{
			using (var pcf = new ChannelFactory<IDeviceStateContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceStateById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Forwards the name to the state contract with no local trimming or validation.
		/// </summary>
		public DeviceState GetDeviceStateByName(string name)
		{
			using (var pcf = new ChannelFactory<IDeviceStateContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceStateByName(name);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Type lookups use IDeviceTypeContract and differ from the state lookups only in the
		/// contract and entity type.
		/// </summary>
		public DeviceType[] GetDeviceTypes()
		{
			using (var pcf = new ChannelFactory<IDeviceTypeContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceTypes();
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		
		public DeviceType GetDeviceTypeById(int id)
		{
			using (var pcf = new ChannelFactory<IDeviceTypeContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceTypeById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		
		public DeviceType GetDeviceTypeByName(string name)
		{
			using (var pcf = new ChannelFactory<IDeviceTypeContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceTypeByName(name);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Action lookups use IDeviceActionContract. The ids returned here are the kind of value
		/// PerformActionByDeviceId and PerformActionByDeviceGroupId take as actionId.
		/// </summary>
		public DeviceAction[] GetDeviceActions()
		{
			using (var pcf = new ChannelFactory<IDeviceActionContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceActions();
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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

		public DeviceAction GetDeviceActionById(int id)
		{
			using (var pcf = new ChannelFactory<IDeviceActionContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceActionById(id);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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

		public DeviceAction GetDeviceActionByName(string name)
		{
			using (var pcf = new ChannelFactory<IDeviceActionContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceActionByName(name);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Group operations use IDeviceGroupContract at the same endpoint.
		/// </summary>
		public DeviceGroup[] GetDeviceGroups()
		{
			using (var pcf = new ChannelFactory<IDeviceGroupContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.GetDeviceGroups();
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Returns the int the service gives back for the saved group. The group object is sent
		/// without local checks.
		/// </summary>
		public int SaveDeviceGroup(DeviceGroup d)
		{
			using (var pcf = new ChannelFactory<IDeviceGroupContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					return proxy.SaveDeviceGroup(d);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Mirrors PerformActionByDeviceId but targets a group id. Its four arguments, including a
		/// null dimLvl, are forwarded unchanged.
		/// </summary>
		public void PerformActionByDeviceGroupId(int deviceGroupId, bool switchToSemiAuto, int actionId, int? dimLvl)
		{
			using (var pcf = new ChannelFactory<IDeviceGroupContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					proxy.PerformActionByDeviceGroupId(deviceGroupId, switchToSemiAuto, actionId, dimLvl);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Group counterpart of CancelSemiAutoModeByDeviceId, calling the group contract.
		/// </summary>
		public void CancelSemiAutoModeByDeviceGroupId(int deviceGroupId)
		{
			using (var pcf = new ChannelFactory<IDeviceGroupContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					proxy.CancelSemiAutoModeByDeviceGroupId(deviceGroupId);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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
		/// Goes back to IStateSyncContract for the group sync. It keeps the same open, call and
		/// close sequence as every method above.
		/// </summary>
		public void SyncDeviceGroupByDeviceGroupId(int deviceGroupId)
		{
			using (var pcf = new ChannelFactory<IStateSyncContract>(BindingFactory.CreateBinding(), Endpoint))
			{
				var proxy = pcf.CreateChannel();
				try
				{
					proxy.SyncDeviceGroupByDeviceGroupId(deviceGroupId);
				}
				finally
				{
					try
					{
						((IClientChannel)proxy).Close();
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

/*
 * Three hooks for device, sensor and raw events. Each takes an open name-to-object parameter
 * dictionary and returns a bool to its caller.
 */
using System;
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces
{
	public interface IMonitoredEventInterceptor
	{
		bool OnDeviceEventReceived(IDictionary<string, Object> eventParams);
		bool OnSensorEventReceived(IDictionary<string, Object> eventParams);
		bool OnRawEventReceived(IDictionary<string, Object> eventParams);
	}
}

using System;
using System.Collections.Generic;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.PowerConsumption
{
	/// <summary>
	/// Collects the state changes of devices, in order, until ConsumptionCalculator takes them to
	/// calculate and store their power consumption.
	/// </summary>
	public sealed class ConsumptionTracker
	{
		private readonly object _padlock = new object();
		private Dictionary<int, List<TrackedConsumptionEvent>> _tracked = new Dictionary<int, List<TrackedConsumptionEvent>>();

		/// <summary>
		/// Takes the events tracked so far, per device id, and starts a new empty collection, so
		/// each event is handed on once.
		/// </summary>
		public IEnumerable<KeyValuePair<int, ICollection<TrackedConsumptionEvent>>> Tracked
		{
			get
			{
				Dictionary<int, List<TrackedConsumptionEvent>> tracked;
				lock (_padlock)
				{
					tracked = _tracked;
					_tracked = new Dictionary<int, List<TrackedConsumptionEvent>>();
				}
				foreach (var entry in tracked)
					yield return new KeyValuePair<int, ICollection<TrackedConsumptionEvent>>(entry.Key, entry.Value);
			}
		}

		/// <summary>
		/// Tracks that the device went to the given state and dim level at the given time.
		/// </summary>
		public void StoreEvent(Device device, int stateId, int? dimLvl, DateTime eventTriggered)
		{
			lock (_padlock)
			{
				List<TrackedConsumptionEvent> events;
				if (!_tracked.TryGetValue(device.ID, out events))
					_tracked.Add(device.ID, events = new List<TrackedConsumptionEvent>());
				events.Add(new TrackedConsumptionEvent { StateId = stateId, DimLvl = dimLvl, EventTriggered = eventTriggered });
			}
		}

		/// <summary>
		/// Tracks the state the action results in. Action and state ids share their numbers, so a
		/// lightweight action without its resulting state gives its own id.
		/// </summary>
		public void StoreEvent(Device device, DeviceAction action, int? dimLvl, DateTime eventTriggered)
		{
			StoreEvent(device, action.ResultingState != null ? action.ResultingState.ID : action.ID, dimLvl, eventTriggered);
		}
	}

	/// <summary>
	/// A state change of a device, as tracked for power consumption.
	/// </summary>
	public sealed class TrackedConsumptionEvent
	{
		public int StateId { get; set; }
		public int? DimLvl { get; set; }
		public DateTime EventTriggered { get; set; }
	}
}

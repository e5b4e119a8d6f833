/*
 * Holds one device-to-scenario assignment by integer ids, plus an optional device state id and a
 * dim level that is clamped into 0 to 100 on write.
 */
using System.ServiceModel;

using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
	/// <summary>
	/// Represents a Scenario execution assignement.
	/// </summary>
	public class ScenarioDevice : IdentifiableEntity<string>
	{
		#region fields

		private int _deviceID;
		private int _scenarioID;
		private int? _stateID;
		private int? _dimLevel = null;
		#endregion

		#region properties

		public int DeviceId
		{
			get { return _deviceID; }
			set { _deviceID = value; }
		}

		public int ScenarioId
		{
			get { return _scenarioID; }
			set { _scenarioID = value; }
		}

		public int? DeviceStateId
		{
			get { return _stateID; }
			set { _stateID = value; }
		}

		public int? DimLevel
		{
			get
			{
				// An unset level reads as 100, so this getter never returns null even after null
				// is assigned.
				if(!_dimLevel.HasValue)
					return 100;
				return (int?)_dimLevel.Value;
			}
			set
			{
				// Out-of-range values are clamped, not rejected: 150 stores 100, -5 stores 0.
				if(!value.HasValue)
					_dimLevel = null;
				else if(value.Value < 0)
					_dimLevel = 0;
				else if(value.Value > 100)
					_dimLevel = 100;
				else
					_dimLevel = value.Value;
			}
		}

		#endregion

	}
}

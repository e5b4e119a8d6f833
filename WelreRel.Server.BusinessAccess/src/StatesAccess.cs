/*
 * Keeps named system states (typed values with delete and read-only flags) in a static list pool
 * backed by a data access object, and exposes reading, saving and deleting through
 * SystemStateEntity. The static constructor first fills the pool from storage and then makes sure
 * the Calc_NextScheduleCalc_DateTime state exists. While the SystemStates pool status is
 * Initializing, Disabled or Uninitialized, reads go to storage. Once it is OpenForBusiness, reads
 * come from the shared list. Saves and deletes write through to storage and then force a new
 * evaluation, and changes to the next-schedule state also reset the recalculation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.DataAccess.Schemas;
using WelreRel.Server.DataAccess.States;

namespace WelreRel.Server.BusinessAccess
{
	#region Public State class(es)

	public sealed class StatesAccess : AbstractAccess
	{
		#region Private Instance nested clas(es)

		internal sealed class PoolStatusProperties
		{
			#region Private static fields

			/// <summary>
			/// Volatile so that a status change made on one thread is seen by reads on others
			/// without a lock.
			/// </summary>
			private static volatile PoolStatus _systemStatePoolStatus = PoolStatus.Uninitialized;

			#endregion

			#region Internal static properties

			internal static PoolStatus SystemStates
			{
				get { return _systemStatePoolStatus; }
				// Each assignment logs the old and new status, so the value is read into pStatus
				// before it is overwritten.
				set
				{
					PoolStatus pStatus = _systemStatePoolStatus;
					_systemStatePoolStatus = value;
					LogPoolStatusSet(pStatus, value, MethodBase.GetCurrentMethod().DeclaringType.Name, typeof (SystemState));
				}
			}

			#endregion

			#region Internal methods

			/// <summary>
			/// Only the SystemState status is reset here; PoolCollectionStatus is left as it is.
			/// </summary>
			internal static void SetAllToUninitialized()
			{
				SystemStates = PoolStatus.Uninitialized;
			}

			#endregion
		}

		#endregion

		#region Private Instance nested clas(es)

		internal sealed class Instances
		{
			#region Internal static properties

			private static SystemStateDataAccess _systemStateDataAccess;

			/// <summary>
			/// Created on first access and then reused for every later call.
			/// </summary>
			internal static SystemStateDataAccess SystemState
			{
				get
				{
					if (_systemStateDataAccess == null)
						_systemStateDataAccess = new SystemStateDataAccess();

					return _systemStateDataAccess;
				}
			}

			#endregion
		}

		#endregion

		#region Public Instance nested clas(es)

		public sealed class SystemStateEntity : AbstractEntityAccess
		{
			#region Internal constructor

			internal SystemStateEntity() : this(true) {}
			/// <summary>
			/// Passing false skips the validation, which would otherwise create a StatesAccess and
			/// so run its static constructor on first use.
			/// </summary>
			internal SystemStateEntity(bool validateSystemDefinedStates)
			{
				if (validateSystemDefinedStates)
					new StatesAccess().ValidateSystemDefinedStates();
			}

			#endregion

			#region Public system state methods

			/// <summary>
			/// Every status other than OpenForBusiness reads fresh entities from storage. When the
			/// pool is open, the array is a new copy of the list but holds the same SystemState
			/// objects, so changing an element changes the pooled state.
			/// </summary>
			public SystemState[] GetSystemStates()
			{
				if (StatesAccess.PoolStatusProperties.SystemStates == PoolStatus.Initializing ||
				    StatesAccess.PoolStatusProperties.SystemStates == PoolStatus.Disabled ||
				    StatesAccess.PoolStatusProperties.SystemStates == PoolStatus.Uninitialized)
				{
					SystemData_V10 dSet = StatesAccess.Instances.SystemState.GetSystemStates();

					List<SystemState> states = new List<SystemState>();
					SystemState s;

					for (int i = 0; i < dSet.SystemStates.Count; i++)
					{
						s = GetEntityFromDataRow(dSet.SystemStates[i]);
						s.IsLightweight = false;
						states.Add(s);
					}

					return states.ToArray();
				}
				else
					return _states.ToArray();
			}

			public string[] GetSystemDefinedSystemStateNames()
			{
				// GetValue ignores its instance argument for static fields, and a matching field
				// that is not a string yields null in the result.
				IEnumerable<string> systemDefinedStates = typeof (Constants).GetFields(BindingFlags.Static | BindingFlags.Public).Where(
						field => field.Name.StartsWith("SYSTEM_STATE_NAME")).Select(
								field => field.GetValue(this) as string);

				return systemDefinedStates.ToArray();
			}

			public SystemState GetSystemStateById(int id)
			{
				SystemState[] states = GetSystemStates();

				if (states == null)
					return null;

				// SingleOrDefault throws if two known states share the ID.
				return states.SingleOrDefault(ut => ut.ID == id);
			}

			public SystemState GetSystemStateByName(string name)
			{
				// These three names are answered from runtime helpers as read-only entries with ID
				// -1 and are never looked up in storage. Every other name returns the first stored
				// or pooled match.
				if ("NextEval_DateTime".Equals(name))
					return new SystemState
						       {
							       ID = -1,
							       CanBeDeleted = false,
							       DataType = typeof (DateTime).FullName,
							       IsLightweight = false,
							       Name = "NextEval_DateTime",
							       ReadOnly = true,
							       Value = InvocationEvalStateHelper.NextEval
						       };
				else if ("LastEval".Equals(name))
					return new SystemState
						       {
							       ID = -1,
							       CanBeDeleted = false,
							       DataType = typeof (DateTime).FullName,
							       IsLightweight = false,
							       Name = "LastEval",
							       ReadOnly = true,
							       Value = InvocationEvalStateHelper.LastEval
						       };
				else if ("NextAutoSync_DateTime".Equals(name))
					return new SystemState
						       {
							       ID = -1,
							       CanBeDeleted = false,
							       DataType = typeof (DateTime).FullName,
							       IsLightweight = false,
							       Name = "NextAutoSync_DateTime",
							       ReadOnly = true,
							       Value = IntraCommunicationStore.GetNextAutoSyncOccasion()
						       };
				else
				{
					SystemState[] states = GetSystemStates();

					if (states == null)
						return null;

					return states.FirstOrDefault(s => s.Name == name);
				}
			}

			public int SaveSystemState(SystemState s)
			{
				// A positive ID means an existing state; a state stored as read-only is rejected
				// before anything is changed.
				if (s.ID > 0)
				{
					SystemState oldState = GetSystemStateById(s.ID);
					if (oldState != null && oldState.ReadOnly)
						throw new InvalidOperationException(
								string.Format(
										"State with id {0} is readonly. State can not be saved.",
										s.ID));
				}

				int stateId = 0;
				// With the pool open, existingState is the pooled object itself, so setting its
				// Value updates the pool in place. Only Value is taken from s, and the stored row
				// keeps the old name and flags.
				SystemState existingState = s.ID > 0 ? GetSystemStateById(s.ID) : null;
				if (existingState != null)
				{
					existingState.Value = s.Value;
					stateId = existingState.ID;
				}
				else
				{
					// A new ID is one above the highest known ID, e.g. IDs 3 and 7 give 8; no
					// states give 1. The known states are the stored ones when pooling is off.
					SystemState[] knownStates = GetSystemStates();
					if (knownStates.Length == 0)
						stateId = 1;
					else
					{
						for (int i = 0; i < knownStates.Length; i++)
						{
							if (knownStates[i].ID > stateId)
								stateId = knownStates[i].ID;
						}

						stateId++;
					}

					s.ID = stateId;
					_states.Add(s);
				}

				// Builds the row from the existing state when one was found, or else from s, which
				// now carries its new ID.
				Instances.SystemState.SaveSystemState(GetDataRowFromEntity(existingState ?? s));

				// The cast throws InvalidCastException unless the value is a boxed DateTime.
				if ("Calc_NextScheduleCalc_DateTime".Equals(s.Name))
					IntraCommunicationStore.SetNextRecalcOccasion((DateTime) s.Value);

				InvocationEvalStateHelper.ForceEval();

				return stateId;
			}

			public bool SaveSystemState(string name, object value)
			{
				if (name != null)
				{
					// Names declared in Constants skip the read-only check. Any other name
					// matching a read-only state, including the three synthetic ones, throws.
					if (!GetSystemDefinedSystemStateNames().Contains(name))
					{
						SystemState oldState = GetSystemStateByName(name);

						if (oldState != null && oldState.ReadOnly)
							throw new InvalidOperationException(
									string.Format(
											"State with id {0} is readonly. State can not be saved.",
											oldState.ID));
					}
				}
				else
					throw new ArgumentException(
							string.Format(
									"NULL name supplied as argument. State can not be saved."));

				int stateId = 0;
				// A name found by GetSystemStateByName, including a synthetic entry with ID -1, is
				// updated rather than added.
				SystemState existingState = GetSystemStateByName(name);
				if (existingState != null)
				{
					existingState.Value = value;
					stateId = existingState.ID;
				}
				else
				{
					// The new entry gets the highest ID plus one, but stateId keeps the lower
					// value, so the returned flag is true only when stateId is non-zero; no known
					// states set stateId to 1 and the entry to 2. The known states are the stored
					// ones when pooling is off.
					SystemState[] knownStates = GetSystemStates();
					if (knownStates.Length == 0)
						stateId = 1;
					else stateId = knownStates.Max(s => s.ID);

					// Unlike the entity overload, a new entry made here always has the string data
					// type and can be deleted.
					_states.Add(existingState =
							new SystemState
								{
									ID = stateId + 1,
									DataType = typeof (string).FullName,
									CanBeDeleted = true,
									ReadOnly = false,
									Value = value,
									Name = name
								});
				}

				Instances.SystemState.SaveSystemState(GetDataRowFromEntity(existingState));

				if ("Calc_NextScheduleCalc_DateTime".Equals(name))
					IntraCommunicationStore.SetNextRecalcOccasion((DateTime) value);

                InvocationEvalStateHelper.ForceEval();

				return stateId != 0;
			}

			public bool DeleteSystemStateById(int id)
			{
				// An unknown ID yields a null result, and the method then returns false.
				SystemState s = GetSystemStateById(id);

				if (s == null)
					return false;

				try
				{
					// A state that cannot be deleted returns false without touching storage, but
					// the finally block still runs.
					return s.CanBeDeleted ? Instances.SystemState.DeleteSystemStateById(id) : false;
				}
				finally
				{
					// This runs even when the delete throws or is refused. The pooled list itself
					// is not edited here.
					IntraCommunicationStore.UpdateEntityMarker<SystemState>(EntityPoolDataAccessInstance);

					if ("Calc_NextScheduleCalc_DateTime".Equals(s.Name))
						IntraCommunicationStore.SetNextRecalcOccasion(DateTime.Now);

					InvocationEvalStateHelper.ForceEval();
				}
			}

			#endregion

			#region Static methods

			internal static SystemData_V10.SystemStatesRow GetDataRowFromEntity(SystemState s)
			{
				// A fresh dataset is made for each call, and the new row is never added to its
				// table; it only carries values to the data access call.
				SystemData_V10 dSet = new SystemData_V10();
				SystemData_V10.SystemStatesRow r = dSet.SystemStates.NewSystemStatesRow();

				r.SystemStateID = s.ID;
				r.SystemStateName = s.Name;
				r.SystemStateCanBeDeleted = s.CanBeDeleted;

				// A null DataType or Value leaves that column unset. GetEntityFromDataRow later
				// reads an unset data type as string and an unset value as null.
				if (s.DataType != null)
					r.SystemStateDataType = s.DataType;

				r.SystemStateReadOnly = s.ReadOnly;

				if (s.Value != null)
					r.SystemStateValue = s.Value.ToString();

				return r;
			}

			internal static SystemState GetEntityFromDataRow(SystemData_V10.SystemStatesRow dr)
			{
				SystemState s = new SystemState();

				s.ID = dr.SystemStateID;
				s.Name = dr.SystemStateName;
				s.DataType = dr.IsSystemStateDataTypeNull() ? typeof (string).FullName : dr.SystemStateDataType;
				s.CanBeDeleted = dr.SystemStateCanBeDeleted;
				s.ReadOnly = dr.SystemStateReadOnly;

				Object value = dr.IsSystemStateValueNull() ? null : dr.SystemStateValue;

				if (value != null)
				{
					// DataType must be a name Type.GetType can resolve, such as System.DateTime. A
					// type it cannot find gives null, and ChangeType then throws.
					s.Value = Convert.ChangeType(value, Type.GetType(s.DataType));
				}

				s.IsLightweight = false;

				return s;
			}

			#endregion
		}

		#endregion

		#region Private static fields

		/// <summary>
		/// Set once the first validation has started, so that later constructions of
		/// SystemStateEntity return at once.
		/// </summary>
		private static bool _statesValidated;
		/// <summary>
		/// The shared pool of states, read whenever the SystemStates status is OpenForBusiness.
		/// </summary>
		private static List<SystemState> _states = new List<SystemState>(20);
		/// <summary>
		/// Status of this access object's pools as a whole, separate from the SystemState entity
		/// status.
		/// </summary>
		private static PoolStatus _poolStatus;

		#endregion

		#region Private static properties

		private static PoolStatus PoolCollectionStatus
		{
			get { return _poolStatus; }
			set { _poolStatus = value; }
		}

		#endregion

		#region Static constructor

		/// <summary>
		/// Static constructor run ONCE. Handles initialization of pools
		/// and validation of system defined states.
		/// </summary>
		static StatesAccess()
		{
			//Initialize pools
			try
			{
				// Pools are filled before validation, so the validation's lookup by name can
				// already see stored states. An exception here escapes the static constructor, and
				// the type then fails to initialize.
				new StatesAccess().InitializePools();
			}
			catch (Exception exc)
			{
				LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(exc));
				throw exc;
			}

			try
			{
				new StatesAccess().ValidateSystemDefinedStates();
			}
			catch (Exception exc)
			{
				LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to validate system defined state names. Exception: " + LogHelper.BuildExceptionString(exc));
				throw exc;
			}
		}

		#endregion

		#region Overridden methods

		protected override void InitializePools()
		{
			// Guards against running twice; only the first call, made from the static constructor,
			// does the work.
			if (PoolCollectionStatus != PoolStatus.Uninitialized)
				return;

			PoolCollectionStatus = PoolStatus.Initializing;

			string sName = GetType().Name;

			if (EntityPool.PoolingEnabled)
			{
				if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (SystemState)))
				{
					// Setting Initializing first makes GetSystemStates read from storage rather
					// than from the still-empty list.
					PoolStatusProperties.SystemStates = PoolStatus.Initializing;

					SystemStateEntity sBal = BusinessInstances.SystemState;
					SystemState[] states = sBal.GetSystemStates();
					// States that the validation run by getting sBal created are stored already and
					// come back in states, so the list is refilled from storage alone.
					_states.Clear();
					if (states.Length > 0)
					{
						_states.AddRange(states);
					}
					// From here on, reads and saves use the in-memory list.
					PoolStatusProperties.SystemStates = PoolStatus.OpenForBusiness;
				}
				else
				{
					// Pooling of SystemState is off, so reads keep going to storage, while the
					// collection status still becomes OpenForBusiness.
					PoolStatusProperties.SystemStates = PoolStatus.Disabled;
				}

				PoolCollectionStatus = PoolStatus.OpenForBusiness;
			}
			else
			{
				PoolStatusProperties.SystemStates = PoolStatus.Disabled;
				LogHelper.Logger.LogStatus("BusinessAccess - Pooling", string.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", sName));
				PoolCollectionStatus = PoolStatus.Disabled;
			}
		}

		#endregion

		#region Private methods

		private void ValidateSystemDefinedStates()
		{
			if (_statesValidated)
				return;
			// The flag is set before any work so that the SystemStateEntity created below, whose
			// constructor validates again, returns at once. A failure later in this method is
			// therefore not retried.
			_statesValidated = true;

			if (LogHelper.DebugLogging)
			{
				LogHelper.Logger.LogDebug("BusinessAccess - System States", string.Format("Commencing validation of system defined states."));
			}

			SystemStateEntity sBal = BusinessInstances.SystemState;
			SystemState state;
			List<string> createdStates = new List<string>();

			//Events
			if (LogHelper.DebugLogging)
			{
				LogHelper.Logger.LogDebug("BusinessAccess - System States", string.Format("Validating system state for event entities."));
			}

			//Calculations
			if (LogHelper.DebugLogging)
			{
				LogHelper.Logger.LogDebug("BusinessAccess - System States", string.Format("Validating system state for calculation entities."));
			}

			// Ensures the next-schedule state exists. ID -1 makes SaveSystemState treat it as new
			// and give it the next free ID, such as 1 when no states are stored.
			state = sBal.GetSystemStateByName("Calc_NextScheduleCalc_DateTime");
			if (state == null)
			{
				sBal.SaveSystemState(
						new SystemState
							{
								CanBeDeleted = false,
								DataType = typeof (DateTime).FullName,
								ID = -1,
								IsLightweight = false,
								Name = "Calc_NextScheduleCalc_DateTime",
								ReadOnly = false,
								Value = DateTime.Now
							});
				createdStates.Add("Calc_NextScheduleCalc_DateTime");
			}

			// createdStates only decides whether this closing debug message is written.
			if (createdStates.Count == 0)
			{
				if (LogHelper.DebugLogging)
				{
					LogHelper.Logger.LogDebug(
							"BusinessAccess - System States",
							string.Format("Validation of system defined states completed. No new system defined states added."));
				}
			}
		}

		#endregion
	}

	#endregion
}

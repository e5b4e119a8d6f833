/*
 * Decides which rule-bound scenario should be active, and works out for each device the state it
 * is expected to be in and whether its current state matches. ValidateScenarioStates runs only
 * while an evaluation is pending. It keeps the eligible scenarios that may override the active
 * one, activates the best of them by Priority then Name, and then lets the scenario cache handle
 * expired scenarios. The device validators take the expected state from the active scenario, the
 * timeline, schedule calculation, the manual target or a default of Off. They compare it with the
 * device's current state, honouring state locks and semi-automatic mode. They then pass the
 * earliest relevant instants to InvocationEvalStateHelper.SuggestEval. A static list, which is
 * only ever added to, limits state-lock warnings to one per device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Server;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Helpers;
using static WelreRel.Server.BusinessAccess.ScenarioAccess;
using ScenariosDevicesEntity = WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity;

namespace WelreRel.Server.BusinessAccess.Invocation.Engines
{
	public class StateValidatorEngine
	{
		/// <summary>
		/// By 
		/// 1) Adjusting any overriding scenario's active state.
		/// 2) Setting either first overriding scenario or a scenario that doesn't need any reevaluation after ongoing one expires, active immediately.
		/// 3) Setting a scenario that doesn't need any reevaluation active when no active scenario exists upon starting up the computer running the server.
		/// 
		/// Also handles making sure that scenarios with higher priority than the currently active scenario
		/// gets active before the ongoing scenario expires (or directly if no scenario is active).
		/// </summary>
		public static void ValidateScenarioStates()
		{
			// Nothing runs, not even the expired-scenario check at the end, unless an evaluation
			// is pending.
			if (!InvocationEvalStateHelper.NeedsEval)
				return;
			// Rule-driven activation is attempted only when some entity rule set targets the
			// Scenario type; otherwise only the expired-scenario adjustment runs.
			bool entityRuleSetExists = RuleHelper.EntityRuleSetExistsForType(typeof (Scenario));
			ScenarioEntity scenarioCacheAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Scenario;
			DateTime currentDateTime = DateTime.Now;
			if (entityRuleSetExists)
			{
				Scenario[] scenarios = scenarioCacheAccess.GetScenarios();
				// At least three scenarios must exist before candidates are searched, because the
				// filter below drops every scenario with ID 1 or 2.
				if (scenarios.Length > 2)
				{
					// Keeps enabled, rule-bound scenarios with ID above 2, sorted by ascending
					// Priority number and then Name, so numerically smaller priorities are visited
					// first.
					List<Scenario> scenariosWithoutDefaultOnAndOff = 
						scenarios.Where(scenario => scenario.ID > 2 && scenario.Enabled && RuleRelationsPool.IsBoundToRules(scenario)).OrderBy
							(e => e.Priority).ThenBy(e => e.Name).ToList();
					// Each candidate is paired with the instant reported by
					// IsEligibleForActivation, which is later used to move data source timestamps.
					List<KeyValuePair<Scenario, DateTime?>> candidates = new List<KeyValuePair<Scenario, DateTime?>>(scenariosWithoutDefaultOnAndOff.Count());
					
					// activeScenario is the active one among the rule-bound scenarios, and is null
					// when the active scenario is not rule-bound. activeScenarioIncluded is
					// searched among all scenarios. Whether activeScenario is null is what tells
					// the override check if the current scenario was rule-triggered.
					Scenario activeScenario = scenariosWithoutDefaultOnAndOff.Where(scenario => scenario.Active).FirstOrDefault();
					Scenario activeScenarioIncluded = scenarios.Where(scenario => scenario.Active).FirstOrDefault();

					foreach (Scenario scenario in scenariosWithoutDefaultOnAndOff)
					{
						// A candidate that cannot override the active scenario is skipped before
						// its rules are evaluated. The active scenario itself is skipped here
						// unless its Priority is -1, because the override check rejects equal IDs.
						if (activeScenarioIncluded != null)
						{
							if (!activeScenarioIncluded.Priority.Equals(-1) && !CandidateScenarioCanOverrideActiveScenario(activeScenarioIncluded, scenario, activeScenario != null, currentDateTime))
							{
								continue;
							}
						}
						DateTime? whenScenarioFulfillsRuleSetsIfAtAll;
						// Eligibility is judged at the single instant captured above, so every
						// candidate is evaluated against the same reference time.
						if (RuleTriggerHelper.IsEligibleForActivation(scenario, currentDateTime, out whenScenarioFulfillsRuleSetsIfAtAll))
						{
							// With no rule-bound active scenario, any eligible candidate is
							// accepted. Otherwise it must pass the override check, which is told
							// the active scenario is rule-triggered, or it must be the active
							// scenario itself, which is then extended.
							if (activeScenario == null || CandidateScenarioCanOverrideActiveScenario(activeScenarioIncluded, scenario, true, currentDateTime) || activeScenario.ID == scenario.ID)
							{
								candidates.Add(new KeyValuePair<Scenario, DateTime?>(scenario, whenScenarioFulfillsRuleSetsIfAtAll));
							}
						}
					}
					if (candidates.Count > 0)
					{
						// The lowest Priority number wins, and ties go to the first Name under the
						// default string comparer used by OrderBy. For example, candidates with
						// priorities 3 and 1 give the one with priority 1.
						KeyValuePair<Scenario, DateTime?> scenarioWrapper =
							candidates.Select(possibleTarget => possibleTarget).OrderBy(e => e.Key.Priority).ThenBy(e => e.Key.Name).First();

						// Since we know this scenario will fulfill rule(s) that gives it a state, it needs its last evaluated timestamp updated
						// to be able to know when to reevaluate whether to set enable the scenario or not. It might have been evaluated as false when its datasource(s) had timestamps outside valid matching range
						// and the timestamps must be moved to the reference / change instant.
						DataSourceTimeStampCache.UpdateTimeStampForScenarioTrigger(scenarioWrapper.Key.ID, scenarioWrapper.Value);

						// The same message covers a fresh activation and the extension of the
						// scenario that is already active.
						LogHelper.Logger.LogStatus("BusinessAccess - Invocation", String.Format("Activating or extending scenario {0} due to evaluated rule.", scenarioWrapper.Key.Name));
						
						WelreRel.Server.BusinessAccess.BusinessInstances.Scenario.SetScenarioActive(scenarioWrapper.Key.ID);
					}
				}
			}
			// Runs whenever an evaluation was pending, even if no rule set exists or there were
			// too few scenarios to pick from.
			scenarioCacheAccess.CheckAndAdjustExpiredScenarios();
		}
		/// <summary>
		/// Determines if a candidate scenario can override
		/// a currently ongoing scenario.
		/// </summary>
		private static bool CandidateScenarioCanOverrideActiveScenario_Old(Scenario activeScenario, Scenario candidateScenario)
		{
			// Accepts the candidate when its Priority number is not greater than the active one's,
			// or when it is the same scenario.
			return candidateScenario.Priority <= activeScenario.Priority || candidateScenario.ID == activeScenario.ID;
		}
		/// <summary>
		/// Override requires the active Priority to differ from -1 and the IDs to differ. The
		/// candidate must then either outrank the active scenario or, when the active scenario is
		/// rule-triggered, pass the fulfilled-rule test. Example: active priority 5, candidate
		/// priority 3 gives true through HasHigherPriority alone.
		/// </summary>
		private static bool CandidateScenarioCanOverrideActiveScenario(Scenario activeScenario, Scenario candidateScenario, bool activeScenarioIsRuleTriggered, DateTime reference)
		{
			return !activeScenario.Priority.Equals(-1) && !candidateScenario.ID.Equals(activeScenario.ID) &&
				(HasHigherPriority(candidateScenario, activeScenario) || (activeScenarioIsRuleTriggered && CandidateScenarioCanOverrideActiveDueToFulfilledRule(activeScenario, candidateScenario, reference)));
		}
		/// <summary>
		/// A candidate whose Priority number is greater than the active one's gets true without any
		/// evaluation. For an equal or smaller number, the active scenario's own rule sets are
		/// evaluated at the reference instant. Example: active 4, candidate 4 with a later name
		/// returns false if any of the active scenario's rule sets holds, and true if none does.
		/// </summary>
		private static bool CandidateScenarioCanOverrideActiveDueToFulfilledRule(Scenario activeScenario, Scenario candidateScenario, DateTime reference)
		{
			if (!(candidateScenario.Priority > activeScenario.Priority))
			{
				// Rule sets are looked up by the active scenario's ID together with the full name
				// of its runtime type.
				List<EntityRuleSet> rulesTiedToScenario = WelreRel.Server.BusinessAccess.BusinessInstances.EntityRuleSet.GetEntityRuleSetsByEntityIdAndEntityTypeName(activeScenario.ID,
					activeScenario.GetType().FullName);
				// The data source accessors are held in locals because Evaluate takes them by
				// reference.
				WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess.DataSourceEntity dataSourceAccess = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource;
				WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess.DataSourceValueEntity dataSourceValueAccess = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSourceValue;
				for (int i = 0; i < rulesTiedToScenario.Count; i++)
				{
					bool evaluatedRuleSet = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.RuleSetEvaluation.Evaluate(rulesTiedToScenario[i], reference, ref dataSourceAccess, ref dataSourceValueAccess).Fulfilled;
					// The debug line is written only when AllowanceBag permits logging for this
					// rule set ID, and SignalizeLogged records it so repeated evaluations do not
					// flood the log.
					if (evaluatedRuleSet && LogHelper.DebugLogging && LogHelper.AllowanceBag.AllowedToLog(typeof (EntityRuleSet), rulesTiedToScenario[i].ID))
					{
						string message = String.Format("Evaluated ruleset with id {0} to true.", rulesTiedToScenario[i].ID);
						LogHelper.Logger.LogDebug("BusinessAccess - Invocation", message);
						LogHelper.AllowanceBag.SignalizeLogged(typeof (EntityRuleSet), rulesTiedToScenario[i].ID);
					}
					// The first fulfilled rule set ends the search, so the active scenario keeps
					// control.
					if (evaluatedRuleSet)
						return false;
				}
			}
			return true;
		}
		/// <summary>
		/// A smaller Priority number ranks higher. Equal numbers fall back to a culture-aware,
		/// case-insensitive name comparison. Example: both at 2, "alpha" against "Beta" compares
		/// below zero, so true. Identical names give false.
		/// </summary>
		private static bool HasHigherPriority(Scenario checkedIfHigherPriority, Scenario reference)
		{
			if (checkedIfHigherPriority.Priority < reference.Priority)
				return true;
			// Priorities are the same, check names
			if (checkedIfHigherPriority.Priority == reference.Priority)
				return String.Compare(checkedIfHigherPriority.Name, reference.Name, StringComparison.CurrentCultureIgnoreCase) < 0;
			return false;
		}
		/// <summary>
		/// Ids of devices for which a scheduled event delayed by a state lock has already been logged during this session.
		/// </summary>
		private static readonly List<int> DeviceIdsFlaggedAsStateLockedInLog = new List<int>();
		/// <summary>
		/// Provides the expected states of a set of given devices together with flags telling whether each device's current state matches,
		/// whether it should be disregarded due to a state lock and whether its semi automatic mode got cancelled.
		/// </summary>
		internal static bool ValidateDeviceStates(ref Device[] devices, ref ArrayList retryStorage, ref int genericSendCount, ref TimeSpan genericStateLockPeriod, out DeviceStateContainer?[] expectedStates, out bool[] statesMatch, out bool[] disregardDueToStateLock, out bool[] semiAutoModesCancelled, out bool atLeastOneStateMismatch)
		{
			// Captured before the loop so that the timeline lookup later uses the instant
			// validation began.
			DateTime startOfProcedure = DateTime.Now;
			// The output arrays are parallel to devices by index. A disabled device keeps the
			// defaults: null expected state and a false match.
			statesMatch = new bool[devices.Length];
			disregardDueToStateLock = new bool[devices.Length];
			semiAutoModesCancelled = new bool[devices.Length];
			expectedStates = new DeviceStateContainer?[devices.Length];
			atLeastOneStateMismatch = false;
			for (int i = 0; i < devices.Length; i++)
			{
				disregardDueToStateLock[i] = false;
				if (!devices[i].Enabled)
					continue;
				// Semi-automatic devices take the auto path. Devices in any other mode fall to the
				// else branch below.
				bool isInAutoMode = devices[i].Mode.ID.Equals(IdConstants.DeviceModeAutoId) || devices[i].Mode.ID.Equals(IdConstants.DeviceModeSemiAutoId);
				bool isInManualMode = devices[i].Mode.ID.Equals(IdConstants.DeviceModeManualId);
				if (isInAutoMode || isInManualMode)
				{
					if (isInAutoMode)
					{
						// A failed timeline evaluation aborts the whole validation with false,
						// leaving the remaining array entries unfilled.
						if(!GetExpectedStateWhenInAutoModeOld(devices[i], out expectedStates[i], out disregardDueToStateLock[i], false))
							return false;
					}
					else
						GetExpectedStateWhenInManualMode(devices[i], out expectedStates[i]);
					// A null expected state can come from a scenario lookup that found nothing,
					// and it is treated as a match.
					if (expectedStates[i] != null)
					{
						bool semiAutoCancelled;
						// On a mismatch with debug logging on, the auto-mode evaluation is run
						// again with verbose logging so that the timeline and rule evaluators
						// write their details. The result of that second run is discarded.
						bool statesMatchLocal = CurrentStateOfDeviceMatchesExpectedState(expectedStates[i].Value , devices[i], disregardDueToStateLock[i], out semiAutoCancelled);
						if (!statesMatchLocal && LogHelper.DebugLogging)
						{
							DeviceStateContainer? expectedState;
							bool disregardDueToStateLockLocalLocal;
							GetExpectedStateWhenInAutoModeOld(devices[i], out expectedState, out disregardDueToStateLockLocalLocal, true);
						}
						statesMatch[i] = statesMatchLocal;
						semiAutoModesCancelled[i] = semiAutoCancelled;
						// Only the first mismatch is logged; after that the flag stays true.
						if (statesMatch[i] == false && atLeastOneStateMismatch == false)
						{
							if (LogHelper.DebugLogging)
								LogHelper.Logger.LogDebug("BusinessAccess - Invocation", String.Format("Found at least one state mismatch among devices."));
							atLeastOneStateMismatch = true;
						}
					}
					else
						statesMatch[i] = true; 
				}
				else
				{
					expectedStates[i] = null;
					statesMatch[i] = true; // Set to true for these, otherwise never retried while still there
				}
			}

			// When every state matches, the next evaluation is set to the earlier of the next
			// timeline event and the earliest state-lock end among these devices. Example:
			// timeline event at 10:00 and a lock ending at 09:30 give 09:30.
			if (!atLeastOneStateMismatch)
			{
				DateTime? nominalTime = TimelineHelper.GetNextEventInTimeline(startOfProcedure);
				DateTime mustBeUpdatedBy = DateTime.MaxValue;
				for (int i = 0; i < devices.Length; i++)
				{
					if (StateLockHelper.IsDeviceStateLocked(devices[i].ID))
					{
						DateTime? validateDeviceAt = StateLockHelper.StateLockedTo(devices[i].ID);
						if ( validateDeviceAt != null &&mustBeUpdatedBy > validateDeviceAt.Value)
							mustBeUpdatedBy = validateDeviceAt.Value;
					}
				}
				// DateTime.MaxValue marks that no locked device supplied an end time.
				if (!nominalTime.HasValue && mustBeUpdatedBy != DateTime.MaxValue)
					nominalTime = new DateTime?(mustBeUpdatedBy);
				else if (nominalTime.HasValue && mustBeUpdatedBy < nominalTime.Value)
					nominalTime = new DateTime?(mustBeUpdatedBy);

				if (nominalTime.HasValue)
				{
					InvocationEvalStateHelper.SuggestEval(nominalTime.Value);
				}
			}
			else
			{
				// With a mismatch, the next timeline event is not suggested; only the earliest
				// lock end among these devices is.
				DateTime mustBeUpdatedBy = DateTime.MaxValue;
				for (int i = 0; i < devices.Length; i++)
				{
					if (StateLockHelper.IsDeviceStateLocked(devices[i].ID))
					{
						DateTime? validateDeviceAt = StateLockHelper.StateLockedTo(devices[i].ID);
						if (validateDeviceAt != null && mustBeUpdatedBy > validateDeviceAt.Value)
							mustBeUpdatedBy = validateDeviceAt.Value;
					}
				}
				if (mustBeUpdatedBy != DateTime.MaxValue)
					InvocationEvalStateHelper.SuggestEval(mustBeUpdatedBy);
			}
			// Also suggests the next lock expiration that StateLockHelper knows of, whichever
			// devices were passed in.
			if (StateLockHelper.ContainsLockedDevices)
			{
				InvocationEvalStateHelper.SuggestEval(StateLockHelper.GetNextLockExpiration());
			}
			// Each source adds its own suggestion: data source expiry, future data source values
			// and the end of the scheduled scenario.
			SuggestNextEvalByDataSourceValueExpiration();
			SuggestNextEvalByFutureDataSourceValues();
			SuggestNextEvalByScenarioEndingTime();
			return true;
		}
		/// <summary>
		/// Works like ValidateDeviceStates but returns a result set. Disabled devices get no entry,
		/// so Entries can be shorter than devices and need not line up with it by index. Returns
		/// null when the auto-mode evaluation fails, and in that case no evaluation times are
		/// suggested.
		/// </summary>
		internal static DeviceStateResultSet ValidateDeviceStates2(Device[] devices)
		{
			DateTime startOfProcedure = DateTime.Now;
			DeviceStateResultSet resultSet = new DeviceStateResultSet
			{
				AtLeastOneStateMismatch = false,
				Entries = new Collection<DeviceStateResult>()
			};
			resultSet.AtLeastOneStateMismatch = false;
			foreach (Device d in devices)
			{
				if (!d.Enabled)
				{
					continue;
				}
				// Placeholder used for manual and other modes; an auto-mode device gets a fresh
				// result from GetExpectedStateWhenInAutoMode.
				DeviceStateResult deviceStateResult = new DeviceStateResult
				{
					DisregardDueToStateLock = false,
					Device = d
				};
				bool isInAutoMode = d.Mode.ID.Equals(IdConstants.DeviceModeAutoId) || d.Mode.ID.Equals(IdConstants.DeviceModeSemiAutoId);
				bool isInManualMode = d.Mode.ID.Equals(IdConstants.DeviceModeManualId);
				if (isInAutoMode || isInManualMode)
				{
					if (isInAutoMode)
					{
						deviceStateResult = GetExpectedStateWhenInAutoMode(d);
						if (deviceStateResult == null)
						{
							return null;
						}
					}
					else
					{
						// The manual expected state is stored on the result so manual devices are
						// compared against their manual target.
						DeviceStateContainer? expectedState;
						GetExpectedStateWhenInManualMode(d, out expectedState);
						deviceStateResult.ExpectedState = expectedState;
					}
					// A missing or undefined expected state counts as a match. This covers an
					// auto-mode device that neither scenarios nor schedules may control.
					if (deviceStateResult.ExpectedState.HasValue &&
					    !deviceStateResult.ExpectedState.Value.IsUndefined)
					{
						bool semiAutoCancelled;
						bool statesMatchLocal =
							CurrentStateOfDeviceMatchesExpectedState(deviceStateResult.ExpectedState.Value, d, deviceStateResult.DisregardDueToStateLock,
								out semiAutoCancelled);
						if (!statesMatchLocal && LogHelper.DebugLogging == true)
						{
							// Repeats the auto-mode evaluation and discards the result; unlike the
							// array version, no verbose flag is passed.
							GetExpectedStateWhenInAutoMode(d);
						}
						deviceStateResult.StateMatch = statesMatchLocal;
						deviceStateResult.SemiAutoModeCancelled = semiAutoCancelled;
						if (!deviceStateResult.StateMatch && !resultSet.AtLeastOneStateMismatch)
						{
							if (LogHelper.DebugLogging)
							{
								LogHelper.Logger.LogDebug("BusinessAccess - Invocation", "Found at least one state mismatch among devices.");
							}
							resultSet.AtLeastOneStateMismatch = true;
						}
					}
					else
					{
						deviceStateResult.StateMatch = true;
					}
				}
				else
				{
					// Devices in other modes match trivially and carry no expected state or
					// metadata.
					deviceStateResult.ExpectedState = null;
					deviceStateResult.StateMatch = true;
					deviceStateResult.Metadata = null;
				}
				resultSet.Entries.Add(deviceStateResult);
			}
			// Uses the same scheduling rules as the end of ValidateDeviceStates, with the
			// procedure's start time as the timeline reference.
			SuggestNextEvalByResult(devices, resultSet, startOfProcedure);
			return resultSet;
		}
		/// <summary>
		/// Picks follow-up evaluation times from the outcome. Without a mismatch, it suggests the
		/// earlier of the next timeline event and the earliest lock end among these devices. With a
		/// mismatch, it suggests only that lock end. Lock expiry, data source and scenario-end
		/// suggestions are always added.
		/// </summary>
		private static void SuggestNextEvalByResult(Device[] devices, DeviceStateResultSet resultSet, DateTime initiated)
		{
			if (!resultSet.AtLeastOneStateMismatch)
			{
				DateTime? nominalTime = TimelineHelper.GetNextEventInTimeline(initiated);
				DateTime mustBeUpdatedBy = DateTime.MaxValue;
				for (int i = 0; i < devices.Length; i++)
				{
					if (StateLockHelper.IsDeviceStateLocked(devices[i].ID))
					{
						DateTime? validateDeviceAt = StateLockHelper.StateLockedTo(devices[i].ID);
						if (validateDeviceAt != null && mustBeUpdatedBy > validateDeviceAt.Value)
							mustBeUpdatedBy = validateDeviceAt.Value;
					}
				}
				// Takes whichever of the timeline event and the lock end comes first. When the
				// timeline has none, the lock end is used alone.
				if (!nominalTime.HasValue && mustBeUpdatedBy != DateTime.MaxValue)
					nominalTime = new DateTime?(mustBeUpdatedBy);
				else if (nominalTime.HasValue && mustBeUpdatedBy < nominalTime.Value)
					nominalTime = new DateTime?(mustBeUpdatedBy);

				if (nominalTime.HasValue)
				{
					InvocationEvalStateHelper.SuggestEval(nominalTime.Value);
				}
			}
			else
			{
				DateTime mustBeUpdatedBy = DateTime.MaxValue;
				for (int i = 0; i < devices.Length; i++)
				{
					if (StateLockHelper.IsDeviceStateLocked(devices[i].ID))
					{
						DateTime? validateDeviceAt = StateLockHelper.StateLockedTo(devices[i].ID);
						if (validateDeviceAt != null && mustBeUpdatedBy > validateDeviceAt.Value)
							mustBeUpdatedBy = validateDeviceAt.Value;
					}
				}
				if (mustBeUpdatedBy != DateTime.MaxValue)
					InvocationEvalStateHelper.SuggestEval(mustBeUpdatedBy);
			}
			if (StateLockHelper.ContainsLockedDevices)
			{
				InvocationEvalStateHelper.SuggestEval(StateLockHelper.GetNextLockExpiration());
			}
			SuggestNextEvalByDataSourceValueExpiration();
			SuggestNextEvalByFutureDataSourceValues();
			SuggestNextEvalByScenarioEndingTime();
		}
		private static void SuggestNextEvalByDataSourceValueExpiration()
		{
			// DateTime.MaxValue is returned as a sentinel when no expiration is known, and no
			// suggestion is made for it.
			DateTime nextInstance = DataSourceTimeStampCache.GetNextDataSourceValueExpiration();
			// Datasources are all undefined
			if (nextInstance != DateTime.MaxValue)
				InvocationEvalStateHelper.SuggestEval(nextInstance);
		}
		private static void SuggestNextEvalByFutureDataSourceValues()
		{
			// Collects every cached value timestamped after the current moment.
			IEnumerable<DataSourceValue> futureValues = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.GetAllFlattenedWithTimestampLaterThan(DateTime.Now);
			// The first element is taken as the closest, so the ordering of the cache's result
			// decides which timestamp is suggested.
			DataSourceValue closestInNominalTime = futureValues.FirstOrDefault();
			if (closestInNominalTime != null)
				InvocationEvalStateHelper.SuggestEval(closestInNominalTime.Timestamp);
		}
		/// <summary>
		/// Suggests an evaluation at the end time of the first scheduled scenario returned, and
		/// only while some scenario is active.
		/// </summary>
		private static void SuggestNextEvalByScenarioEndingTime()
		{
			Scenario currentlyActiveScenario = WelreRel.Server.BusinessAccess.BusinessInstances.Scenario.GetActiveScenario();
			if (currentlyActiveScenario != null)
			{
				ScheduledScenario[] scheduledScenario = WelreRel.Server.BusinessAccess.BusinessInstances.ScheduledScenario.GetScheduledScenarios();
				if (scheduledScenario != null && scheduledScenario.Length > 0)
				{
					InvocationEvalStateHelper.SuggestEval(scheduledScenario[0].Ends);
				}
			}
		}
		private static void GetExpectedStateWhenInManualMode(Device d, out DeviceStateContainer? expectedState)
		{
			// A manual device always gets a non-null expectation built from its manual target
			// state and dim level, with Forced false and an empty GeneratedBy list.
			DeviceState expectedStateLocal = d.ManualTargetState;
			expectedState = new DeviceStateContainer
			{
				DimLevel = d.ManualTargetDimLevel,
				Forced = false,
				GeneratedBy = new List<EntityMetadataContainer>(),
				State = expectedStateLocal
			};
		}
		/// <summary>
		/// The order of precedence is active scenario membership, then the timeline, then schedule
		/// calculation, then a default of Off. Returns false only when the device is on the
		/// timeline but no state can be derived from it.
		/// </summary>
		private static bool GetExpectedStateWhenInAutoModeOld(Device d, out DeviceStateContainer? expectedState, out bool disregardDueToStateLock, bool verboseLogging)
		{
			int activeScheduleModeId = StaticStore.ActiveScheduleModeId;
			// The scenario link is checked against whichever scenario is currently active.
			ScenarioAccess.ScenariosDevicesEntity.DeviceScenarioState scenarioState = WelreRel.Server.BusinessAccess.BusinessInstances.ScenariosDevices.GetDeviceScenarioStateForCurrentlyActiveScenario(d.ID);
			disregardDueToStateLock = false;
			// Check scenario
			if (scenarioState.ConnectedToScenario)
			{
				// May leave expectedState null when no active scenario is found; the caller treats
				// that as a match.
				expectedState = GetExpectedStateWhenInActiveScenario(d, WelreRel.Server.BusinessAccess.BusinessInstances.Scenario.GetActiveScenario());
			}
			else
			{
				// Check state in timeline
				if (TimelineHelper.ContainsDeviceWithId(d.ID))
				{
					expectedState = EvaluateExpectedStateContainerWithHelpOfTimeline(d.ID, DateTime.Now, verboseLogging);
					if (expectedState == null)
						return false;
					// The state lock is honoured only when the device is locked and its current
					// state differs from the expected one. Example: expected On at dim 80, current
					// On at dim 50 and locked gives true. The same device unlocked gives false, so
					// it is driven normally.
					if (!((expectedState.Value.State.ID == d.CurrentState.ID && (expectedState.Value.State.ID != IdConstants.DeviceStateOnId || expectedState.Value.DimLevel == d.CurrentDimLevel)) || !StateLockHelper.IsDeviceStateLocked(d.ID)))
					{
						disregardDueToStateLock = true;
						// The static list means each device gets at most one warning of this kind.
						if (!DeviceIdsFlaggedAsStateLockedInLog.Contains(d.ID))
						{
							LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("Device with id {0}, name {1} has a state lock setting that delays a scheduled event. Event is being postponed. No further info will be logged about delayed events for this device during this session.", d.ID, d.Name));
							DeviceIdsFlaggedAsStateLockedInLog.Add(d.ID);
						}
					}
				}
				else
				{
					LogHelper.Logger.LogInfo("BusinessAccess - Invocation", String.Format("Device with id {0}, name {1} is being evaluated without help of timeline.", d.ID, d.Name));
					// Devices missing from the timeline are computed directly from the schedule
					// under the active schedule mode.
					expectedState = EvaluateExpectedStateContainerWithoutHelpOfTimeline(d.ID, activeScheduleModeId, DateTime.Now);
				}
				if (expectedState == null)
				{
					// With no usable schedule, the device is expected to be Off.
					expectedState = new DeviceStateContainer
					{
						DimLevel = null,
						Forced = false,
						GeneratedBy = new List<EntityMetadataContainer>(),
						State = new DeviceState { ID = IdConstants.DeviceStateOffId, IsLightweight = true } // Default to off
					};
					// The warning is throttled per device to once every 168 hours.
					if (LogHelper.AllowanceBag.AllowedToLog(typeof(DeviceState), d.ID, TimeSpan.FromHours(168)))
					{
						LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("{0} is defaulting to state off due to that the device is not tied to an active schedule or that the schedule could not be used to calculate an expected state. This is a warning only, and can be discarded if this device is intended to be controlled manually.", LogHelper.BuildDeviceString(d)));
						LogHelper.AllowanceBag.SignalizeLogged(typeof (DeviceState), d.ID);
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Newer auto-mode evaluation returning a DeviceStateResult. The scenario is used only if
		/// the device may be controlled by scenarios, and the schedule only if it may be controlled
		/// by schedules. A device allowed neither keeps a null ExpectedState. Returns null only
		/// when the timeline yields nothing.
		/// </summary>
		private static DeviceStateResult GetExpectedStateWhenInAutoMode(Device device)
		{
			int activeScheduleModeId = StaticStore.ActiveScheduleModeId;
			DeviceStateResult result = new DeviceStateResult
			{
				Device = device
			};
			ScenariosDevicesEntity.DeviceScenarioState scenarioState = WelreRel.Server.BusinessAccess.BusinessInstances.ScenariosDevices.GetDeviceScenarioStateForCurrentlyActiveScenario(device.ID);
			result.DisregardDueToStateLock = false;
			// Check scenario
			if (scenarioState.ConnectedToScenario && device.CanBeControlledBy(DeviceStateControllerType.Scenario))
			{
				result.ExpectedState = GetExpectedStateWhenInActiveScenario(device, WelreRel.Server.BusinessAccess.BusinessInstances.Scenario.GetActiveScenario());
			}
			else
			{
				// Check state in timeline
				if (device.CanBeControlledBy(DeviceStateControllerType.Schedule))
				{
					if (TimelineHelper.ContainsDeviceWithId(device.ID))
					{
						// Verbose logging is always off here.
						result.ExpectedState = EvaluateExpectedStateContainerWithHelpOfTimeline(device.ID, DateTime.Now, false);
						if (result.ExpectedState == null)
							return null;
						// Same lock test as the array version: disregard only a locked device
						// whose state ID differs, or whose On state differs in dim level.
						if (!((result.ExpectedState.Value.State.ID == device.CurrentState.ID &&
						     (result.ExpectedState.Value.State.ID != IdConstants.DeviceStateOnId || result.ExpectedState.Value.DimLevel == device.CurrentDimLevel)) ||
						    !StateLockHelper.IsDeviceStateLocked(device.ID)))
						{
							result.DisregardDueToStateLock = true;
							if (!DeviceIdsFlaggedAsStateLockedInLog.Contains(device.ID))
							{
								LogHelper.Logger.LogWarning("BusinessAccess - Invocation",
									String.Format(
										"Device with id {0}, name {1} has a state lock setting that delays a scheduled event. Event is being postponed. No further info will be logged about delayed events for this device during this session.",
										device.ID,
										device.Name));
								DeviceIdsFlaggedAsStateLockedInLog.Add(device.ID);
							}
						}
					}
					else
					{
						LogHelper.Logger.LogInfo("BusinessAccess - Invocation", String.Format("Device with id {0}, name {1} is being evaluated without help of timeline.", device.ID, device.Name));
						result.ExpectedState = EvaluateExpectedStateContainerWithoutHelpOfTimeline(device.ID, activeScheduleModeId, DateTime.Now);
					}
					if (result.ExpectedState == null)
					{
						// The default Off state is tagged with Timeline metadata so that the
						// result still records a source.
						result.ExpectedState = new DeviceStateContainer
						{
							DimLevel = null,
							Forced = false,
							GeneratedBy = new List<EntityMetadataContainer>(),
							State = new DeviceState {ID = IdConstants.DeviceStateOffId, IsLightweight = true}, // Default to off
							Metadata = ActionMetadata.Timeline
						};
						if (LogHelper.AllowanceBag.AllowedToLog(typeof (DeviceState), device.ID, TimeSpan.FromHours(168)))
						{
							LogHelper.Logger.LogWarning("BusinessAccess - Invocation",
								String.Format(
									"{0} is defaulting to state off due to that the device is not tied to an active schedule or that the schedule could not be used to calculate an expected state. This is a warning only, and can be discarded if this device is intended to be controlled manually.",
									LogHelper.BuildDeviceString(device)));
							LogHelper.AllowanceBag.SignalizeLogged(typeof (DeviceState), device.ID);
						}
					}
				}
			}
			// Copies the expected state's metadata onto the result when there is any, including
			// for scenario-derived states.
			if (result.ExpectedState != null && result.ExpectedState.Value.Metadata != null)
				result.Metadata = result.ExpectedState.Value.Metadata;
			return result;
		}
		private static DeviceStateContainer? GetExpectedStateWhenInActiveScenario(Device device, Scenario activeScenario)
		{
			// A device linked to an active scenario that cannot be found gets a warning and a null
			// expectation.
			if (activeScenario == null)
			{
				string message = String.Format("{0} is tied to a currently active scenario but when searching for that active scenario, no active scenario was found.", LogHelper.BuildDeviceString(device));
				LogHelper.Logger.LogWarning("BusinessAccess - Invocation",
				                            message);
				return null;
			}
			return WelreRel.Server.BusinessAccess.BusinessInstances.ScenariosDevices.GetDeviceStateContainerByDeviceIdAndScenarioId(device.ID, activeScenario.ID);
		}
		/// <summary>
		/// Checks run in a fixed order: a state lock forces a match, semi-automatic mode compares
		/// against its held state, NotDefined forces a match, and only then are the current state
		/// and dim level compared.
		/// </summary>
		private static bool CurrentStateOfDeviceMatchesExpectedState(DeviceStateContainer containerHoldingExpectedState, Device device, bool disregardDueToStateLock, out bool semiAutoModeCancelled)
		{
			semiAutoModeCancelled = false;
			if (disregardDueToStateLock)
				return true;
			if (device.InSemiAutoMode)
			{
				// Semi-automatic mode cannot work without a held state ID, so it throws instead of
				// guessing.
				if (device.SemiAutoWhileMatchingStateId == null)
					throw new InvalidOperationException("Device is in semi automatic mode, but does not contain a valid state id to be held during semi automatic mode is active.");
				int? dimLevel = device.SemiAutoWhileMatchingDimLevel;
				int semiAutoStateId = device.SemiAutoWhileMatchingStateId.Value;
				// The expectation is compared with the state held during semi-automatic mode, not
				// with the current state, and nullable equality treats two null dim levels as
				// equal. Example: held Off with no dim level against an expected On at 70 gives a
				// dim mismatch, so semi-automatic mode is cancelled and the result is false.
				bool dimLevelMatches = containerHoldingExpectedState.DimLevel == dimLevel;
				if (!dimLevelMatches)
				{
					semiAutoModeCancelled = true;
					return false;
				}
				bool statesMatch = semiAutoStateId.Equals(containerHoldingExpectedState.State.ID);
				if (!statesMatch)
					semiAutoModeCancelled = true;
				return statesMatch;
			}
			// An undefined expectation never forces a change.
			if (containerHoldingExpectedState.State.ID == IdConstants.DeviceStateNotDefined)
				return true;
			if (containerHoldingExpectedState.State.ID != device.CurrentState.ID)
				return false;
			// Both dim levels null match; only one null mismatches. Example: expected On at 60
			// against current On at 60 gives true, while current On with no dim level gives false.
			if (containerHoldingExpectedState.DimLevel == null && device.CurrentDimLevel == null)
				return true;
			if (containerHoldingExpectedState.DimLevel == null || device.CurrentDimLevel == null)
				return false;
			return containerHoldingExpectedState.DimLevel.Value.Equals(device.CurrentDimLevel.Value);
		}
		private static DeviceStateContainer? EvaluateExpectedStateContainerWithHelpOfTimeline(int deviceId, DateTime date, bool verboseLogging)
		{
			// The previous flag values are saved so that the finally block restores them even if
			// the lookup throws.
			bool timelineOldValue = TimelineHelper.VerboseLogging;
			bool ruleEvaluatorOldValue = WelreRel.Server.BusinessAccess.DataCollection.Engines.RuleSetEvaluatorEngine.VerboseLogging;
			try
			{
				if (verboseLogging)
				{
					// Verbose output is switched on in both the timeline helper and the rule set
					// evaluator for this single lookup only.
					TimelineHelper.VerboseLogging = true;
					WelreRel.Server.BusinessAccess.DataCollection.Engines.RuleSetEvaluatorEngine.VerboseLogging = true;
				}
				return TimelineHelper.GetCurrentlyValidDeviceStateContainerByDeviceIdAndDate(deviceId, date);
			}
			finally
			{
				TimelineHelper.VerboseLogging = timelineOldValue;
				WelreRel.Server.BusinessAccess.DataCollection.Engines.RuleSetEvaluatorEngine.VerboseLogging = ruleEvaluatorOldValue;
			}
		}
		private static DeviceStateContainer? EvaluateExpectedStateContainerWithoutHelpOfTimeline(int deviceId, int scheduleModeId, DateTime date)
		{
			// Passes the default ScheduleCalculationMode value to the schedule calculation.
			return WelreRel.Server.BusinessAccess.BusinessInstances.ScheduleCalcAccess.GetExpectedDeviceStateContainerByDeviceIdAndDate(deviceId, scheduleModeId, date, default(ScheduleCalculationMode));
		}
	}
}

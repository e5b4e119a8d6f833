/*
 * Loads entity rule sets from the data layer, keeps them in a shared entity pool, and writes saves
 * and deletes back with a log entry for each. The static and public constructors call
 * InitializePools while the collection status is Uninitialized. InitializePools marks itself
 * Initializing, then loads through EntityRuleSetEntity.GetEntityRuleSets, which reads the database
 * because the rule-set status is Initializing. Later reads come from the pool until the status or
 * the entity marker calls for a reload, which refills the pool, refreshes the marker, updates rule
 * relations and forces re-evaluation. Saves and deletes update the marker and then reload.
 */
namespace WelreRel.Server.BusinessAccess {

	#region System imports

	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Globalization;
	using System.Linq;
	using System.Reflection;

	#endregion // System imports

	#region External references

	using WelreRel.Common;
	using WelreRel.Common.Entities;
	using WelreRel.Common.Entities.Abstract;
	using WelreRel.Common.Helpers;
	using WelreRel.Server.BusinessAccess.Cache;
	using WelreRel.Server.BusinessAccess.Helpers;
	using WelreRel.Server.DataAccess.Rules;
	using WelreRel.Server.DataAccess.Schemas;

	#endregion // External references

	public sealed class RuleAccess : AbstractAccess {

		/// <summary>
		/// Runs once per type; a failure is logged as critical and rethrown, which surfaces as a
		/// TypeInitializationException for every later use of the type.
		/// </summary>
		static RuleAccess() {
			try {
				// When the constructor of the instance created here has already initialized the
				// pools, the trailing InitializePools call returns at its first check.
				if (PoolCollectionStatus == PoolStatus.Uninitialized) new RuleAccess().InitializePools();
			}
			catch (Exception ex) {
				LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
				throw;
			}
		}

		public RuleAccess() {
			try {
				if (PoolCollectionStatus == PoolStatus.Uninitialized) InitializePools();
			}
			catch (Exception ex) {
				LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
				throw;
			}
		}

		#region Pool management

		/// <summary>
		/// Static gate for InitializePools, separate from the per-entity status kept in
		/// PoolStatusProperties.
		/// </summary>
		private static PoolStatus PoolCollectionStatus { get; set; }

		protected override void InitializePools() {

			if (PoolCollectionStatus != PoolStatus.Uninitialized) return;

			// Set before any loading so the EntityRuleSetEntity constructor below sees a status
			// other than Uninitialized and does not start a nested initialization.
			PoolCollectionStatus = PoolStatus.Initializing;

			string classType = GetType().Name;

			if (EntityPool.PoolingEnabled) {

				if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(EntityRuleSet))) {

					// While this status is Initializing, GetEntityRuleSets reads from the database
					// and FlagAndUpdatePool leaves the pool untouched, so the refill below is what
					// fills it.
					PoolStatusProperties.RuleSets = PoolStatus.Initializing;

					EntityRuleSetEntity ruleSetEntity = new EntityRuleSetEntity();
					EntityRuleSet[] rulesets = ruleSetEntity.GetEntityRuleSets();

					// An empty result skips the refill, yet the status still becomes
					// OpenForBusiness.
					if (rulesets.Length > 0) {

						LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", classType, rulesets[0].GetType().Name));

						EntityPool.FreeAndRefillPool(rulesets, typeof(EntityRuleSet));
						// GetEntityRuleSets reloads from the database whenever EntityMarkerValid
						// reports false for this type.
						EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(EntityRuleSet), GetEntityMarkerFromDB(typeof(EntityRuleSet)));

						LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", classType, rulesets[0].GetType().Name));

					}

					PoolStatusProperties.RuleSets = PoolStatus.OpenForBusiness;

				}
				else {

					PoolStatusProperties.RuleSets = PoolStatus.Disabled;

				}

				// If loading throws, this line is never reached and the status stays Initializing,
				// so later constructors do not retry.
				PoolCollectionStatus = PoolStatus.OpenForBusiness;
			}
			else {

				// With global pooling off, rule sets are marked Disabled and GetEntityRuleSets
				// reads from the database on every call.
				PoolStatusProperties.RuleSets = PoolStatus.Disabled;

				LogHelper.Logger.LogStatus("BusinessAccess - Pooling", string.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", classType));

				PoolCollectionStatus = PoolStatus.Disabled;

			}

		}

		#endregion // Pool management

		#region Entity Access

		#region RuleSets

		/// <summary>
		/// Data Access for Entity RuleSets
		/// </summary>

		public sealed class EntityRuleSetEntity : AbstractEntityAccess {

			#region Static

			#region Utility Methods

			/// <summary>
			/// Builds a detached row in a fresh DeviceData_V11 set; a null EntityId throws before
			/// any field is copied. Operation and Fallback are stored as enum names, which
			/// GetEntityFromDataRow parses back.
			/// </summary>
			internal static DeviceData_V11.EntityRuleSetsRow GetDataRowFromEntity(EntityRuleSet c) {

				DeviceData_V11 dtaccess = new DeviceData_V11();
				DeviceData_V11.EntityRuleSetsRow dr = dtaccess.EntityRuleSets.NewEntityRuleSetsRow();

				if (!c.EntityId.HasValue) throw new NullReferenceException("EntityRuleSet.EntityId is null.");

				dr.EntityRuleSetID = c.ID;
				dr.EntityRuleSetEntityID = c.EntityId.Value;
				dr.EntityRuleSetEntityTypeName = c.EntityTypeName;
				dr.EntityRuleSetOperation = c.Operation.ToString();
				// The rule content is kept as one string, produced by GetRuleSetString and read
				// back by EntityRuleSet.Parse.
				dr.EntityRuleSetString = EntityRuleSet.GetRuleSetString(c);
				dr.EntityRuleSetFallback = c.Fallback.ToString();

				return dr;

			}

			/// <summary>
			/// Rebuilds the rule set from its stored string, then sets operation, fallback and
			/// identity from the row's columns; Enum.Parse throws on text it cannot match.
			/// </summary>
			internal static EntityRuleSet GetEntityFromDataRow(DeviceData_V11.EntityRuleSetsRow dr) {

				EntityRuleSet er = EntityRuleSet.Parse(dr.EntityRuleSetString);
				er.Operation = (LogicalOperation)Enum.Parse(typeof(LogicalOperation), dr.EntityRuleSetOperation);
				er.Fallback = (EntityFallbackMode)Enum.Parse(typeof(EntityFallbackMode), dr.EntityRuleSetFallback);
				er.ID = dr.EntityRuleSetID;
				er.EntityId = dr.EntityRuleSetEntityID;
				er.EntityTypeName = dr.EntityRuleSetEntityTypeName;
				er.IsLightweight = false;

				return er;

			}

			#endregion // Utility Methods

			#endregion // Static

			#region Initialization and Construction

			/// <summary>
			/// Performs a deferredInit to the pools if pooling is enabled and this is first use by application
			/// </summary>
			internal EntityRuleSetEntity() {
				// Starts initialization only when no RuleAccess has begun it; during
				// InitializePools the status is already Initializing, so this does nothing.
				if (PoolCollectionStatus == PoolStatus.Uninitialized) new RuleAccess().InitializePools();
			}

			#endregion // Initialization and Construction

			#region Entity Specific Methods

			/// <summary>
			/// Goes to the database when rule-set pooling is not OpenForBusiness or the marker
			/// check fails; otherwise returns the pooled items in a new array.
			/// </summary>
			public EntityRuleSet[] GetEntityRuleSets() {

				if (PoolStatusProperties.RuleSets == PoolStatus.Initializing || PoolStatusProperties.RuleSets == PoolStatus.Disabled || PoolStatusProperties.RuleSets == PoolStatus.Uninitialized || !EntityMarkerValid(typeof(EntityRuleSet))) {

					DeviceData_V11 dra = Instances.RuleSet.GetEntityRuleSets();

					EntityRuleSet[] ds = new EntityRuleSet[dra.EntityRuleSets.Count];

					for (int i = 0; i < ds.Length; i++) {
						ds[i] = GetEntityFromDataRow(dra.EntityRuleSets[i]);
					}

					// For example, with status OpenForBusiness and a failed marker check, the
					// reloaded rows replace the pool and the status stays OpenForBusiness;
					// Initializing comes back unchanged and the pool is left alone.
					PoolStatusProperties.RuleSets = FlagAndUpdatePool(typeof(EntityRuleSet), ds, PoolStatusProperties.RuleSets);

					// Only Disabled skips storing the marker, so it is stored even during
					// initialization.
					if (PoolStatusProperties.RuleSets != PoolStatus.Disabled) EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(EntityRuleSet), GetEntityMarkerFromDB(typeof(EntityRuleSet)));

					// Each database load also refreshes rule-set flags, rule relations and
					// evaluation state; pooled reads skip these steps.
					RuleHelper.FlagEntityRuleSetExistenceForAllObjects(ds);
					// Passed by reference, so the returned array is whatever UpdateRelations
					// leaves in ds.
					RuleRelationsPool.UpdateRelations(ref ds);
					InvocationEvalStateHelper.ForceEval();

					return ds;

				}

				object[] objs = EntityPool.GetAllFromPool(typeof(EntityRuleSet));
				EntityRuleSet[] es = new EntityRuleSet[objs.Length];
				// CopyTo throws if a pooled object cannot be cast to EntityRuleSet.
				objs.CopyTo(es, 0);
				return es;

			}

			public List<EntityRuleSet> GetEntityRuleSetsByEntityIdAndEntityTypeName(int id, string typeName) {

				EntityRuleSet[] ers = GetEntityRuleSets();
				if (ers == null) return null;

				// A null typeName throws here, and rule sets whose EntityId is null never match.
				return ers.Where(rs => typeName.Equals(rs.EntityTypeName) && id.Equals(rs.EntityId)).ToList();

			}

			public bool AtLeastOneEntityRuleSetWithOwnerOfTypeIsDefined(string typeName) {

				EntityRuleSet[] ers = GetEntityRuleSets();
				if (ers == null) return false;

				// True as soon as any rule set names this owner type, whatever its EntityId.
				return ers.FirstOrDefault(rs => typeName.Equals(rs.EntityTypeName)) != null;

			}

			/// <summary>
			/// Gets an EntityRuleSet based on the supplied id
			/// </summary>
			/// <param name="id">Id of EntityRuleSet</param>
			/// <returns>EntityRuleSet</returns>
			public EntityRuleSet GetEntityRuleSetById(int id) {

				EntityRuleSet[] ers = GetEntityRuleSets();
				if (ers == null) return null;

				// No match gives null; two rule sets with the same ID make SingleOrDefault throw.
				return ers.SingleOrDefault(ut => ut.ID == id);

			}

			/// <summary>
			/// Saves the specified EntityRuleSet
			/// </summary>
			/// <param name="ers">EntityRuleSet to save</param>
			/// <returns>The ID of the saved EntityRuleSet</returns>
			public int SaveEntityRuleSet(EntityRuleSet ers) {

				// Here an ID below 1 only selects Add or Update for the log entry.
				bool isAdd = ers.ID < 1;

				int id = -1;
				try {

					DeviceData_V11.EntityRuleSetsRow dr = GetDataRowFromEntity(ers);
					id = Instances.RuleSet.SaveEntityRuleSet(dr);

					return id;
				}
				finally {
					// The finally block runs even when building the row or saving throws, so the
					// marker update, a log entry with id still -1, and the reload happen in that
					// case too.
					IntraCommunicationStore.UpdateEntityMarker<EntityRuleSet>(EntityPoolDataAccessInstance);

					LogAccess.EntityLogEntryEntity logEntryAccess = BusinessInstances.EntityLogEntry;
					// OperationRelatedID joins owner ID and type name with an underscore, using X
					// for a missing part; owner 12 of type Site gives 12_Site, a missing owner ID
					// gives X_Site.
					logEntryAccess.SaveEntityLogEntry(new EntityLogEntry() { EntityID = id, Date = DateTime.Now, EntityType = typeof(EntityRuleSet).Name, Operation = isAdd ? "Add" : "Update", OperationRelatedID = (ers.EntityId == null ? "X" : ers.EntityId.Value.ToString(CultureInfo.InvariantCulture)) + "_" + (ers.EntityTypeName ?? "X"), AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name });
					// Reloads through GetEntityRuleSets so pool, relations and evaluation state
					// are rebuilt after the write.
					GetEntityRuleSets();
					InvocationEvalStateHelper.ForceEval();
				}

			}

			/// <summary>
			/// Deletes the specified EntityRuleSet
			/// </summary>
			/// <param name="id">Id of the entity EntityRuleSet to delete</param>
			/// <returns>True on successful deletion, otherwise false</returns>
			public bool DeleteEntityRuleSetById(int id) {

				bool deleted = false;
				EntityRuleSet ut = null;

				try {
					// Fetched before deletion so its owner can still be logged afterwards.
					ut = GetEntityRuleSetById(id);
					deleted = Instances.RuleSet.DeleteEntityRuleSetById(id);
					return deleted;
				}
				finally {
					// Nothing is logged or refreshed when the delete returned false or threw.
					if (deleted) {

						LogAccess.EntityLogEntryEntity logEntryAccess = BusinessInstances.EntityLogEntry;
						logEntryAccess.SaveEntityLogEntry(new EntityLogEntry() { EntityID = id, Date = DateTime.Now, EntityType = typeof(EntityRuleSet).Name, Operation = "Delete", OperationRelatedID = (ut == null || ut.EntityId == null ? "X" : ut.EntityId.Value.ToString(CultureInfo.InvariantCulture)) + "_" + (ut == null || ut.EntityTypeName == null ? "X" : ut.EntityTypeName), AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name });

						IntraCommunicationStore.UpdateEntityMarker<EntityRuleSet>(EntityPoolDataAccessInstance);
						GetEntityRuleSets();
						InvocationEvalStateHelper.ForceEval();
					}

				}

			}

			#endregion // Entity Specific Methods

		}

		#endregion // RuleSets

		internal sealed class Instances {
			private static RuleSetDataAccess _ruleSetDataAccess;
			/// <summary>
			/// Created on first access and reused afterwards.
			/// </summary>
			internal static RuleSetDataAccess RuleSet { get { return _ruleSetDataAccess ?? (_ruleSetDataAccess = new RuleSetDataAccess()); } }
		}

		#endregion // Entity Access

		#region Pool Status Flags

		internal sealed class PoolStatusProperties {

			/// <summary>
			/// volatile so a status written on one thread is seen by reads on other threads.
			/// </summary>
			private static volatile PoolStatus _ruleSetsPoolStatus = PoolStatus.Uninitialized;

			internal static PoolStatus RuleSets {
				get { return _ruleSetsPoolStatus; }
				set { _ruleSetsPoolStatus = value; }
			}

			#region Util

			/// <summary>
			/// Resetting to Uninitialized makes the next GetEntityRuleSets read the database,
			/// refill the pool and set OpenForBusiness; PoolCollectionStatus is not reset.
			/// </summary>
			internal static void SetAllToUninitialized() {
				RuleSets = PoolStatus.Uninitialized;
			}

			#endregion // Util

		}

		#endregion // Pool Status Flags

	}

}

using System;
using System.Collections;
using WelreRel.Common;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess;

namespace WelreRel.Server.BusinessAccess.Cache
{
	/// <summary>
	/// 	This class serves as a container storing TimeStamps for these entity types,
	/// 	which CAN be subject to intercommunication through out the system/application.
	/// </summary>
	public static class IntraCommunicationStore
	{
		/// <summary>
		/// Stamps start at DateTime.MinValue, so any comparison against the current time finds them
		/// already due until they are first set.
		/// </summary>
		private static DateTime _nextRecalc = DateTime.MinValue;
		private static DateTime _nextAutoSync = DateTime.MinValue;
		private static DateTime _nextLicenseCheck = DateTime.MinValue;
		private static readonly object NextRecalcLock = new object();
		private static readonly Hashtable MarkerStore = new Hashtable(10);
		private const string LockName = "IntraCommunicationLock";

		/// <summary>
		/// 	Sets the next license check occasion.
		/// </summary>
		/// <param name="d">The d.</param>
		public static void SetNextLicenseCheckOccasion(DateTime d)
		{
			// The licence check and sync stamps are written without the lock, unlike the recalc
			// stamp.
			_nextLicenseCheck = d;
		}

		/// <summary>
		/// 	Gets the next license check occasion.
		/// </summary>
		/// <returns></returns>
		public static DateTime GetNextLicenseCheckOccasion()
		{
			return _nextLicenseCheck;
		}

		/// <summary>
		/// 	Sets the next auto synchronize occasion.
		/// </summary>
		/// <param name="d">The d.</param>
		public static void SetNextAutoSyncOccasion(DateTime d)
		{
			_nextAutoSync = d;
		}

		/// <summary>
		/// 	Gets the next auto synchronize occasion.
		/// </summary>
		/// <returns></returns>
		public static DateTime GetNextAutoSyncOccasion()
		{
			return _nextAutoSync;
		}

		/// <summary>
		/// 	Sets the next recalc occasion to three seconds from now.
		/// </summary>
		public static void SetNextRecalcOccasionToVeryNearFuture()
		{
			// Setting the recalc a few seconds ahead lets several changes made close together
			// share one recalculation.
			SetNextRecalcOccasion(DateTime.Now.AddSeconds(3));
		}

		/// <summary>
		/// 	Sets the next recalc occasion.
		/// </summary>
		/// <param name="d">The d.</param>
		public static void SetNextRecalcOccasion(DateTime d)
		{
			LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod(), LockName);
			lock (NextRecalcLock)
			{
				_nextRecalc = d;
			}
			LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod(), LockName);
		}
		/// <summary>
		/// 	Gets the next recalc occasion.
		/// </summary>
		/// <returns></returns>
		public static DateTime GetNextRecalcOccasion()
		{
			LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod(), LockName);
			try
			{
				// DateTime is a 64-bit struct, so without the lock a read could see a half-written
				// value on a 32-bit process.
				lock (NextRecalcLock)
				{
					return _nextRecalc;
				}
			}
			finally
			{
				LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod(), LockName);
			}
		}

		/// <summary>
		/// 	Sets the specified store for the given type, with the given marker.
		/// </summary>
		/// <param name="entityType">Type of the Entity.</param>
		/// <param name="marker">The marker.</param>
		public static void SetEntityMarker(Type entityType, DateTime marker)
		{
			SetEntityMarker(entityType, marker.Ticks);
		}

		/// <summary>
		/// 	Sets the entity marker.
		/// </summary>
		/// <param name="entityType">Type of the Entity.</param>
		/// <param name="marker">The marker.</param>
		public static void SetEntityMarker(Type entityType, long marker)
		{
			if (entityType == null) throw new ArgumentNullException("entityType");
			if (entityType.FullName == null)throw new ArgumentException("Entity type have null FullName.", "entityType");
			// Markers are keyed by the type's full name, so types with the same full name share
			// one marker. Writers take the Hashtable's SyncRoot, as it supports only one writer at
			// a time.
			lock (MarkerStore.SyncRoot)
			{
				if (MarkerStore.Contains(entityType.FullName)) MarkerStore[entityType.FullName] = marker;
				else MarkerStore.Add(entityType.FullName, marker);
			}
		}

		/// <summary>
		/// 	Gets the entity marker.
		/// </summary>
		/// <param name="entityType">Type of the Entity.</param>
		/// <returns></returns>
		public static long GetEntityMarker(Type entityType)
		{
			if (entityType == null) throw new ArgumentNullException("entityType");
			if (entityType.FullName == null) throw new ArgumentException("Entity type have null FullName.", "entityType");
			if (MarkerStore.Contains(entityType.FullName)) return ((long) MarkerStore[entityType.FullName]);
			// A type that has never been marked returns 0, which is older than any real tick
			// count.
			return 0;
		}
		/// <summary>
		/// 	Updates the entity marker.
		/// </summary>
		/// <typeparam name="TEntityType">The type of the entity.</typeparam>
		/// <param name="accessor">The accessor.</param>
		public static void UpdateEntityMarker<TEntityType>(IEntityPoolDataAccessor accessor)
		{
			// The stored marker is whatever the accessor returns and replaces the old one without
			// any comparison.
			var newMarker = accessor.UpdateEntityMarker(typeof (TEntityType));
			SetEntityMarker(typeof (TEntityType), newMarker);
		}
	}
}

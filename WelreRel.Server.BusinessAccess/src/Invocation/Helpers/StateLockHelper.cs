namespace WelreRel.Server.BusinessAccess.Invocation.Helpers
{
    /// <summary>
    /// This helper class locks the state change of devices
    /// </summary>
    public static class StateLockHelper
    {
        #region private constants

        /// <summary>
        /// Name passed to the log helper to identify this lock in the lock-taken and lock-released
        /// entries.
        /// </summary>
        private const string LOCK_NAME = "StateLock";
        #endregion

        #region private members

        /// <summary>
        /// This list summaries all the device states that currently locked
        /// </summary>
        private static System.Collections.Hashtable _lockData = new System.Collections.Hashtable();		
        #endregion

        #region public methods

        /// <summary>
        /// Checks if a device state is locked
        /// </summary>
        /// <param name="deviceId">The device id to be checked</param>
        /// <returns>True if the device state is locked; otherwise, false</returns>
        public static bool IsDeviceStateLocked(int deviceId)
        {
            // Taking and releasing the lock are logged under LOCK_NAME; the release is logged in
            // the finally, so it is written on every return path.
            WelreRel.Common.Helpers.LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
            try
            {
                System.Collections.Hashtable locker;
                // Every method that touches the table locks on the table object itself, so reads
                // and writes from different threads are serialized; locker keeps Exit paired with
                // the same object that was entered.
                System.Threading.Monitor.Enter(locker = _lockData);
                try
                {
                    // A device that is not in the lock list is not locked
                    if (!_lockData.Contains(deviceId))
                        return false;

                    // Stored values are boxed DateTime, so this cast gives null only for an entry
                    // of another type, which is treated below as no lock.
                    System.DateTime? lockedTo = _lockData[deviceId] as System.DateTime?;
                    // Expired or unreadable entries are removed here as they are checked, so this
                    // lookup also prunes the table one device at a time.
                    if (lockedTo.HasValue)
                    {
                        // A device that is in the lock list and is locked for a time period in the future is locked
                        if (lockedTo.Value.CompareTo(System.DateTime.Now) > 0)
                        {
                            return true;
                        }
                        else
                        {
                            // A device that is in the lock list but the locking has expired is not locked
                            _lockData.Remove(deviceId);
                            return false;
                        }
                    }
                    else
                    {
                        // A device that is in the lock list but has a faulty lock time is not locked
                        _lockData.Remove(deviceId);
                        return false;
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(locker);
                }
            }
            finally
            {
                WelreRel.Common.Helpers.LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
            }
        }

        /// <summary>
        /// Returns the time until the device state is locked
        /// </summary>
        /// <param name="deviceId">The device id</param>
        public static System.DateTime? StateLockedTo(int deviceId)
        {
            WelreRel.Common.Helpers.LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
            try
            {
                System.Collections.Hashtable locker;
                System.Threading.Monitor.Enter(locker = _lockData);
                try
                {
                    // The stored time is returned even when it has already passed and the entry is
                    // kept, so callers should compare it with the current time.
                    if (!_lockData.Contains(deviceId))
                        return null;
                    else
                        return _lockData[deviceId] as System.DateTime?;
                }
                finally
                {
                    System.Threading.Monitor.Exit(locker);
                }
            }
            finally
            {
                WelreRel.Common.Helpers.LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
            }
        }

        /// <summary>
        /// Indicates if any device states are locked
        /// </summary>
        public static bool ContainsLockedDevices
        {
            // The count includes expired entries until they are removed, so true does not mean a
            // device is still locked.
            get { return (_lockData.Count > 0); }
        }

        /// <summary>
        /// Gets the closest expiration time for any state lock
        /// </summary>
        public static System.DateTime GetNextLockExpiration()
        {
            lock (_lockData)
            {
                // MaxValue means no pending expiry; it is also the result when no entry holds a
                // DateTime.
                if (_lockData.Count == 0)
                    return System.DateTime.MaxValue;

                System.DateTime closestExpiration = System.DateTime.MaxValue;

                foreach (object lockValue in _lockData.Values)
                {
                    if (lockValue != null && lockValue is System.DateTime?)
                    {
                        // Expired entries that have not been pruned still count, so the earliest
                        // expiry returned can lie in the past.
                        if (closestExpiration > ((System.DateTime?)lockValue).Value)
                            closestExpiration = ((System.DateTime?)lockValue).Value;
                    }
                }

                return closestExpiration;
            }
        }

        /// <summary>
        /// Locks for state change for a device to prevent unintentional device feedback to change its state
        /// </summary>
        /// <param name="deviceId">The id of the device to be locked</param>
        /// <param name="period">The period of time the device should be locked for</param>
        public static void LockDeviceState(int deviceId, System.TimeSpan period)
        {
            WelreRel.Common.Helpers.LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
            System.Collections.Hashtable locker;
            System.Threading.Monitor.Enter(locker = _lockData);
            try
            {
                if (!_lockData.Contains(deviceId))
                {
                    // The expiry is an absolute local time, e.g. a period of 2 s at 10:00:00 gives
                    // 10:00:02; a zero or negative period stores a time already passed, which
                    // IsDeviceStateLocked then reports as unlocked.
                    _lockData.Add(deviceId, System.DateTime.Now.Add(period));
                }
                else
                {
                    // Locking again replaces the old expiry rather than extending it, so a shorter
                    // period can end an existing lock earlier.
                    _lockData[deviceId] = System.DateTime.Now.Add(period);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(locker);
            }
            WelreRel.Common.Helpers.LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
        }

        /// <summary>
        /// Releasing a lock on a device if found in the list
        /// </summary>
        /// <param name="deviceId">Device lock to be released</param>
        public static void UnlockDeviceState(int deviceId)
        {
            WelreRel.Common.Helpers.LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
            System.Collections.Hashtable locker;
            System.Threading.Monitor.Enter(locker = _lockData);
            try
            {
                // An id with no entry is ignored, so unlocking a device that is not locked is
                // allowed.
                if (!_lockData.Contains(deviceId))
                    return;

                _lockData.Remove(deviceId);
            }
            finally
            {
                System.Threading.Monitor.Exit(locker);
            }
            WelreRel.Common.Helpers.LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod(), LOCK_NAME);
        }
        #endregion
    }
}

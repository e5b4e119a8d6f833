/*
 * Builds the queue entries that carry out one requested device action: a main entry, a list of
 * retry copies and, for some turn-on requests, turn-off pre-actions. GetEntrySet drives the flow:
 * NeedsPreActions decides whether off entries are pushed straight onto
 * BusinessInstances.ExecutionQueue, then the main entry is built, then GetRetryList adds retries.
 * A state lock goes on at most one entry, the last retry if that one got locked, otherwise the
 * main entry. Pre-actions are enqueued as a side effect, while main and retries go back to the
 * caller in a DeviceActionEntrySet.
 */
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;
using System;
using System.Globalization;

namespace WelreRel.Server.BusinessAccess.Invocation.Helpers
{
    public static class EventPreparatorHelper
    {
        #region Methods
        public static DeviceActionEntrySet GetEntrySet(Device device, DeviceAction action, int? dimLvl, int genericSendCount, TimeSpan genericStateLockPeriod, LoopSourceType sourceType, string eventSrc, ActionMetadata metadata)
        {
            bool stateLockIsSet = false;

            // The category checks need a full device type, so a lightweight type is replaced by
            // the one looked up through its ID.
            DeviceType type = (device.Type != null && !device.Type.IsLightweight) ? device.Type : WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypeById(device.Type.ID);

            if (NeedsPreActions(action, device, type))
            {
                // The off entries are queued now, so they sit ahead of anything the caller later
                // does with the returned main entry and retries.
                EnqueuePreActions(ref action, ref device, genericSendCount, sourceType, eventSrc, metadata);
            }
            
            DeviceActionEntry mainAction = GetDeviceActionEntryFromAction(action, device, sourceType, eventSrc, ActionType.RequestedAction, dimLvl, metadata);
            if (DebugHelper.IsInExtendedDebugDeviceIdMode(device.ID))
            {
                LogHelper.Logger.LogStatus("BusinessAccess - Invocation", string.Format("Extended Debug: Enqueuing action for device with id {0}, native id {1}, action {2}.", device.ID, (device.NativeID != null ? device.NativeID : "<n/a>"), (action == null ? "<n/a>" : action.ID.ToString(CultureInfo.InvariantCulture))));
            }


            // stateLockIsSet reports whether the last retry took the lock; with no retries it
            // stays false.
            List<DeviceActionEntry> retries = GetRetryList(action, device, sourceType, eventSrc, dimLvl, metadata, genericSendCount, genericStateLockPeriod, out stateLockIsSet);
            if (!stateLockIsSet) //check if by any chance the last retry got a statelock, else set it to the MAIN action
            {
                // The main entry can still end up unlocked when neither the device period nor the
                // generic period is positive.
                SetStateLockForEntry(ref mainAction, ref genericStateLockPeriod);
            }

            return new DeviceActionEntrySet() { Main = mainAction, Retries = retries };
        }

        /// <summary>
        /// Returns one RetryAction copy for each send beyond the main one, and none at all for
        /// direct-send devices.
        /// </summary>
        private static List<DeviceActionEntry> GetRetryList(DeviceAction action, Device dev, LoopSourceType loopSrc, string evtSource, int? dimLvl, ActionMetadata metadata, int genericSendCount, TimeSpan genericStateLockPeriod, out bool stateLockSet)
        {
            List<DeviceActionEntry> entries = new List<DeviceActionEntry>();

            //If a device gets sent to directly like a blind or siren (TelldusCommand protocol), retries should not be necessary. Set to a number that is equal or less than the main send count.
            if (dev.Features.Contains(DeviceFeature.DirectSend))
            {
                stateLockSet = false; //never set a lock if only direct connected devices
                return entries;
            }

            //Another situation where retries are not necessary if a send count is configured for code switched, dimmable and native devices
            //is that the '>turn on<' action must be send for codeswitched devices, avoid action multiplication there
            if (dev.Features.Contains(DeviceFeature.NativeReceivable) || dev.Features.Contains(DeviceFeature.DimPercent))
            {
                const int codeswitchedTurnOnActionId = 2;

                // For action ID 2 on a native-receivable or dimmable device of code-switch or
                // self-learning-relay category, the main entry is the only send and no retries are
                // made.
                if (action.ID == codeswitchedTurnOnActionId)
                {
                    DeviceType type = dev.Type;
                    if (type.IsLightweight) type = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypeById(type.ID);

                    if (type.Category == DeviceTypeCategory.CodeSwitch || type.Category == DeviceTypeCategory.SelfLearningRelay)
                    {
                        stateLockSet = false;
                        return entries;
                    }
                }
            }

            // Retries are the send count minus the main send. A genericSendCount of 3 gives 2
            // retries, and a device SendCount of 4 overrides that to 3. A device value of null or
            // 0 keeps the generic count, and a result of zero or below runs the loop no times.
            int retries = genericSendCount - 1;
            if (dev.SendCount.HasValue && dev.SendCount.Value != 0) retries = dev.SendCount.Value - 1;

            //create a dupe for each retry, start condition is sourcetype warrants a resend (e.g. user has enabled resend or native event happening multiple times)
            stateLockSet = false;
            for (int i = 0; i < retries; i++)
            {
                DeviceActionEntry current = new DeviceActionEntry() { Device = dev, Action = action, LoopSource = loopSrc, EventSource = evtSource, DimLevel = dimLvl, Type = ActionType.RetryAction };
                // Only the final copy is offered the lock, e.g. index 2 when there are 3 retries.
                if (i == retries - 1) //issue statelock for last retry entry
                {
                    stateLockSet = SetStateLockForEntry(ref current, ref genericStateLockPeriod);                    
                }
                entries.Add(current);
            }
            return entries;
        }

        /// <summary>
        /// The device's own period wins even when it is zero or negative; the entry is then not
        /// locked and the generic period is ignored. Only without a device period does a positive
        /// generic period apply. The return value tells whether the entry now locks.
        /// </summary>
        private static bool SetStateLockForEntry(ref DeviceActionEntry entry, ref TimeSpan genericStateLockPeriod)
        {
            if (entry.Device.StateLockPeriod.HasValue)
            {
                entry.IsStateLocking = entry.Device.StateLockPeriod.Value.Ticks > 0;
                entry.StateLockPeriod = entry.Device.StateLockPeriod.Value;
                return entry.IsStateLocking;
            }
            else if (genericStateLockPeriod.Ticks > 0)
            {
                entry.IsStateLocking = true;
                entry.StateLockPeriod = genericStateLockPeriod;
                return true;
            }
            return false;
        }

        /// <summary>
        /// IsStateLocking and StateLockPeriod keep their defaults here and are filled in only by
        /// SetStateLockForEntry.
        /// </summary>
        private static DeviceActionEntry GetDeviceActionEntryFromAction(DeviceAction action, Device device, LoopSourceType loopSource, string evtSource, ActionType type,int? dimLvl,ActionMetadata metadata)
        {
            return new DeviceActionEntry()
            {
                Action = action,
                Device = device,
                EventSource = evtSource,
                LoopSource = loopSource,
                Type = type,
                DimLevel = dimLvl                
            };
        }

        /// <summary>
        /// Pre-actions apply only to turn-on actions on native-receivable or dimmable devices whose
        /// type is neither Dynamic nor CodeSwitch.
        /// </summary>
        private static bool NeedsPreActions(DeviceAction action, Device device, DeviceType type)
        {
            if (type.IsLightweight) type = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypeById(type.ID);

            if (type.Category == DeviceTypeCategory.Dynamic || type.Category == DeviceTypeCategory.CodeSwitch)
                return false;

            return (device.Features.Contains(DeviceFeature.NativeReceivable) || device.Features.Contains(DeviceFeature.DimPercent)) && action.ID == IdConstants.DeviceActionTurnOnId;
        }

        private static void EnqueuePreActions(ref DeviceAction action, ref Device device, int genericSendCount, LoopSourceType loopSrc, string eventSrc, ActionMetadata metadata)
        {
            int sendCount = genericSendCount;

            if (device.Features.Contains(DeviceFeature.NativeReceivable) || device.Features.Contains(DeviceFeature.DimPercent))
            {
                if (action.ID == IdConstants.DeviceActionTurnOnId)
                {
                    //remote turn on action -> simulate preceding turn off 
                    DeviceAction offAction = new DeviceAction() { ID = IdConstants.DeviceActionTurnOffId, IsLightweight = true, Name="Turn Off" };
                    // A lightweight turn-off action whose resulting state is off is built in place
                    // rather than taken from a stored action.
                    offAction.ResultingState = new DeviceState() { ID = IdConstants.DeviceStateOffId, IsLightweight = true };

                    // The device count replaces the generic one only when it is positive.
                    // SendCount 2 enqueues two PreAction entries, while null or 0 uses
                    // genericSendCount. These entries carry no dim level.
                    if (device.SendCount != null && device.SendCount > 0)
                        sendCount = device.SendCount.Value;

                    for (int i = 0; i < sendCount; i++)
                        BusinessInstances.ExecutionQueue.Enqueue(GetDeviceActionEntryFromAction(offAction, device, loopSrc, eventSrc, ActionType.PreAction, null, metadata));
                }
            }
        }

        #endregion Methods

    }
}

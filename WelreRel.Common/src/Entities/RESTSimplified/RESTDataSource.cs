/*
 * Carries one data source across the REST data-contract boundary: its identity, enabled flag and
 * group, its polling schedule and run times, and two parallel sets of value readings, LastValue*
 * and UsedValue*. Each set has status, extra data, debug text, expiry, two timestamps and a
 * failure flag. Every property is a plain get/set over a private field with no checks, so any
 * value, including a null string, is stored and serialized as given.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;
using System;

namespace WelreRel.Common.Entities.RESTSimplified
{
   /// <summary>
   /// Only the [DataMember] properties form the contract; the backing fields are not marked and are
   /// not serialized. With no Order set, DataContractSerializer writes the members in alphabetical
   /// order of their names, so renaming a property changes both its element name and its position.
   /// The Namespace and Name here fix the wire identity, so clients bound to them break if either
   /// changes.
   /// </summary>
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTDataSource")]
   public sealed class RESTDataSource
   {
      private int id;
      [DataMember] public int ID
      {
         get { return id; }
         set { id = value; }
      }

      private string description;
      [DataMember] public string Description
      {
         get { return description; }
         set { description = value; }
      }

      private bool enabled;
      [DataMember] public bool Enabled
      {
         get { return enabled; }
         set { enabled = value; }
      }

      private string name;
      [DataMember] public string Name
      {
         get { return name; }
         set { name = value; }
      }

      private DateTime lastRun;
      /// <summary>
      /// An unset DateTime member holds DateTime.MinValue and is still serialized, because
      /// EmitDefaultValue is left at its default of true.
      /// </summary>
      [DataMember] public DateTime LastRun
      {
         get { return lastRun; }
         set { lastRun = value; }
      }

      private DateTime nextRun;
      [DataMember] public DateTime NextRun
      {
         get { return nextRun; }
         set { nextRun = value; }
      }

      private TimeSpan pollScheduleValue;
      /// <summary>
      /// PollScheduleValue and PollScheduleRate are independent TimeSpan members, and
      /// PollScheduleType is free text; nothing here ties the type to either of them.
      /// </summary>
      [DataMember] public TimeSpan PollScheduleValue
      {
         get { return pollScheduleValue; }
         set { pollScheduleValue = value; }
      }

      private string pollScheduleType;
      [DataMember] public string PollScheduleType
      {
         get { return pollScheduleType; }
         set { pollScheduleType = value; }
      }

      private TimeSpan pollScheduleRate;
      [DataMember] public TimeSpan PollScheduleRate
      {
         get { return pollScheduleRate; }
         set { pollScheduleRate = value; }
      }

      private string status;
      [DataMember] public string Status
      {
         get { return status; }
         set { status = value; }
      }

      private string engUnit;
      [DataMember] public string EngineeringUnit
      {
         get { return engUnit; }
         set { engUnit = value; }
      }

      private string lastValueStatus;
      [DataMember] public string LastValueStatus
      {
         get { return lastValueStatus; }
         set { lastValueStatus = value; }
      }

      private string lastValueAdditionalData;
      [DataMember] public string LastValueAdditionalData
      {
         get { return lastValueAdditionalData; }
         set { lastValueAdditionalData = value; }
      }

      private string lastValueDebugInfo;
      [DataMember] public string LastValueDebugInfo
      {
         get { return lastValueDebugInfo; }
         set { lastValueDebugInfo = value; }
      }

      private DateTime lastValueExpires;
      [DataMember] public DateTime LastValueExpires
      {
         get { return lastValueExpires; }
         set { lastValueExpires = value; }
      }

      private DateTime lastValueLocalTimestamp;
      [DataMember] public DateTime LastValueLocalTimestamp
      {
         get { return lastValueLocalTimestamp; }
         set { lastValueLocalTimestamp = value; }
      }

      private DateTime lastValueTimestamp;
      [DataMember] public DateTime LastValueTimestamp
      {
         get { return lastValueTimestamp; }
         set { lastValueTimestamp = value; }
      }

      private string lastValue;
      /// <summary>
      /// LastValue is carried as a string whatever the reading's underlying type, so consumers must
      /// parse it themselves.
      /// </summary>
      [DataMember] public string LastValue
      {
         get { return lastValue; }
         set { lastValue = value; }
      }

      private bool lastValueIsFailureValue;
      /// <summary>
      /// The failure flag travels separately from LastValueStatus; the two are set independently
      /// and nothing here keeps them consistent.
      /// </summary>
      [DataMember] public bool LastValueIsFailureValue
      {
         get { return lastValueIsFailureValue; }
         set { lastValueIsFailureValue = value; }
      }

      private string usedValueStatus;
      /// <summary>
      /// The UsedValue* members mirror the LastValue* members field for field but are stored
      /// separately, so setting one group never changes the other.
      /// </summary>
      [DataMember] public string UsedValueStatus
      {
         get { return usedValueStatus; }
         set { usedValueStatus = value; }
      }

      private string usedValueAdditionalData;
      [DataMember] public string UsedValueAdditionalData
      {
         get { return usedValueAdditionalData; }
         set { usedValueAdditionalData = value; }
      }

      private string usedValueDebugInfo;
      [DataMember] public string UsedValueDebugInfo
      {
         get { return usedValueDebugInfo; }
         set { usedValueDebugInfo = value; }
      }

      private DateTime usedValueExpires;
      [DataMember] public DateTime UsedValueExpires
      {
         get { return usedValueExpires; }
         set { usedValueExpires = value; }
      }

      private DateTime usedValueLocalTimestamp;
      [DataMember] public DateTime UsedValueLocalTimestamp
      {
         get { return usedValueLocalTimestamp; }
         set { usedValueLocalTimestamp = value; }
      }

      private DateTime usedValueTimestamp;
      [DataMember] public DateTime UsedValueTimestamp
      {
         get { return usedValueTimestamp; }
         set { usedValueTimestamp = value; }
      }

      private string usedValue;
      [DataMember] public string UsedValue
      {
         get { return usedValue; }
         set { usedValue = value; }
      }

      private bool usedValueIsFailureValue;
      [DataMember] public bool UsedValueIsFailureValue
      {
         get { return usedValueIsFailureValue; }
         set { usedValueIsFailureValue = value; }
      }

      private bool evalMinMax;
      [DataMember] public bool EvalMinMax
      {
         get { return evalMinMax; }
         set { evalMinMax = value; }
      }

      private int groupid;
      /// <summary>
      /// The group is carried inline as GroupID and GroupName rather than as a nested
      /// RESTDataSourceGroup, so the two can disagree if only one is set.
      /// </summary>
      [DataMember] public int GroupID
      {
         get { return groupid; }
         set { groupid = value; }
      }

      private string groupname;
      [DataMember] public string GroupName
      {
         get { return groupname; }
         set { groupname = value; }
      }
   }
}

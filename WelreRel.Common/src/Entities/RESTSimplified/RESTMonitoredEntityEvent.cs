/*
 * Carries one event about a monitored entity over the REST contract: its source, type, timestamp,
 * parameters, raw data, value, protocol, model and the device it concerns. Every property stores
 * whatever it is given.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;
using System;

namespace WelreRel.Common.Entities.RESTSimplified
{
   /// <summary>
   /// This contract namespace ends in 2011/05, unlike the 2010/07 namespace of the sibling types,
   /// so it is a distinct XML namespace on the wire.
   /// </summary>
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2011/05", Name="RESTMonitoredEntityEvent")]
   public sealed class RESTMonitoredEntityEvent
   {
      private int id;
      [DataMember] public int ID
      {
         get { return id; }
         set { id = value; }
      }

      private string src;
      [DataMember] public string Src
      {
         get { return src; }
         set { src = value; }
      }

      private string type;
      [DataMember] public string Type
      {
         get { return type; }
         set { type = value; }
      }

      private DateTime timestamp;
      [DataMember] public DateTime Timestamp
      {
         get { return timestamp; }
         set { timestamp = value; }
      }

      private string parameters;
      [DataMember] public string Parameters
      {
         get { return parameters; }
         set { parameters = value; }
      }

      private string rawdata;
      [DataMember] public string RawData
      {
         get { return rawdata; }
         set { rawdata = value; }
      }

      /// <summary>
      /// The field is named val because a field named value would be hidden by the setter's
      /// implicit value parameter.
      /// </summary>
      private string val;
      [DataMember] public string Value
      {
         get { return val; }
         set { val = value; }
      }

      private string protocol;
      [DataMember] public string Protocol
      {
         get { return protocol; }
         set { protocol = value; }
      }

      private string model;
      [DataMember] public string Model
      {
         get { return model; }
         set { model = value; }
      }

      private Device device;
      /// <summary>
      /// Device is serialized as a nested member, so its type must itself be serializable by
      /// DataContractSerializer.
      /// </summary>
      [DataMember] public Device Device
      {
         get { return device; }
         set { device = value; }
      }
   }
}

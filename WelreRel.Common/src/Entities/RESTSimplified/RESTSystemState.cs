/*
 * Carries one named system state entry with the same shape as RESTSystemSetting, a string Value
 * plus a DataType string. It is a separate contract named RESTSystemState, so the two are not
 * interchangeable on the wire.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;

namespace WelreRel.Common.Entities.RESTSimplified
{
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTSystemState")]
   public sealed class RESTSystemState
   {
      private int id;
      [DataMember] public int ID
      {
         get { return id; }
         set { id = value; }
      }

      private string name;
      [DataMember] public string Name
      {
         get { return name; }
         set { name = value; }
      }

      private string datatype;
      [DataMember] public string DataType
      {
         get { return datatype; }
         set { datatype = value; }
      }

      private string val;
      [DataMember] public string Value
      {
         get { return val; }
         set { val = value; }
      }
   }
}

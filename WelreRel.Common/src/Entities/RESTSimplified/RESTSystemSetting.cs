/*
 * Carries one named system setting whose value is always sent as a string, with DataType naming
 * the type it should be read as. Nothing here converts the value or checks it against that type.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;

namespace WelreRel.Common.Entities.RESTSimplified
{
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTSystemSetting")]
   public sealed class RESTSystemSetting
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

/*
 * Carries a data source group's ID, name and description as a sealed data contract whose three
 * properties are plain get/set wrappers over private fields, with no validation.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;

namespace WelreRel.Common.Entities.RESTSimplified
{
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTDataSourceGroup")]
   public sealed class RESTDataSourceGroup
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

      private string description;
      [DataMember] public string Description
      {
         get { return description; }
         set { description = value; }
      }
   }
}

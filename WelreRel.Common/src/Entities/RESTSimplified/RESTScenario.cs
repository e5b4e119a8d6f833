/*
 * Describes a scenario by ID, abbreviation, name and two flags, Active and Enabled, as a sealed
 * data contract of plain get/set properties.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;

namespace WelreRel.Common.Entities.RESTSimplified
{
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTScenario")]
   public sealed class RESTScenario
   {
      private int id;
      [DataMember] public int ID
      {
         get { return id; }
         set { id = value; }
      }

      private string abbreviation;
      [DataMember] public string Abbreviation
      {
         get { return abbreviation; }
         set { abbreviation = value; }
      }

      private string name;
      [DataMember] public string Name
      {
         get { return name; }
         set { name = value; }
      }

      private bool active;
      /// <summary>
      /// Active and Enabled are separate members, and nothing here derives one from the other, so a
      /// scenario can be enabled but inactive, or the reverse.
      /// </summary>
      [DataMember] public bool Active
      {
         get { return active; }
         set { active = value; }
      }

      private bool enabled;
      [DataMember] public bool Enabled
      {
         get { return enabled; }
         set { enabled = value; }
      }
   }
}

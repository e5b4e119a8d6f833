/*
 * Holds one angle as degrees, minutes, seconds and a direction string, filled from a latitude or a
 * longitude by RESTSunTimesData.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;

namespace WelreRel.Common.REST.Entities.RESTSimplified
{
   /// <summary>
   /// The wire name is RESTCoord, not the class name, and the contract namespace is the Entities
   /// one even though the C# namespace sits under REST.
   /// </summary>
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTCoord")]
   public sealed class RESTCoordinate
   {
      private int deg;
      [DataMember] public int Deg
      {
         get { return deg; }
         set { deg = value; }
      }

      private int min;
      [DataMember] public int Min
      {
         get { return min; }
         set { min = value; }
      }

      private float sec;
      [DataMember] public float Sec
      {
         get { return sec; }
         set { sec = value; }
      }
      
      private string dir;
      [DataMember] public string Dir
      {
         get { return dir; }
         set { dir = value; }
      }

   }
}

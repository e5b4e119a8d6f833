/*
 * Carries one system log line over the REST contract: when it was written, its severity and
 * category as free text, and the message itself.
 */
using System.Runtime.Serialization;
using BitFactory.Logging;
using System;

namespace WelreRel.Common.Entities.RESTSimplified
{
   /// <summary>
   /// This type has no ID member, so entries can only be told apart by their contents; an unset
   /// Date serializes as DateTime.MinValue.
   /// </summary>
   [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTSystemLogEntry")]
   public sealed class RESTSystemLogEntry
   {
      private DateTime date;
      [DataMember] public DateTime Date
      {
         get { return date; }
         set { date = value; }
      }

      private string severity;
      [DataMember] public string Severity
      {
         get { return severity; }
         set { severity = value; }
      }

      private string category;
      [DataMember] public string Category
      {
         get { return category; }
         set { category = value; }
      }

      private string information;
      [DataMember] public string Information
      {
         get { return information; }
         set { information = value; }
      }
   }
}

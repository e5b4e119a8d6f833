using System;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
	/// <summary>
	/// Defines a scheduled scenario to be activated.
	/// </summary>
	[DataContract(Name = "ScheduledScenario", Namespace = "http://WelreRel.Common/Entities/2010/01")]
	public sealed class ScheduledScenario : IdentifiableEntity<int>
	{
		/// <summary>
		/// Gets or sets the scenario to set active when this scheduled scenario starts.
		/// </summary>
		[DataMember(Name = "Scenario", Order = 2, IsRequired = true)]
		public Scenario Scenario { get; set; }
		
		/// <summary>
		/// Gets or sets the scenario which is currently active.
		/// </summary>
		[DataMember(Name = "PreviousScenario", Order = 3, IsRequired = false)]
		public Scenario PreviousScenario { get; set; }
		
		/// <summary>
		/// Gets or sets the scenario which will be active after this scheduled has ended, i.e. the scenario which was active when
		/// this <see cref="ScheduledScenario"/> expired.
		/// </summary>
		[DataMember(Name = "NextScenario", Order = 4, IsRequired = false)]
		public Scenario NextScenario { get; set; }
		
		/// <summary>
		/// Gets or sets when this scheduler started.
		/// </summary>
		[DataMember(Name = "Started", Order = 5, IsRequired = false)]
		public DateTime Started { get; set; }
		
		/// <summary>
		/// Gets or sets when this scheduler ends/ended.
		/// </summary>
		[DataMember(Name = "Ends", Order = 6, IsRequired = false)]
		public DateTime Ends { get; set; }
		
		/// <summary>
		/// Gets a value indicating whether this scheduler has expired.
		/// </summary>
		public bool HasExpired
		{
			// Comparison uses local time, so Ends is expected to hold local time as well. A
			// default Ends of DateTime.MinValue always counts as expired.
			get { return Ends.CompareTo(DateTime.Now) < 0; }
		}
	}
}

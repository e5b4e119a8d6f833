/*
 * Holds a named mode with an integer position; Index is serialized under the contract name SortNo,
 * so data contract payloads carry SortNo, not Index.
 */
using System;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities {
	[DataContract(Name = "DeviceMode", Namespace = "http://WelreRel.Common/Entities/2010/01")]
	public sealed class DeviceMode : IdentifiableEntity<int>, ISortable {
		[DataMember(Name = "Name", Order = 2, IsRequired = true)]
		public string Name { get; set; }
		[DataMember(Name = "SortNo", Order = 3, IsRequired = true)]
		public int Index { get; set; }
	}
}

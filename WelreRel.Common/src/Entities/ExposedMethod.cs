/*
 * Describes a method by name and a list of parameter strings for data contract transfer;
 * BuildParamString formats one entry as type name, "::", parameter name, for example Int32::count.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities {
	[DataContract(Name = "ExposedMethod", Namespace = "http://WelreRel.Common/Entities/2010/01")]
	public sealed class ExposedMethod {
		[DataMember(Name = "Name", Order = 0, IsRequired = true)]
		public string Name { get; set; }
		[DataMember(Name = "Parameters", Order = 1, IsRequired = true)]
		public string[] Parameters { get; set; }

		private const string PARAM_SEPARATOR = "::";

		public static string BuildParamString(Type paramType, string paramName) {
			return paramType.Name + PARAM_SEPARATOR + paramName;
		}
	}
}

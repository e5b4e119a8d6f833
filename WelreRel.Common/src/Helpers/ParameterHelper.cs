/*
 * Converts a parameter container's list to one delimited string and back. GetParametersString
 * joins each parameter's ToString result with the container's ParameterDelimiter, and URL-encodes
 * only when both the caller and the container ask for it. Parse undoes this, splitting on the
 * delimiter and building each entry through the public parameterless constructor of the requested
 * type. The entity classes' clone and conversion methods run both steps back to back to copy
 * parameter lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Helpers {
	public sealed class ParameterHelper {
		public static string GetParametersString(IEntityParameterContainerHolder containerHolder, bool urlEncodedIfContainerRequests) {
			return ParameterHelper.GetParametersString(containerHolder.InternalParamStore, urlEncodedIfContainerRequests);
		}
		public static string GetParametersString(IEntityParameterContainer container, bool urlEncodedIfContainerRequests) {
			System.Text.StringBuilder sb = new System.Text.StringBuilder(container.Parameters.Count * 20); //20 as estimated length
			for (int i = 0; i < container.Parameters.Count; i++) {
				string val = container.Parameters[i].ToString();
				// Null results are skipped, and the delimiter is written only between kept
				// entries, so with a container using && the parameters x and y give "x&&y" with no
				// trailing delimiter.
				if (val != null) {
					if (sb.Length > 0) sb.Append(container.ParameterDelimiter);
					sb.Append(val);
				}
			}
			if (urlEncodedIfContainerRequests && container.UseUrlEncoding) return System.Web.HttpUtility.UrlEncode(sb.ToString());
			else return sb.ToString();
		}
		public static List<EntityParameter> Parse(string parameters, IEntityParameterContainerHolder containerHolder, System.Type parameterType, bool urlDecodeIfContainerRequests) {
			return Parse(parameters, containerHolder.InternalParamStore, parameterType, urlDecodeIfContainerRequests);
		}
		public static List<EntityParameter> Parse(string parameters, IEntityParameterContainer container, System.Type parameterType, bool urlDecodeIfContainerRequests) {
			// The constructor check runs before the null test, so a type without a public
			// parameterless constructor throws even for null input.
			ConstructorInfo constructor = parameterType.GetConstructor(BindingFlags.Public | BindingFlags.Instance, null, CallingConventions.HasThis, new System.Type[] { }, null);
			if (constructor == null) { throw new System.InvalidOperationException(string.Format("Invalid type for creating parameters. Missing constructor. Type: {0}", parameterType.ToString())); }

			if (parameters == null) return new List<EntityParameter>();
			if (urlDecodeIfContainerRequests && container.UseUrlEncoding) parameters = System.Web.HttpUtility.UrlDecode(parameters);

			// Empty entries are dropped, so "a&&&&b" gives two parts and an empty string gives
			// none.
			string[] parts = parameters.Split(new string[] { container.ParameterDelimiter }, System.StringSplitOptions.RemoveEmptyEntries);
			System.Collections.ArrayList params_Result = new System.Collections.ArrayList(parts.Length);
			// A throwaway instance only supplies the name-value delimiter and the null marker for
			// the per-entry parse.
			EntityParameter parameterInstance = (EntityParameter) constructor.Invoke(null);
			for (int i = 0; i < parts.Length; i++) {
				EntityParameter param = Parse(parts[i], container.ParameterDelimiter, parameterInstance.NameValueDelimiter, parameterInstance.NullValueDefinition, parameterType);
				if (param != null) params_Result.Add(param);
			}
			return ((EntityParameter[])params_Result.ToArray(typeof(EntityParameter))).ToList();
		}
		public static EntityParameter Parse(string nameValue, string parameterDelimiter, string nameValueDelimiter, string nullValueDefinition, System.Type parameterType) {
			if (nameValue == null) return null;
			if (nameValue.Contains(parameterDelimiter)) throw new System.ArgumentException(string.Format("Invalid string. String contains a ParameterDelimiter (\"{0}\"). A ParameterDelimiter is not allowed within the string to parse.", parameterDelimiter));

			ConstructorInfo constructor = parameterType.GetConstructor(BindingFlags.Public | BindingFlags.Instance, null, CallingConventions.HasThis, new System.Type[] { }, null);
			if (constructor == null) { throw new System.InvalidOperationException(string.Format("Invalid type for creating parameters. Missing constructor. Type: {0}", parameterType.ToString())); }

			EntityParameter result = (EntityParameter) constructor.Invoke(null);
			if (nameValue.Contains(nameValueDelimiter)) {
				// Splits at the first delimiter only, so with delimiter D the text aDbDc gives
				// name a and value bDc.
				string[] parts = nameValue.Split(new string[] { nameValueDelimiter }, 2, System.StringSplitOptions.None);
				result.Name = parts[0];
				result.Value = (nullValueDefinition.Equals(parts[1]) ? null : parts[1]);
				return result;
			} else if (nameValue.Length > 0) {
				// Text without the name-value delimiter becomes a parameter with that name and
				// whatever value its constructor leaves; empty text gives null, which the caller
				// skips.
				result.Name = nameValue;
				return result;
			}
			return null;
		}
	}
}

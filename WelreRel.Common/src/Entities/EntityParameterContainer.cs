/*
 * Stores a list of name-value parameters, each value kept as a string, and offers typed get and
 * set pairs for int, bool, string, TimeSpan and decimal. Setters turn a null into the parameter's
 * NullValueDefinition and go through SetParameter, which replaces any entry with the same name or
 * appends a new one. Getters look the name up with GetParameter and return the caller's default
 * when it is missing or marked null. They throw when stored text cannot be parsed as the requested
 * type. ParameterHelper reads ParameterDelimiter and UseUrlEncoding from this class when writing
 * or parsing the list as one string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities {
	public sealed class EntityParameterContainer : IEntityParameterContainer {

		private const string PARAMETERCONTAINER__PARAMETER_DELIMITER = "&&";
		/// <summary>
		/// This field is never changed in this class, so UseUrlEncoding stays false and
		/// ParameterHelper neither encodes nor decodes this container's text.
		/// </summary>
		private bool _useUrlEncoding = false;
		private List<EntityParameter> _parameters = new List<EntityParameter>();
		private List<string> _supportedParameters;

		public EntityParameterContainer() : this(new List<string>()){}
		public EntityParameterContainer(List<string> supportedParameters) {
			// The list is kept by reference, not copied; GetSupportedParameters reports a null
			// list as an empty one.
			_supportedParameters = supportedParameters;
		}

		public int? GetIntParamValue(string paramName, int? defaultValue = null) {
			EntityParameter param = GetParameter(paramName);
			if (param == null) return defaultValue;
			if (param.HasNullValue) return defaultValue;

			int i;
			bool success = int.TryParse(param.Value, out i);
			// MethodBase.GetCurrentMethod().Name puts GetIntParamValue into the message; an
			// existing parameter with text such as "abc" throws instead of yielding the default.
			if (!success) { throw new System.ArgumentException(string.Format("Invalid format. {0} is supposed to return an integer but returned {1}.", MethodBase.GetCurrentMethod().Name, param.Value)); }
			return i;
		}
		public void SetIntParamValue(string paramName, int? paramValue) {
			EntityParameter param = new EntityParameter();
			param.Name = paramName;
			param.Value = (paramValue.HasValue ? paramValue.ToString() : param.NullValueDefinition);
			SetParameter(param);
		}

		public bool? GetBoolParamValue(string paramName, bool? defaultValue = null) {
			EntityParameter param = GetParameter(paramName);
			if (param == null) return defaultValue;
			if (param.HasNullValue) return defaultValue;

			bool b;
			bool success = bool.TryParse(param.Value, out b);
			if (!success) { throw new System.ArgumentException(string.Format("Invalid format. {0} is supposed to return a boolean but returned {1}.", MethodBase.GetCurrentMethod().Name, param.Value)); }
			return b;
		}
		public void SetBoolParamValue(string paramName, bool? paramValue) {
			EntityParameter param = new EntityParameter();
			param.Name = paramName;
			param.Value = (paramValue.HasValue ? paramValue.ToString() : param.NullValueDefinition);
			SetParameter(param);
		}

		public string GetStringParamValue(string paramName, string defaultValue = null) {
			EntityParameter param = GetParameter(paramName);
			if (param == null) return defaultValue;
			if (param.HasNullValue) return defaultValue;
			if (param.Value == null) return defaultValue;

			return param.Value;
		}
		public void SetStringParamValue(string paramName, string paramValue) {
			EntityParameter param = new EntityParameter();
			param.Name = paramName;
			param.Value = (paramValue == null ? param.NullValueDefinition : paramValue.ToString());
			SetParameter(param);
		}

		public System.TimeSpan? GetTimeSpanParamValue(string paramName, System.TimeSpan? defaultValue = null) {
			EntityParameter param = GetParameter(paramName);
			if (param == null) return defaultValue;
			if (param.HasNullValue) return defaultValue;
			if (param.Value == null) return defaultValue;

			// Unlike the other getters this uses TimeSpan.Parse, so bad text throws the parser's
			// own exception instead of ArgumentException.
			return System.TimeSpan.Parse(param.Value);
		}
		public void SetTimeSpanParamValue(string paramName, System.TimeSpan? paramValue) {
			EntityParameter param = new EntityParameter();
			param.Name = paramName;
			param.Value = (paramValue.HasValue ? paramValue.ToString() : param.NullValueDefinition);
			SetParameter(param);
		}

		public decimal? GetDecimalParamValue(string paramName, decimal? defaultValue = null) {
			EntityParameter param = GetParameter(paramName);
			if (param == null) return defaultValue;
			if (param.HasNullValue) return defaultValue;

			decimal d;
			bool success = decimal.TryParse(param.Value, out d);
			if (!success) { throw new System.ArgumentException(string.Format("Invalid format. {0} is supposed to return a decimal but returned {1}.", MethodBase.GetCurrentMethod().Name, param.Value)); }
			return d;
		}
		public void SetDecimalParamValue(string paramName, decimal? paramValue) {
			EntityParameter param = new EntityParameter();
			param.Name = paramName;
			param.Value = (paramValue.HasValue ? paramValue.ToString() : param.NullValueDefinition);
			SetParameter(param);
		}

		public List<string> GetSupportedParameters() { return _supportedParameters == null ? new List<string>() : _supportedParameters; }
		public string ParameterDelimiter { get { return PARAMETERCONTAINER__PARAMETER_DELIMITER; } }
		public bool UseUrlEncoding { get { return _useUrlEncoding; } }
		public List<EntityParameter> Parameters {
			get {
				if (_parameters == null) _parameters = new List<EntityParameter>();
				return _parameters;
			}
			set {
				// A null assignment is replaced by an empty list, so Parameters never returns
				// null.
				if (value != null) _parameters = value;
				else _parameters = new List<EntityParameter>();
			}
		}
		public void SetParameter(EntityParameter p) {
			if (p == null) throw new System.ArgumentException("Parameter is null. Can not store parameter.");

			EntityParameter getParam = GetParameter(p.Name);
			// An existing entry first gets the new value, then every entry with that name is
			// replaced by p itself. Callers holding the old object therefore still see the new
			// value, while the list holds p.
			if (getParam != null) { getParam.Value = p.Value; for (int i = 0; i < Parameters.Count; i++) { if (Parameters[i].Name == p.Name) Parameters[i] = p; } }
			else { Parameters.Add(p); }
		}
		public EntityParameter GetParameter(string name) {
			// Names are compared with case-sensitive ordinal string equality, and with duplicate
			// names the first match wins.
			EntityParameter getParam = Parameters.FirstOrDefault(t => t.Name == name);
			return (getParam == null ? null : getParam);
		}
	}
}

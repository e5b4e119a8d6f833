/*
 * Represents a serializable device group with an ID, a name, a description and a parameter store
 * that is created on first use. It offers two clone paths. Parameters reads and writes the list
 * held by InternalParamStore, which is built on first access with an empty supported-parameter
 * list. Both clone methods copy parameters by writing the source's list to a delimited string with
 * ParameterHelper and parsing it back, so the clone gets new EntityParameter objects instead of
 * the source's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities.Abstract;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities {
	[KnownType(typeof(EntityParameter))]
	[DataContract(Name = "DeviceGroup", Namespace = "http://WelreRel.Common/Entities/2010/01")]
	public sealed class DeviceGroup : DescribableEntity<int>, IEntityParameterContainerHolder, ICloneable {
		private static readonly string[] _supportedParameters = new string[0] {  };

		private EntityParameterContainer _internalParameters;

		[DataMember(Name = "Parameters", Order = 4, IsRequired = true)]
		public List<EntityParameter> Parameters {
			get { return InternalParamStore.Parameters; }
			set { InternalParamStore.Parameters = value; }
		}

		/// <summary>
		/// Builds a new group and copies only ID, Name and Description, so any other inherited
		/// fields keep their defaults; ShallowClone, by contrast, copies every field.
		/// </summary>
		object ICloneable.DeepClone() {
			DeviceGroup result = null;
			try {
				result = new DeviceGroup();
				result.ID = this.ID;
				result.Name = this.Name;
				result.Description = this.Description;
			} catch (Exception ex) {
				throw new Exception(string.Format("Memberwise clone failed for device with id {0}.", this.ID), ex);
			}
			try {
				// Parsing against result lets the clone's own fresh container supply the delimiter
				// and the encoding choice. A failure is rewrapped with the group's ID and, if the
				// string can be read again, the parameter string.
				result.Parameters = WelreRel.Common.Helpers.ParameterHelper.Parse(WelreRel.Common.Helpers.ParameterHelper.GetParametersString(this, true), result, typeof(EntityParameter), true);
			} catch (Exception ex) {
				string paramString = "<n/a>";
				try { paramString = WelreRel.Common.Helpers.ParameterHelper.GetParametersString(this, true); } catch { }
				string msg = string.Format("Parameter cloning failed for device group with id {0}. Parameter string is [{1}].", this.ID, paramString);
				throw new Exception(msg, ex);
			}
			return result;
		}
		object ICloneable.ShallowClone() {
			return this.ShallowClone();
		}
		public DeviceGroup DeepClone() {
			return ((ICloneable) this).DeepClone() as DeviceGroup;
		}
		public DeviceGroup ShallowClone() {
			DeviceGroup result = null;
			try {
				// MemberwiseClone shares the container reference; it is cleared so the clone
				// lazily creates its own container.
				result = (DeviceGroup)this.MemberwiseClone();
				// Without this, assigning result.Parameters below would replace the list inside
				// the container both objects point to, and the original's parameters would change
				// too.
				result._internalParameters = null;
			} catch (Exception ex) {
				throw new Exception(string.Format("Memberwise clone failed for device group with id {0}.", this.ID), ex);
			}
			try {
				result.Parameters = WelreRel.Common.Helpers.ParameterHelper.Parse(WelreRel.Common.Helpers.ParameterHelper.GetParametersString(this, true), result, typeof(EntityParameter), true);
			} catch (Exception ex) {
				string paramString = "<n/a>";
				try { paramString = WelreRel.Common.Helpers.ParameterHelper.GetParametersString(this, true); } catch { }
				string msg = string.Format("Parameter cloning failed for device group with id {0}. Parameter string is [{1}].", this.ID, paramString);
				throw new Exception(msg, ex);
			}
			return result;
		}

		public List<string> GetSupportedParameters() { return InternalParamStore.GetSupportedParameters(); }
		public EntityParameterContainer InternalParamStore {
			get {
				if (_internalParameters == null) _internalParameters = new EntityParameterContainer(_supportedParameters.ToList());
				return _internalParameters;
			}
		}
	}
}

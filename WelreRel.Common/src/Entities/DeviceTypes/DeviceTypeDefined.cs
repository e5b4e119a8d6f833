using System;
using System.Linq;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Entities.DeviceTypes.Abstract;

namespace WelreRel.Common.Entities.DeviceTypes
{
    /// <summary>
    /// An abstract device type definition from which concrete devices should be implemented.
    /// </summary>
    public abstract class DeviceTypeDefined : 
        DeviceType, 
        IDeviceTypeDefined
    {
        #region "Fields"
        /// <summary>
        /// Values select the coding scheme; each matches one code handler and its codeData layout.
        /// </summary>
        public enum RegKeyIdentificationType
        {
            House = 0x00,
            HouseAndUnit = 0x01,
            RemoteAndUnit = 0x02,
            Binary = 0x03,
            BinarySpecified = 0x04,
            SystemBinaryAndDimMode = 0x05,
            Unit = 0x06
        };

        /// <summary>
        /// Specifies how the registry keys of the device are identified.
        /// </summary>
        abstract public RegKeyIdentificationType RegKeyIdentification { get; }

        /// <summary>
        /// Specifies how many registry keys that are to be handled.
        /// </summary>
        abstract public int RegKeyCount { get; }

        /// <summary>
        /// Initializes the device's delegates.
        /// </summary>
        protected abstract void InitDelegates();

        /// <summary>
        /// Gets the device's delegate that calculates the device code from codedata.
        /// </summary>
        protected GetDeviceCodeDelegate<IDeviceTypeDefined> DeviceCodeDelegate = null;
        #endregion

        #region "Constructors"
        /// <summary>
        /// Default constructor, which initializes the device's delegates.
        /// </summary>
        public DeviceTypeDefined()
            : base()
        {
            // Initialize delegates (implemented by concrete device classes)
            InitDelegates();
        }
        #endregion

        #region "Methods"
        /// <summary>
        /// Gets device code from codedata. This method is also referenced by any inheriting devices 
        /// as requried (such as for high-level device wrapper classes like IkeaSelfLearning).
        /// </summary>
        /// <param name="codeData"></param>
        /// <returns></returns>
        public virtual string GetDeviceCode(params String[] codeData)
        {
            // DeviceCodeDelegate must be set by InitDelegates; otherwise this throws
            // NullReferenceException.
            return DeviceCodeDelegate.Invoke(this, codeData, ParamSeparator);
        }

        /// <summary>
        /// Sets the device's device code.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="codeData"></param>
        /// <returns></returns>
        public void SetDeviceCode(Device d, String[] codeData)
        {
            // Exceptions from the handler propagate and the device code is left unchanged.
            d.DeviceCode = this.GetDeviceCode(codeData);
        }

        /// <summary>
        /// Determines whether the device code for a device is valid.
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public bool ValidateDeviceCode(Device d)
        {
            // A null device is rejected before the abstract string overload runs.
            if (d == null) throw new ArgumentException("Device is null.");
            return this.ValidateDeviceCode(d.DeviceCode);
        }

        /// <summary>
        /// Gets the device code parts.
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public string[] GetDeviceCodeParts(Device d)
        {
            if (d == null) throw new ArgumentException("Device is null.");
            return this.GetDeviceCodeParts(d.DeviceCode);
        }

        /// <summary>
        /// Casts the type to a device type.
        /// </summary>
        /// <returns></returns>
        public DeviceType ToDeviceType()
        {
            // Builds a plain DeviceType so the result carries none of the subclass's behaviour.
            DeviceType dt = new DeviceType();
            dt.Protocol = this.Protocol;
            dt.Name = this.Name;
            dt.Model = this.Model;
            dt.Manufacturer = this.Manufacturer;
            dt.IsLightweight = this.IsLightweight;
            dt.ID = this.ID;
            dt.Category = this.Category;

            // Supporting dtwares handling of parameter type assignments
            try
            {
                // Parameters are reparsed with this object as the owner, not the new dt.
                dt.Parameters =
                    Helpers.ParameterHelper.Parse(Helpers.ParameterHelper.GetParametersString(this, true), this, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                String parameterString = "<n/a>";
                try
                {
                    parameterString = Helpers.ParameterHelper.GetParametersString(this, true);
                }
                catch { }
                String msg = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", ID, parameterString);
                throw new Exception(msg, ex);
            }
            return dt;
        }
        #endregion

        #region "Abstract members"
        /// <summary>
        /// Determines whether a deviceCode is valid.
        /// </summary>
        /// <param name="deviceCode">The device code that is to be checked.</param>
        /// <returns>True if the device code is valid; otherwise false.</returns>
        public abstract bool ValidateDeviceCode(string deviceCode);

        /// <summary>
        /// Gets device code parts for a device code string.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public abstract string[] GetDeviceCodeParts(string s);

        #endregion

        #region "IDeviceParameters implementation"
        /// <summary>
        /// Gets a separator for parameters.
        /// </summary>
        public virtual char ParamSeparator { get { return ':'; } }
        #endregion
    }
}

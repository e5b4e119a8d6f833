using System;

using BitFactory.Logging;

using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;

namespace WelreRel.Common.Entities.DeviceTypes
{
    /// <summary>
    /// Represents a HastaSiemens device with self learning enabled.
    /// </summary>
    public sealed class HastaSelfLearning : DeviceTypeDefined, IRemoteAndUnitFocusedDeviceType
    {
        #region Members

        /// <summary>
        /// Gets the device code identification type.
        /// </summary>
        public override RegKeyIdentificationType RegKeyIdentification
        {
            // Codes for this type consist of a remote part and a unit part, matching RegKeyCount
            // of 2.
            get { return RegKeyIdentificationType.RemoteAndUnit; }
        }


        /// <summary>
        /// Gets the total count of regkeys.
        /// </summary>
        public override int RegKeyCount
        {
            get { return 2; }
        }


        /// <summary>
        /// Gets the min value of the remote code.
        /// </summary>
        public int MinRemoteCode
        {
            get { return 1; }
        }

        /// <summary>
        /// Gets the max value of the remote code.
        /// </summary>
        public int MaxRemoteCode
        {
            // Remote codes range from 1 to 67108863, that is 26 bits.
            get { return 0x3FFFFFF; }
        }

        /// <summary>
        /// Gets the min value for the unit code.
        /// </summary>
        public int MinUnitCode
        {
            get { return 1; }
        }

        /// <summary>
        /// Gets the max value for the unit code.
        /// </summary>
        public int MaxUnitCode
        {
            // Unit codes range from 1 to 16.
            get { return 0x10; }
        }

        #endregion

        #region Methods

        protected override void InitDelegates()
        {
            // Device codes for this type are built by the shared remote-and-unit handler.
            DeviceCodeDelegate = RemoteAndUnitCodeHandler.GetDeviceCode;
        }

        /// <summary>
        /// Splits the device code into its components.
        /// </summary>
        /// <param name="deviceCode">The device code.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public override string[] GetDeviceCodeParts(string deviceCode)
        {
            // Null is rejected, while an empty code is treated as having no parts.
            if (deviceCode == null)
                throw new ArgumentException("Device code for device is null.");

            if (deviceCode.Length == 0)
                return new string[0];

            // This method does not check the part count or ranges; ValidateDeviceCode does that.
            string[] parts = deviceCode.Split(ParamSeparator);

            return parts;
        }

        /// <summary>
        /// Determines wether the passed device code is valid or not.
        /// </summary>
        /// <param name="deviceCode">The device code to determine the validation of.</param>
        /// <returns></returns>
        public override bool ValidateDeviceCode(string deviceCode)
        {
            if (String.IsNullOrEmpty(deviceCode))
                return false;

            // A valid code has exactly two parts, remote then unit, for example remote 1234 and
            // unit 3 joined by ParamSeparator.
            string[] codeParts = deviceCode.Split(ParamSeparator);
            if (codeParts.Length != 2)
                return false;

            string remote = codeParts[0];
            string unit = codeParts[1];

            int remoteInt;
            int unitInt;

            // Parsing uses the current culture; a part that fails to parse or falls outside its
            // range makes the code invalid rather than throwing.
            bool success = Int32.TryParse(remote, out remoteInt);
            if (!success)
                return false;

            if (remoteInt < MinRemoteCode || remoteInt > MaxRemoteCode)
                return false;

            success = Int32.TryParse(unit, out unitInt);
            if (!success)
                return false;

            if (unitInt < MinUnitCode || unitInt > MaxUnitCode)
                return false;


            return true;
        }

        /// <summary>
        /// Creates from deep clone from a <see cref="DeviceType"/>.
        /// </summary>
        /// <param name="d">The source.</param>
        /// <returns></returns>
        public static HastaSelfLearning FromDeviceType(DeviceType d)
        {
            HastaSelfLearning newinstance = new HastaSelfLearning();

            newinstance.Category =
                d.Category;

            newinstance.ID =
                d.ID;

            newinstance.IsLightweight =
                d.IsLightweight;

            newinstance.Model =
                d.Model;

            newinstance.Protocol =
                d.Protocol;

            newinstance.Name =
                d.Name;

            // Parameters are copied by writing them to a string and parsing that string back with
            // the new instance as owner, so the clone gets its own parameter objects.
            try
            {
                newinstance.Parameters =
                    Helpers.ParameterHelper.Parse(
                        Helpers.ParameterHelper.GetParametersString(d, true), newinstance, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                // A failure while rebuilding the string for the message is ignored, so the
                // original parse error is the one reported.
                string paramString = "<n/a>";
                try
                {
                    paramString = Helpers.ParameterHelper.GetParametersString(d, true);
                }
                catch { }

                string msg = System.String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID, paramString);

                throw new Exception(msg, ex);
            }

            return newinstance;
        }

        #endregion
    }
}

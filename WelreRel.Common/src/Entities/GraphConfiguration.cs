using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// A graph configuration.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "GraphConfiguration", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class GraphConfiguration : DescribableEntity<int>
    {
        #region Members

        /// <summary>
        /// Minimum and maximum are optional; null means no bound is set.
        /// </summary>
        private double? _minValue;
        /// <summary>
        /// Gets or sets the minimum value.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, Name = "MinValue")]
        public double? MinValue
        {
            get { return _minValue; }
            set { _minValue = value; }
        }

        private double? _maxValue;
        /// <summary>
        /// Gets or sets the maximum value.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, Name = "MaxValue")]
        public double? MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }

        /// <summary>
        /// Serialized independently of MinValue and MaxValue; this class does not make either
        /// setting override the other.
        /// </summary>
        private bool _autoScale;
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="GraphConfiguration"/> is auto scale.
        /// </summary>
        /// <value><c>true</c> if auto scale; otherwise, <c>false</c>.</value>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, Name = "AutoScale")]
        public bool AutoScale
        {
            get { return _autoScale; }
            set { _autoScale = value; }
        }

        /// <summary>
        /// May be null, since the member is not required when deserializing.
        /// </summary>
        private DataLimitation _limitation;
        /// <summary>
        ///  Gets or sets the storage limitation
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, Name = "Limitation")]
        public DataLimitation Limitation
        {
            get { return _limitation; }
            set { _limitation = value; }
        }

        #endregion
    }
}

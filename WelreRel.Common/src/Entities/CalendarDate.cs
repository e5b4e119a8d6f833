/*
 * Data-contract record that pairs a date with a TypeOfDay under an int identity; when
 * deserialized, TypeOfDay must be present, while Date may be left out.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    [DataContract(Name = "CalendarDate", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public sealed class CalendarDate : IdentifiableEntity<int>
    {
        #region Properties
        [DataMember(IsRequired = false, Name = "Date", Order=2)]
        public System.DateTime Date
        {
            get { return _Date; }
            set { _Date = value; }
        } private System.DateTime _Date;

        [DataMember(IsRequired = true, Name = "TypeOfDay", Order=3)]
        public TypeOfDay TypeOfDay
        {
            get { return _TypeOfDay; }
            set { _TypeOfDay = value; }
        } private TypeOfDay _TypeOfDay;

        /// <summary>
        /// This always reports false and throws away any assigned value, so a CalendarDate can
        /// never be marked lightweight.
        /// </summary>
        public override bool IsLightweight
        {
            get  //$CodeCoverageIgnore$
            {
                return false;
            }
            set  //$CodeCoverageIgnore$
            {
            }
        }
        #endregion
    }
}

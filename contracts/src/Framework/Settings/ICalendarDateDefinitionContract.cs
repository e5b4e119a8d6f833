/*
 * WCF service contract with two sides. Calendar date definitions are listed, saved and deleted by
 * id. Concrete calendar dates are asked for over a from–to time period.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Settings
{
    /// <summary>
    /// Calendar dates and their definitions.
    /// </summary>
    [ServiceContract]
    public interface ICalendarDateDefinitionContract
    {
        [OperationContract]
        CalendarDate[] GetCalendarDatesByTimePeriod(DateTime from, DateTime to);

        [OperationContract]
        bool DeleteCalendarDateDefinitionById(int id);

        [OperationContract]
        CalendarDateDefinition[] GetCalendarDateDefinitions();

        /// <summary>
        /// A definition may leave Month unset. The business-layer test saves one with only Day and
        /// reads back a null Month.
        /// </summary>
        [OperationContract]
        int SaveCalendarDateDefinition(CalendarDateDefinition c);
    }
}

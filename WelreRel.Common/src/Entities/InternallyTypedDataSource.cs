/*
 * Base class for data sources that expose their own settings as typed properties.
 * GetGenericDataSource turns one of them back into a plain DataSource that holds the shared
 * fields.
 */
namespace WelreRel.Common.Entities
{
    public abstract class InternallyTypedDataSource : DataSource
    {
        public DataSource GetGenericDataSource()
        {
            // Only the properties listed here are carried over. Others, such as LastValue, Group,
            // Polling, GraphConfigurations and the storage settings, keep their defaults. The
            // nested InternalParamStore initializer sets Parameters on the new object's own
            // container, so typed settings such as StationID travel along inside that list.
            return new DataSource()
                       {
                           Address = Address,
                           Description = Description,
                           Enabled = Enabled,
                           EngineeringUnit = EngineeringUnit,
                           ExpirationLimit = ExpirationLimit,
                           ID = ID,
                           ValueStringMappings = this.ValueStringMappings,
                           InternalParamStore = { Parameters = InternalParamStore.Parameters },
                           LastRun = LastRun,
                           MaxValue = MaxValue,
                           MinValue = MinValue,
                           Name = Name,
                           NextRun = NextRun,
                           PollScheduleValue = PollScheduleValue,
                           PollScheduleType = PollScheduleType,
                           PollScheduleRate = PollScheduleRate,
                           SourceType = SourceType,
                           Status = Status,
                           TypeName = TypeName
                       };
        }
    }
}

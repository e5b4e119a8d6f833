/*
 * Reports whether it handles a data source and address, and returns collected data for an address.
 */
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors
{
	public interface ICollectorOverrider
	{
		bool EligableForOverride(DataSource ds, System.Uri address);
		CollectorResult GetDataFromSource(System.Uri address);
	}
}

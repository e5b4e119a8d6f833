using WelreRel.Server.DataAccess.Maintenance;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Exposes access methods for maintenance within the data layer.
    /// </summary>
    public sealed class MaintenanceAccess
    {
		/// <summary>
		/// Perform shrink of database. Only implemented for SQL Server Compact Edition.
		/// </summary>
        public void Shrink()
        {
            // A new data-layer Maintenance object is created for each call, so no state is kept
            // between shrinks.
            new Maintenance().Shrink();
        }
    }
}

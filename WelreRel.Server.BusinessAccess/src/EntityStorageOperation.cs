/*
 * Whether an entity is being stored as new or as an update.
 */
namespace WelreRel.Server.BusinessAccess
{
	public enum EntityStorageOperation
	{
		New,
		Update
	}
}

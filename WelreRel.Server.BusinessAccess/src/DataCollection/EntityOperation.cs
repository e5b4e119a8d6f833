namespace WelreRel.Server.BusinessAccess.DataCollection
{
	/// <summary>
	/// What a save or delete did to an entity; its name is written to the entity log as the
	/// operation, the same words the other access classes write.
	/// </summary>
	public enum EntityOperation
	{
		Add,
		Update,
		UpdatePartly,
		Delete
	}
}

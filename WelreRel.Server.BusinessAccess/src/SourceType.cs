/*
 * Kinds of source: internal, REST, framework, plugin, or wrapper.
 */
namespace WelreRel.Server.BusinessAccess
{
	public enum SourceType
	{
		Internal,
		REST,
		Framework,
		Plugin,
		Wrapper
	}
}

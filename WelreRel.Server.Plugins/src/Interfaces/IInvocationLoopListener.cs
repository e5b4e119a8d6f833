/*
 * One callback with no arguments and no return value.
 */
namespace WelreRel.Server.Plugins.Interfaces
{
	public interface IInvocationLoopListener
	{
		void OnLoop();
	}
}

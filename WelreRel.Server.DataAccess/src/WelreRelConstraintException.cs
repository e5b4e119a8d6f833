/*
 * Exception type that carries a message and, optionally, the exception that caused it.
 */
namespace WelreRel.Server.DataAccess {
	public class WelreRelConstraintException : System.Exception {

		public WelreRelConstraintException(string msg) : base(msg) { }
		/// <summary>
		/// The base constructor exposes the causing exception through InnerException.
		/// </summary>
		public WelreRelConstraintException(string msg, System.Exception innerException) : base(msg, innerException) {}
	}
}

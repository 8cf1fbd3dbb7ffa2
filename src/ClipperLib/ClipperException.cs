/*
 * Exception type for ClipperLib errors that carries only a message string.
 */
namespace ClipperLib
{
	internal class ClipperException : System.Exception
	{
		public ClipperException(string description) : base(description)
		{
		}
	}
}

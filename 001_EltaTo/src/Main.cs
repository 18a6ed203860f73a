/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace EltaTo
{
	public class Main
	{
		public Main ()
		{
		}
	}
}

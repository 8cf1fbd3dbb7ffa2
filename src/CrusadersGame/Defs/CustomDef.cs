/*
 * Declares an empty class that has no fields or methods.
 */
namespace CrusadersGame.Defs
{
	public class CustomDef
	{


	}

}

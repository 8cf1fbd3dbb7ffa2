/*
 * Shop dialog variant that passes the parent clip to ShopDialog and adds nothing else.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using CrusadersGame.User;
using UnityGameEngine;

namespace CrusadersGame.Dialogs
{
	public class ShopDialogFullScreen:ShopDialog
	{
		
			public ShopDialogFullScreen(Drawable parentClip):base(parentClip)
		{
		}
		
	}
}

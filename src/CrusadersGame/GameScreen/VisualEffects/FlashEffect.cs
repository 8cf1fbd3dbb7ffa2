using UnityEngine;
using UnityGameEngine.Display.LiveEffects;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// Turns its target white while it is attached: saturation to 0 and value raised to full.
	/// </summary>
	public class FlashEffect : BasicTintEffect
	{
		public FlashEffect()
		{
			HSVPostMultProperty.Value = new Vector3(1, 0, 1);
			HSVPostAddProperty.Value = new Vector3(0, 0, 1);
		}
	}
}

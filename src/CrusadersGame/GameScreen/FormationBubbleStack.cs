/*
 * Defines what every stack of formation effect indicators must offer: adding one indicator,
 * removing one, or removing all of them.
 */
namespace CrusadersGame.GameScreen
{
	using CrusadersGame.Defs;
	using CrusadersGame.FormationEffectIndicators;
	using UnityGameEngine.Display;

	public abstract class FormationBubbleStack : Drawable
	{
		public abstract void AddBubble(FormationSlotEffectIndicator bubble);

		public abstract void RemoveBubble(FormationSlotEffectIndicator bubble);

		public abstract void Clear();
	}
}

using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// Stars circling over the hero's head while the effect lasts. A benched hero shows nothing.
	/// </summary>
	public class EffectStars : EffectKeyVisual
	{
		private Drawable stars = new Drawable("EffectStars");

		public override void Start(Hero hero)
		{
			if (!hero.Benched)
			{
				stars.MouseEnabled = false;
				stars.Y = -hero.Def.EyeHeight;
				stars.gotoAndPlay(0, Drawable.PlayMode.Forwards);
				hero.Slot.HeroExtrasOver.addChild(stars);
			}
		}

		public override void Stop()
		{
			stars.RemoveFromParent();
		}
	}
}

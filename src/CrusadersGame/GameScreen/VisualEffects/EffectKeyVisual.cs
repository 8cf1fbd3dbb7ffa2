/*
 * Base for hero visuals: Start attaches the visual to a hero, and Stop undoes it.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	public abstract class EffectKeyVisual
	{
		public abstract void Start(Hero hero);
		public abstract void Stop();
	}
}

/*
 * Counts ShouldActivate calls and returns true on each every-th one, resetting to zero; with every
 * set to 3 the calls go false, false, true, repeating.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	public class EveryAttackHandler : ActiveEffectKeyHandler
	{
		private int every;
		private int counter;
		
		public void Init(int every)
		{
			this.every = every;
		}
		
		public bool ShouldActivate()
		{
			counter++;
			if (counter >= every)
			{
				counter = 0;
				return true;
			}
			return false;
		}
		
		protected override void AddEffect()
		{
		}
		
		protected override void RemoveEffect()
		{
		}
	}
}

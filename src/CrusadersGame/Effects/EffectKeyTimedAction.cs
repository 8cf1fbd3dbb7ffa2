/*
 * Abstract base for game actions bound to an effect key that react to amount changes and run
 * against the controller; Priority can be set only inside the assembly.
 */
using CrusadersGame.Actions;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
    public abstract class EffectKeyTimedAction : GameAction
    {
        public abstract void AmountChanged(double amount);
		public abstract bool Execute(CrusadersGameController controller);

        public bool Active
        {
            get;
            set;
        }

        public int Priority
        {
            get;
            internal set;
        }

		public virtual void StaticPostAllTimerExecutions(CrusadersGameController controller)
		{
		}
    }
}

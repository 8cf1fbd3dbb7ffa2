using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.User;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.Familiars
{
    /*
     * This class is the base for all Familiar units 
     * objects of this class will get added to various slots ie. the clicking area, the ultimates bar, or hidden
     * And will provide the functionality to perform various tasks specific to the type of slot assigned
     */ 
    public class Familiar : Drawable
    {
        private FamiliarDef def;

		// The 'drawable' of the familiar
		Drawable familiarGraphic = new Drawable();

		// The timer that makes sure clicks are staggered
		SimpleTimer clickTimer = new SimpleTimer();

		private bool clicking = false;

        public Familiar()
        {
			addChild(familiarGraphic);
			familiarGraphic.ScaleX = 1;
			familiarGraphic.ScaleY = 1;

			clicking = false;

			familiarGraphic.gotoAndPlay(1, Drawable.PlayMode.Forwards);
        }

        public FamiliarDef Def 
        {
            get { return def;  }
        }

        public bool Clicking
        {
            get { return clicking; }
        }
        
        
		// Use this when you just want to init the displayobject
		// when you want to assign the familiar to its first slot, use FamiliarDisplay.MatchFamiliarToSlot
		public void Init(FamiliarDef def)
		{
			// A null def leaves the previously loaded graphic in place.
			this.def = def;
			if (def != null)
			{
				familiarGraphic.LoadFromGraphicID(def.GraphicID, -1, -1);
			}
		}

		// Call this when the actual graphic click should perform
		// like when the user pushes the button
		public void Click()
		{
            // With flashing effects disabled no animation plays, so a 1.5 second timer stands in
            // for the animation end and clears Clicking the same way.
            if (UserOptions.DisableFlashingEffects)
            {
                clicking = true;
                clickTimer.Start(1.5f, Idle, false);
            }
            else
            {
                // StopAtEnd plus AnimationCompleted make the one-shot sequence 1 finish once and
                // then hand back to the idle loop on sequence 0.
                clicking = true;
                familiarGraphic.StopAtEnd = true;
                familiarGraphic.SetSequence(1, 0, false);
                familiarGraphic.gotoAndPlay(1, Drawable.PlayMode.Forwards);
                familiarGraphic.AnimationCompleted = Idle;
            }
		}

		// This gets called when the button graphic is done its animation
		public void Idle()
		{
			clicking = false;

			familiarGraphic.StopAtEnd = false;
			familiarGraphic.SetSequence(0, 0, false);
			familiarGraphic.gotoAndPlay(1, Drawable.PlayMode.Forwards);
		}

		/// <summary>
		/// Matches the AnimationCompleted callback signature so Click can hook Idle directly.
		/// </summary>
		public void Idle(Drawable graphic)
		{
			Idle();
		}


    }
}

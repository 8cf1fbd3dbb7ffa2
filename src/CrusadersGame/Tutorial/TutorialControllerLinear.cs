/*
 * Runs tutorial states strictly in list order. On startup it skips past states whose skip or done
 * conditions already hold, replaying the option changes of the completed ones. It then activates
 * the first unfinished state, and each time a state finishes it moves to the state with the next
 * Index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;


namespace CrusadersGame.Tutorial
{
	public class TutorialControllerLinear : TutorialController 
	{
		public TutorialControllerLinear ( GameScreen.CrusadersGameController controller ) : base ( controller )
		{
		}

		/// <summary>
		/// Returns true only when an unfinished state was activated; false means every state was
		/// skipped or already done.
		/// </summary>
		protected override bool InitialStateSetup()
		{
			if ( controller.UserData.IsNewGame )
			{
				this.conditionTimePassed = 0f;
				this.tutorialDialogClosed = false;
				this.blockerClicked = false;
			}
			else
			{
				// For a loaded game the timer, dialog and blocker values start as if long elapsed,
				// closed and clicked, rather than fresh as for a new game.
				this.conditionTimePassed = 999999f;
				this.tutorialDialogClosed = true;
				this.blockerClicked = true;
			}

			HashSet<string> additionalOptions = new HashSet<string>();

			foreach ( TutorialStateDef state in this.states )
			{
				if ( state.SkipConditions != null && this.CheckConditions( state.SkipConditions, null ) ) continue;

				bool stateConditionsWereDone = this.CheckConditions( state.DoneConditions, state.StickyCompletedDoneConditions );

				if ( state.OnStickyDoneConditionsChanged != null ) state.OnStickyDoneConditionsChanged();

				if ( !stateConditionsWereDone )
				{
					// We found a state not done, so we're going to run this. But before, run all options changes required by future states.
					this.active = true;
					foreach ( string option in additionalOptions ) this.AddOption( option );
					this.SetTutorialState( state );
					return true;
				}
				else 
				{
					// Adds run before removes, so an option that a finished state both adds and
					// removes ends up absent. Options still in the set are applied just before the
					// found state starts.
					additionalOptions.AddRange( state.AddOptions );
					additionalOptions.RemoveRange( state.RemoveOptions );
					additionalOptions.RemoveRange( state.RemoveAfterOptions );
				}
			}

			return false;
		}

		protected override void StateFinished( TutorialStateDef activeState )
		{
			// Relies on Index equalling the state's position in states; after the last state the
			// tutorial ends.
			if ( activeState.Index + 1 < states.Count )
			{
				this.SetTutorialState( states[ activeState.Index + 1 ] );			
			}
			else
			{
				this.TutorialFinished( true );
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace CrusadersGame.Tutorial
{
	/// <summary>
	/// Runs states as independent tips. Each starts when its own start conditions hold, and
	/// completion is remembered per state name.
	/// </summary>
	public class TutorialControllerProTipStyle : TutorialController 
	{
		private List< TutorialStateDef > incompleteStates = new List< TutorialStateDef >();
		private Dictionary< TutorialStateDef, List< TutorialController.TutorialConditionToken > > listenersByState = new Dictionary< TutorialStateDef, List< TutorialController.TutorialConditionToken > >();
		private bool hasIncompleteStateStartListeners = false;

		public TutorialControllerProTipStyle ( GameScreen.CrusadersGameController controller ) : base ( controller )
		{
			// Start conditions are checked in CheckIncompleteStateShouldActivate rather than on
			// each SetTutorialState.
			this.checkStartConditionsOnSetTutorialState = false;
		}

		public override void Init ( List< TutorialStateDef > states )
		{
			base.Init ( states );

			foreach ( TutorialStateDef state in states )
			{
				// Restores saved completion and raises the "tutorial_complete_" flag, so other
				// states' conditions can see tips finished in earlier sessions.
				state.CompletedAsProTipStyle = this.controller.UserData.CompletedProtipTutorialStates.Contains( state.Name );
				if ( state.CompletedAsProTipStyle && state.Name != null && state.Name != string.Empty ) 
				{
					controller.TutorialEvents.AddTutorialFlag( "tutorial_complete_" + state.Name );
				}
			}
		}

		public override void CancelTutorial()
		{
			this.hasIncompleteStateStartListeners = false;
			this.listenersByState.Clear();

			base.CancelTutorial();
		}

		protected override bool InitialStateSetup()
		{
			this.conditionTimePassed = 0f;
			this.tutorialDialogClosed = false;
			this.blockerClicked = false;			
			this.SetupIncompleteStates();
			// We did nothing, so inform the controller that this didn't run
			if ( this.incompleteStates.Count == 0 ) return false;
			this.CheckIncompleteStateShouldActivate();
			return true;
		}

		protected override bool? GetStartingConditionValue( string conditionName )
		{
			switch ( conditionName )
			{
				case "wait":
				case "click_to_close":
				case "tutorial_closed":				
					// These conditions never start satisfied for a tip, whatever the base
					// controller would report.
					return false;
				default:
					return base.GetStartingConditionValue( conditionName );
			}
		}

		private void CheckIncompleteStateShouldActivate()
		{
			TutorialStateDef stateToStart = null;
			for ( int i = 0; i < this.incompleteStates.Count; i++ )
			{
				TutorialStateDef state = this.incompleteStates[ i ];

				if ( state.SkipConditions != null && this.CheckConditions( state.SkipConditions, null ) )
				{
					this.MarkComplete( state );
					// MarkComplete removed this state from incompleteStates, so step back to avoid
					// skipping the state that shifted into slot i.
					i--;
				}
				else if ( state.StartConditions != null && this.CheckConditions( state.StartConditions, null ) )
				{
					// Read PreSkipConditions comment below about why we need to check this here.
					if ( state.PreSkipConditions == null || !this.CheckConditions( state.PreSkipConditions, null ) )
					{
						this.ClearInternalConditionFlags();
						if ( state.DoneConditions != null && this.CheckConditions( state.DoneConditions, null ) )
						{
							if ( state.CompletedWhenDone )
							{
								this.MarkComplete( state );
								// Same index correction as above, needed only because MarkComplete
								// shrank the list.
								i--;
							}
							// The redirect applies even when CompletedWhenDone is false. If no
							// state has that name, scanning continues.
							if ( state.ProtipAlwaysGotoStateWhenDone != null )
							{
								// This case should mean the done conditions were satisfied because we loaded into the
								// state, so it was marked complete (maybe above). Go to the redirect state now.
								stateToStart = this.states.FirstOrDefault( s => s.Name == state.ProtipAlwaysGotoStateWhenDone );
								// Stop here, so we don't risk activating out of order (activate second state AFTER first).
								// This state should be guaranteed complete now so it'll be skipped next time anyways.
								if ( stateToStart != null ) break;
							}
						}
						else
						{
							stateToStart = state;
							break;
						}
					}
				}
			}

			if ( stateToStart == null )
			{
				this.activeState = null;

				// No States to start, so set up the state start listeners! These will be the same as one of the other state's
				// conditions, needed to set this controller's active to true.
				if ( this.hasIncompleteStateStartListeners == false )
				{
					this.hasIncompleteStateStartListeners = true;
					foreach ( TutorialStateDef state in incompleteStates )
					{
						if ( state.StartConditions != null )
						{
							// PreSkipConditions means we're going to skip the state if these conditions are met, so there's no
							// need to wait for StartConditions to start it, so we don't do anything.
							if ( state.PreSkipConditions == null || !this.CheckConditions( state.PreSkipConditions, null ) )
							{
								List< TutorialStateDef.NameAndParams  > conditions = new List< TutorialStateDef.NameAndParams >();
								state.StartConditions.GetAllConditions( conditions );
								// Replaces any earlier listener list for this state.
								this.listenersByState[ state ] = this.SetupConditionListeners( conditions );
							}
						}
					}
				}
			}
			else
			{
				// Clean up the state start listeners since we've got a state to run.
				this.hasIncompleteStateStartListeners = false;
				this.listenersByState.Clear();

				this.SetTutorialState( stateToStart );
			}
		}

		private void SetupIncompleteStates()
		{
			incompleteStates.Clear();
			// Twitch Plays and console builds never queue tips, so InitialStateSetup returns false
			// there.
			if ( !GameSettings.IsTwitchPlays && !GameSettings.IsConsole )
			{
				// Sorted by Index so that when several tips could start, the earliest in the
				// script wins.
				incompleteStates.AddRange( states.Where( s => !s.CompletedAsProTipStyle ).OrderBy( s => s.Index ) );
			}
		}

		/// <summary>
		/// A listened condition fired while no tip is running; rescan so its tip can start.
		/// </summary>
		protected override void ConditionDoneNoActiveState()
		{
			this.CheckIncompleteStateShouldActivate();
		}

		protected override void StateFinished( TutorialStateDef activeState )
		{
			if ( activeState.CompletedWhenDone )
			{
				MarkComplete( activeState );
			}
			else if ( activeState.SkipConditions != null && this.CheckConditions( activeState.SkipConditions, null ) )
			{
				MarkComplete( activeState );
			}

			TutorialStateDef nextState = null;

			// Check if the state being ended has a state we should go to, which would be redirecting from here to
			// a different one.
			if ( activeState.ProtipGotoStateWhenDone != null )
			{
				nextState = states.FirstOrDefault( s => s.Name == activeState.ProtipGotoStateWhenDone );
			}

			// If we haven't started a state to go to, but have an "always" state to go to, use it
			if ( nextState == null && activeState.ProtipAlwaysGotoStateWhenDone != null )
			{
				nextState = states.FirstOrDefault( s => s.Name == activeState.ProtipAlwaysGotoStateWhenDone );
			}

			// Handle close button
			if ( this.tutorialDialogClosed && activeState.ShowCloseButton && !activeState.ContinueOnCloseButton )
			{
				if ( activeState.QuitEarlyActions != null ) this.RunActions( activeState.QuitEarlyActions );
				nextState = null;
			}

			// DO it!
			if ( nextState != null )
			{
				this.hasIncompleteStateStartListeners = false;
				this.listenersByState.Clear();
				this.SetTutorialState( nextState );
			}
			else
			{
				this.CheckIncompleteStateShouldActivate();
			}
		}

		protected void MarkComplete( TutorialStateDef state )
		{
			state.CompletedAsProTipStyle = true;
			// Without SaveComplete the state is complete only for this session; Init treats it as
			// incomplete on the next load.
			if ( state.SaveComplete )
			{
				controller.UserData.CompletedProtipTutorialStates.Add( state.Name );
			}
			incompleteStates.Remove( state );
			if ( state.Name != null && state.Name != string.Empty ) 
			{
				controller.TutorialEvents.AddTutorialFlag( "tutorial_complete_" + state.Name );
			}
		}

		protected override void RunAction( TutorialStateDef.NameAndParams action )
		{
			switch ( action.Name )
			{
				case "complete_state":
					// Only incomplete states are searched, so completing a finished or unknown
					// state does nothing.
					TutorialStateDef state = incompleteStates.FirstOrDefault( s => s.Name == action.Params[0] );
					if ( state != null ) MarkComplete( state );						
					break;
				default:
					base.RunAction( action );
					break;
			}

		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Tutorial
{
	/// <summary>
	/// Hub for tutorial-relevant game events, plus counted, timed game flags. Each Fire method
	/// invokes its delegate only when something has subscribed.
	/// </summary>
	public class TutorialEvents
	{
		GameScreen.CrusadersGameController controller;
		
		public Action< string > OnTutorialClipAvailable; // After all displayable conditions met.
		public Action< string > OnTutorialClipChanged; // When the active tutorial changes, allows you to cancel your HTML shower.
		public Action< string > OnTutorialOptionAdded;
		public Action< string > OnTutorialOptionRemoved;
		public Action OnTutorialActivated;
		public Action OnTutorialFinished;
		public Action OnAreaOpeningCinematicPlayed;		
		public Action< string > OnTutorialStateComplete;

		public Action OnMonsterHalfway;
		public Action OnMonsterClicked;
		public Action OnNextAreaArrowClicked;
		public Action< GameScreen.AreaLevel > OnAreaActivated;
		public Action< GameScreen.Hero > OnHeroUltimateUsed;
		public Action< Defs.ChestTypeDef > OnChestOpened;
		public Action OnRangedEnemyAttacked;
		public Action< int, bool > OnBuyChestsSelected; // number, is premium
		public Action OnBoughtChests;
		public Action OnOpenInventory;
		public Action OnStoreClicked;
		public Action OnSwapClicked;
		public Action OnEventTokenDropped;
		public Action OnOpenFamiliars;
		public Action OnResetReminderDismissed;
		public Action OnBossChestOpened;

		// Game flags let you know whether the game is currently doing an action. You can use a "wait" to delay completing a
		// state until the action is complete, and you may also want to check tutorial flags in desirable() to determine when
		// to show highlights and description text or tell the player to do something. This list is added to the debug menu
		// for testing tutorials.
		//
		// Add flags with AddTutorialFlag() in game code.
		// Remove flags with RemoveTutorialFlag() in game code once the action is complete.
		// Use "flagset" in tutorial scripts to check whether the condition is met.
		// Example: wait flagset acceptmission // There's an accept animation playing, so wait for it to finish.
		public Action<string> OnGameFlagAdded;
		public Action<string> OnGameFlagRemoved;
		/// <summary>
		/// Grows for the life of this object; nothing here removes names.
		/// </summary>
		public HashSet<string> tutorialStatesCompletedThisSession = new HashSet<string>();

		private class FlagInfo
		{
			public string Flag;
			public long AddedTime;
			public int Count;
		}

		public TutorialEvents( GameScreen.CrusadersGameController controller )
		{
			this.controller = controller;
			// Runs Update every frame to purge flags whose count has dropped to zero or below.
			UnityGameEngine.Core.EnterFrameManager.Instance.Add( this, Update, false );
		}

		public void FireTutorialClipAvailable( string name )
		{
			if ( OnTutorialClipAvailable != null ) OnTutorialClipAvailable( name );
		}

		public void FireTutorialClipChanged( string name )
		{
			if ( OnTutorialClipChanged != null ) OnTutorialClipChanged( name );
		}

		public void FireTutorialOptionAdded( string option )
		{
			if ( OnTutorialOptionAdded != null ) OnTutorialOptionAdded( option );
		}

		public void FireTutorialOptionRemoved( string option )
		{
			if ( OnTutorialOptionRemoved != null ) OnTutorialOptionRemoved( option );
		}

		public void FireTutorialActivated()
		{
			if ( OnTutorialActivated != null ) OnTutorialActivated();
		}

		public void FireTutorialFinished()
		{
			if ( OnTutorialFinished != null ) OnTutorialFinished();
		}

		public void FireAreaOpeningCinematicPlayed()
		{
			if ( OnAreaOpeningCinematicPlayed != null ) OnAreaOpeningCinematicPlayed();
		}

		public bool WasTutorialStateCompletedThisSession( string name )
		{
			return this.tutorialStatesCompletedThisSession.Contains( name );
		}

		public void FireTutorialStateComplete( string stateName )
		{
			this.tutorialStatesCompletedThisSession.Add( stateName );
			if ( OnTutorialStateComplete != null ) OnTutorialStateComplete( stateName );
		}

		public void FireMonsterHalfway()
		{
			if ( OnMonsterHalfway != null ) OnMonsterHalfway();			
		}

		public bool AnyMonsterHalfway()
		{
			// True once any active monster has travelled at least 50% of the area; false when
			// there are no active monsters.
			return controller.Area.ActiveMonsters.Any( m => m.GetAreaTravelledPercent() >= 0.5 );
		}

		/// <summary>
		/// Counts clicks for the life of this object; never reset here.
		/// </summary>
		public int MonstersClicked { get; private set; }
		public void FireMonsterClicked()
		{
			MonstersClicked++;
			if ( OnMonsterClicked != null ) OnMonsterClicked();
		}

		public void FireNextAreaArrowClicked()
		{
			if ( OnNextAreaArrowClicked != null ) OnNextAreaArrowClicked();			
		}

		public void FireAreaActivated( GameScreen.AreaLevel areaLevel )
		{
			if ( OnAreaActivated != null ) OnAreaActivated( areaLevel );							
		}

		public void FireUltimateUsed( GameScreen.Hero hero )
		{
			if ( OnHeroUltimateUsed != null ) OnHeroUltimateUsed( hero );
		}

		public void FireChestOpened( Defs.ChestTypeDef type )
		{
			if ( OnChestOpened != null ) OnChestOpened( type );
		}

		public void FireRangedEnemyAttacked()
		{
			if ( OnRangedEnemyAttacked != null ) OnRangedEnemyAttacked();
		}

		public void FireBuyChestsSelected( int numChests, bool isPremium )
		{
			if ( OnBuyChestsSelected != null ) OnBuyChestsSelected( numChests, isPremium );
		}

		public void FireBoughtChests()
		{
			if ( OnBoughtChests != null ) OnBoughtChests();
		}

		public void FireOpenInventory()
		{			
			if ( OnOpenInventory != null ) OnOpenInventory();
		}

		public void FireStoreClicked()
		{
			if ( OnStoreClicked != null ) OnStoreClicked();
		}

		public void FireSwapClicked()
		{
			if ( OnSwapClicked != null ) OnSwapClicked();
		}

		public void FireEventTokenDropped()
		{
			if ( OnEventTokenDropped != null ) OnEventTokenDropped();
		}

		public void FireOpenFamiliars()
		{
			if ( OnOpenFamiliars != null ) OnOpenFamiliars();
		}

		/// <summary>
		/// Stays true once set; never cleared here.
		/// </summary>
		public bool ResetReminderDismissed { get; private set; }
		public void FireResetReminderDismissed()
		{
			ResetReminderDismissed = true;
			if ( OnResetReminderDismissed != null ) OnResetReminderDismissed();
		}
		
		/// <summary>
		/// Stays true once set; never cleared here.
		/// </summary>
		public bool BossChestThisSession { get; private set; }
		public void FireBossChestOpened()
		{
			BossChestThisSession = true;
			if ( OnBossChestOpened != null ) OnBossChestOpened();
		}

		public void AddTutorialFlag( string flag )
		{
			// A repeated add only raises the count. It keeps the original AddedTime and fires
			// OnGameFlagAdded only on the first add.
			if ( gameFlags.ContainsKey(flag) )
			{
				gameFlags[ flag ].Count++;
			}
			else
			{
				gameFlags.Add( flag, new FlagInfo()
				{
					Flag = flag,
					AddedTime = Utils.GetTimer(),
					Count = 1
				});

				if ( OnGameFlagAdded != null ) OnGameFlagAdded( flag );
			}
		}

		public void RemoveTutorialFlag( string flag )
		{
			if ( gameFlags.ContainsKey(flag) )
			{
				// Removing an unknown flag does nothing. A count at or below zero keeps the entry
				// until the next Update. Example: add, remove, add within one frame leaves count
				// 1, and the flag survives with no second added event.
				gameFlags[ flag ].Count--;
			}
		}

		public void ResetTutorialFlagTime( string flag )
		{
			if ( gameFlags.ContainsKey(flag) )
			{
				// Restarts the active-time clock without touching the count.
				gameFlags[ flag ].AddedTime = Utils.GetTimer();
			}
		}

		// A flag that doesn't exist has an active time of -1
		public double GetFlagActiveTime( string flag )
		{
			if ( !gameFlags.ContainsKey( flag ) ) return -1;
			long timeNow = Utils.GetTimer();
			// Timer difference divided by 1000, e.g. a difference of 2500 gives 2.5.
			return ( timeNow - gameFlags[ flag ].AddedTime ) / 1000.0;
		}

		// Flag removal was being buggy in Twitch Plays. Therefore, Added flags are kept alive while they have
		// count, even if they've been removed. We were experience double Added and double removed, so we round
		// up all the counts to nonnegative values to keep flags alive, since count is always supposed to be 1
		// at any given time.
		private Dictionary< string, FlagInfo > gameFlags = new Dictionary< string, FlagInfo >();
		/// <summary>
		/// Reused each frame to avoid allocation. Removals are collected first because the
		/// dictionary cannot change while its values are enumerated.
		/// </summary>
		private HashSet< FlagInfo > flagsToRemove = new HashSet<FlagInfo>();

		private void Update( float timeElapsed )
		{
			foreach (var flagInfo in gameFlags.Values)
			{
				if ( flagInfo.Count <= 0 )
				{
					flagsToRemove.Add( flagInfo );
					// Fired during enumeration, so a handler that adds a new flag here would throw
					// InvalidOperationException.
					if ( OnGameFlagRemoved != null ) OnGameFlagRemoved( flagInfo.Flag );
				}
			}

			if ( flagsToRemove.Count > 0 )
			{
				foreach (var flagInfo in flagsToRemove)
				{
					gameFlags.Remove( flagInfo.Flag );
				}
				flagsToRemove.Clear();
			}
		}
	}
}

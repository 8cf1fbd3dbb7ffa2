using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen.UIComponents.UltimatesBar;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Familiars
{
    /*
     * This class holds all familiars and the slots they can be assigned to
     */ 
    public class FamiliarDisplay : Drawable
    {
        // link to game controller
        private CrusadersGameController gameController;

		// This list will hold all available Familiars that the user has access to
		// it will function as an object pool and each object will be grabbed as needed
		// and placed in the Clicking, UltimatesBar, or Hidden Slots list independently
		private List<Familiar> familiars = new List<Familiar>();

		// this dictionary will contain all familiars based upon their familiar def id
		private Dictionary<int, Familiar> familiarsByID = new Dictionary<int, Familiar>();

		// has it been inited
		protected bool inited = false;

		// This slot layer is needed to display drag animation
		// when dragging familiar slots
		private Drawable slotLayer = new Drawable();

		// This list will hold all familiar slots
		private List<FamiliarSlot> slots = new List<FamiliarSlot>();

		private FamiliarSlot hideSlot;

		// This list will only hold the 4 clicking slots
		// since we need to move these around
		private List<FamiliarSlot> clickerSlots = new List<FamiliarSlot>();

		// Reference to the ultimate slots
		private UltimateBarFamiliarSlots ultimateSlots;

		public FamiliarDisplay(CrusadersGameController gameController)
        {
			this.gameController = gameController;
			this.addChild(slotLayer);

			// Setup the always available slots, such as ultimates, and clicking
			SetupEmptySlots();
			SetupClickerSlots();
		}

        public CrusadersGameController GameController
        {
			get { return gameController;  }
        }


        // Loaded from the user data handler which holds the information
		// on the status the user chose for familiars
        public void Init()
        {
			// Init runs again on every unlock, so this guard keeps FamiliarUnlocked subscribed
			// only once.
			if (!eventListenersAdded)
			{
				eventListenersAdded = true;
				// listen for add Familiar events
				gameController.ActiveCampaignData.EventDispatcher.FamiliarUnlocked += FamiliarUnlockedEvent;
			}

			// Get the user loaded familiars dated
			List<FamiliarDef> userFamiliars = gameController.UserData.FamiliarHandler.Familiars;

			// The map is rebuilt each call, but the familiars list is reused as a pool, so
			// existing Familiar objects keep their identity and slots holding them stay pointed at
			// the same objects.
			familiarsByID = new Dictionary<int, Familiar>();

			for (int i = 0; i < userFamiliars.Count; i++)
			{
				FamiliarDef def = userFamiliars[i];
				// Pool entries are filled in order of first appearance; a repeated ID is skipped and
				// gets no entry in familiarsByID.
				if (!familiarsByID.ContainsKey(def.ID))
				{
					int poolIndex = familiarsByID.Count;
					// The pool only grows; after Clear the old Familiar objects are re-inited
					// rather than replaced.
					if (familiars.Count <= poolIndex)
					{
						familiars.Add(new Familiar());
					}
					Familiar f = familiars[poolIndex];
					f.Init(def);
					familiarsByID.Add(f.Def.ID, f);
				}
			}
			inited = true;

			PlaceFamiliarsInSlots();
        }

		private bool eventListenersAdded = false;

		/// <summary>
		/// Empties every slot and nulls each familiar's def while keeping the pool objects for the
		/// next Init.
		/// </summary>
		public void Clear()
		{
			for (var i = 0; i < slots.Count; i++)
			{
				slots[i].Init(null);
			}

			familiarsByID = new Dictionary<int, Familiar>();

			for (var i = 0; i < familiars.Count; i++)
			{
				familiars[i].Init(null);
			}
		}
		

		// this gets called when a new familiar is unlocked
		// it could be by getting a new item drop or feature flag
		// we just reinit the whole list and fill out the new familiar to the open slot
		private void FamiliarUnlockedEvent(ActiveCampaignData e, FamiliarDef data)
		{
			Init();
		}

		public void SetUltimateBarSlots(UltimateBarFamiliarSlots ultimateBarFamiliarSlots)
		{
			this.ultimateSlots = ultimateBarFamiliarSlots;
		}

        // This function will make sure all slots have a familiar assigned to it
		// It will do this by taking unfilled slots currently loaded and making sure they have an unassigned familiar
		// or it will search for an unfilled familiar and assign it to an unfilled slot
        public void PlaceFamiliarsInSlots()
        {
			// Indices of the six None (hidden) slots made in SetupEmptySlots.
			List<int> availableSlots = new List<int>(){ 0, 1, 2, 3, 4, 5 };

			// Mark all familiars loaded with their assigned slots
			foreach (Familiar familiar in familiars)
			{
				// First pass reserves hidden indices already claimed, so the second pass hands out
				// only free ones.
				if (familiar.Def != null && familiar.Def.Assignment == FamiliarDef.AssignmentType.None && familiar.Def.AssignmentSlot != -1)
				{
					availableSlots.Remove(familiar.Def.AssignmentSlot);
				}
			}

			// set up all unassigned familiars to an open assigned slot
			foreach (Familiar familiar in familiars)
			{
				if (familiar.Def != null && familiar.Def.Assignment == FamiliarDef.AssignmentType.None && familiar.Def.AssignmentSlot == -1)
				{
					// Assumes no more than six familiars sit in the hidden area; indexing an empty
					// list throws.
					int slotNumber = availableSlots[0];
					familiar.Def.AssignmentSlot = slotNumber;
					availableSlots.Remove(slotNumber);
				}
			}

			// load rest
			foreach (FamiliarSlot slot in slots)
			{
				// f is the familiar whose def names this slot; f2 is whatever the slot currently
				// holds.
				Familiar f = GetAssignedFamiliar(slot.AssignmentType, slot.AssingmentSlot);
				Familiar f2 = slot.GetFamiliar();
				if (f != null)
				{
					// placethe one assigned to it
					slot.Init(f);
				}
				// swap 1 to slot somewhere else in slot list
				if (f2 != null && f2 != f && f2.Def.Assignment == slot.AssignmentType && f2.Def.AssignmentSlot == slot.AssingmentSlot)
				{
					// f2 still claims this slot but f has taken it, so f2 is moved to the next
					// free hidden index and placed there.
					int slotNumber = availableSlots[0];
					f2.Def.AssignmentSlot = slotNumber;
					f2.Def.Assignment = FamiliarDef.AssignmentType.None;
					availableSlots.Remove(slotNumber);
					MatchFamiliarToSlot(f2);
				}
			}
        }

		/*
		 * These functions are used to track which familiar is being dragged
		 * So that we can take a snapshot of it and move it around
		 */

		private FamiliarSlot dragSlot = null;
		public void BeginDrag(FamiliarDef def)
		{
			// Throws if the def was not loaded by Init; GetSlot returns null when no slot holds
			// the familiar, and the Init below would then throw.
			Familiar fam = familiarsByID[def.ID];

			// get the slot containing the drag familiar
			dragSlot = GetSlot(fam);

			// make sure it is the objet being dragged
			dragSlot.Init(fam);
			// Begin the drag
			dragSlot.BeginDrag();

		}

		

		public void AddSlot(FamiliarSlot slot)
		{
			// Matching straight away lets slots added after Init, such as the ultimate slots, pick
			// up their saved familiar.
			slots.Add(slot);

			// check the slot for a familiar in the one assigned
			MatchFamiliarToSlot(slot);
		}

		// Get the familiar slot that contains the familiar
		// this is needed when we want to drag a familiar around
		public FamiliarSlot GetSlot(Familiar familiar)
		{
			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].GetFamiliar() == familiar)
				{
					return slots[i];
				}
			}
			return null;
		}

		// This will create all Assignable slots which are always available
		// Clicking and Ultimate
		public void SetupEmptySlots()
		{
			for (int i = 0; i < 6; i++)
			{
				FamiliarSlot familiarSlot = new FamiliarSlot(this);
				
				slots.Add(familiarSlot);
				// These hidden slots are positioned but not added to slotLayer here.
				familiarSlot.X = 70 + i * 70;
				familiarSlot.Y = 200;
				familiarSlot.SetAssignment(FamiliarDef.AssignmentType.None, i);
			}
		}

		/// <summary>
		/// Moves the familiar into the first empty hidden slot; returns false when all six are
		/// occupied.
		/// </summary>
		public bool PlaceInEmptySlot(FamiliarDef def)
		{
			return PlaceInEmptySlot(familiarsByID[def.ID]);
		}

		public bool PlaceInEmptySlot(Familiar familiar)
		{
			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].AssignmentType == FamiliarDef.AssignmentType.None && slots[i].IsEmpty)
				{
					// Swapping with an empty slot moves the familiar and leaves its old slot
					// empty.
					slots[i].Swap(GetSlot(familiar));
					return true;
				}
			}
			return false;
		}

		public void SetupClickerSlots()
		{
			int clickerStartX = 200;
			int clickerStartY = 600;
			// These grid positions are overwritten by PositionClickerSlots at the end of this
			// method.
			int row1X = clickerStartY;
			int y = clickerStartX;
			for (int i = 0; i < 4; i++)
			{
				FamiliarSlot familiarSlot = new FamiliarSlot(this);
				slots.Add(familiarSlot);
				clickerSlots.Add(familiarSlot);
				familiarSlot.X = row1X;
				familiarSlot.Y = y;
				row1X += 80;
				if (i == 1)
				{
					y += 80;
					row1X = clickerStartY;
				}
				familiarSlot.SetAssignment(FamiliarDef.AssignmentType.Clicks, i);
				slotLayer.addChild(familiarSlot);
			}
			PositionClickerSlots();
		}

		public void PositionClickerSlots()
		{
			// Slots are anchored to the right screen edge and scaled with the player area. With
			// ScreenWidth 1920 and s 1, slot 0 sits at (1370, 300) and slot 1 at (1270, 400).
			float s = gameController.GameScreen.PlayerAreaScale;
			clickerSlots[0].X = EngineSettings.ScreenWidth - 550 * s;
			clickerSlots[0].Y = 300 * s;
			clickerSlots[1].X = EngineSettings.ScreenWidth - 650 * s;
			clickerSlots[1].Y = 400 * s;
			clickerSlots[2].X = EngineSettings.ScreenWidth - 650 * s;
			clickerSlots[2].Y = 500 * s;
			clickerSlots[3].X = EngineSettings.ScreenWidth - 550 * s;
			clickerSlots[3].Y = 600 * s;
		}

		public void ResolutionChanged(float width, float height)
		{
			PositionClickerSlots();
		}

        /*
         * This function will display all available slots for familiars
         */
        public void ShowDragLocations()
		{
			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].Dropable)
				{
					Drawable h = slots[i].Highlight;
					h.X = slots[i].ScreenX;
					h.Y = slots[i].ScreenY;
					slotLayer.addChild(h);
				}
			}
			// The hide slot is fetched on each drag; HideDragLocations depends on this having run
			// at least once.
			hideSlot = gameController.GameScreen.UIController.InventoryButton.HideFamiliarSlot;
			hideSlot.Highlight.X = hideSlot.ScreenX;
			hideSlot.Highlight.Y = hideSlot.ScreenY;
			slotLayer.addChild(hideSlot.Highlight);

			// ultimateSlots must have been set through SetUltimateBarSlots before any drag starts.
			if(ultimateSlots.Enabled)
			{
				ultimateSlots.Highlight.X = ultimateSlots.ScreenX;
				ultimateSlots.Highlight.Y = ultimateSlots.ScreenY;
				slotLayer.addChild(ultimateSlots.Highlight);
			}
		}

		public void HideDragLocations()
		{
			// Hide the drop locations
			for (int i = 0; i < slots.Count; i++)
			{
				Drawable h = slots[i].Highlight;
				h.X = 0;
				h.Y = 0;
				h.RemoveFromParent();
			}
			hideSlot.Highlight.RemoveFromParent();
			ultimateSlots.Highlight.RemoveFromParent();
		}

        // Function to call when the user releases the familiar over a drop target
        public bool Drop(FamiliarSlot familiarSlot, Vector2 e)
        {
			// Regular slots are checked first. Hide and ultimate drops swap and then still return
			// false, so the caller's snap-back re-inits the source slot with whatever it holds
			// after the swap.
			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].Dropable && slots[i].OverClickRegion(e))
				{
					slots[i].Swap(familiarSlot);
					return true;
				}
			}
			if (hideSlot.OverClickRegion(e))
			{
				PlaceInEmptySlot(familiarSlot.GetFamiliar().Def);
			}
			if (ultimateSlots.Enabled && ultimateSlots.OverClickRegion(e))
			{
				ultimateSlots.Swap(familiarSlot);
			}
			// if no drops then make sure it snaps back
			return false;
        }

		public Familiar GetAssignedFamiliar(FamiliarDef.AssignmentType assignment, int slot)
		{
			for (var i = 0; i < familiars.Count; i++)
			{
				Familiar fam = familiars[i];
				// Cleared pool entries have a null def and never match.
				if (fam.Def != null && fam.Def.Assignment == assignment && fam.Def.AssignmentSlot == slot)
				{
					return fam;
				}
			}
			return null;
		}

		// Call this after a swap
		public void MatchFamiliarToSlot(FamiliarSlot familiarSlot)
		{
			Familiar f = GetAssignedFamiliar(familiarSlot.AssignmentType, familiarSlot.AssingmentSlot);
			familiarSlot.Init(f);
		}

		// Call this after a swap
		public void MatchFamiliarToSlot(Familiar familiar)
		{
			// Every matching slot receives the familiar; the loop does not stop at the first.
			for (int i = 0; i < slots.Count; i++)
			{
				if (familiar.Def.Assignment == slots[i].AssignmentType && familiar.Def.AssignmentSlot == slots[i].AssingmentSlot)
				{
					slots[i].Init(familiar);
				}
			}
		}

        /// <summary>
        /// FamiliarSlot triggers goober pickup when this count is 3 or more.
        /// </summary>
        public int NumClickers
		{
			get
			{
				int count = 0;
				for (int i = 0; i < clickerSlots.Count; i++)
				{
					if (!clickerSlots[i].IsEmpty)
					{
						count++;
					}
				}
				return count;
			}
		}

		// handle each familiar slot 
		public void Update (float timeElapsed)
        {
			for (int i = 0; i < slots.Count; i++)
			{
				slots[i].Update(timeElapsed);
			}
		}
    }
    
}

using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.UltimatesBar;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Familiars
{
    /*
	 * This class is really a family of FamiliarSlots.
	 * It is created when there is a familiar in the clicker area
	 * As soon as one is placed in move the ultimates being collected
	 * by the mouse. We use the slots to mechanically make a familiar click an ultimate
	 * We attach the slot to moving positions as we don't want this action bypassed
	 * It functions the same as the clicking area so we can just reuse the slot data
	 * Kind of dirty but it will work
	 * 
	 * We are given a reference to the ultimates bar rect on every frame
	 * so we can find out the bounds the slots can move by
	 */
	public class UltimateBarFamiliarSlots : Drawable
	{
		// a drawable container for the cclick region and the familiar
		// a hilight for showing when the object is being dragged over
		private Drawable highlight = new Drawable();

        // This drawable will be used to show that the Slot is being hovered over
        private Drawable circle = new Drawable("HeroCircleHover");

        // A list of up to 4 slots. Instead of inheriting each slot leters just add 4 slots at runtime
        // and when a new Familiar is added to a slot it is no longer available for clicking ultimates
        // and hte other slots take up the remainder. When the replacement Pettool is added, we take the
        // replacement Pettools
        List <FamiliarSlot> slots = new List<FamiliarSlot>();

		// the familiar display
		private FamiliarDisplay familiarDisplay;

		// and ref to the ultimates bar (from main controller) 
		private UltimatesBar ultimateBar;

		public UltimateBarFamiliarSlots(FamiliarDisplay familiarDisplay, UltimatesBar ultimateBar)
		{
			this.familiarDisplay = familiarDisplay;
			this.ultimateBar = ultimateBar;

            // Centres the hover circle on a 64 unit slot.
            Highlight.addChild (circle);
            circle.X = 32;
            circle.Y = 32;
            
			SetupSlots ();
			UpdateLayout ();

			familiarDisplay.SetUltimateBarSlots (this);
			// do we care when ultimates reset and come back online?
			// probably not
		}

		public List<FamiliarSlot> GetSlots()
		{
			return this.slots;
		}

		public Drawable Highlight
		{
			get { return highlight;  }
		}

		public bool Enabled
		{
			get;
			internal set;
		}

		public void UpdateLayout()
		{
		}

		public void SetupSlots()
		{
			for (var i = 0; i < 4; i++)
			{
				FamiliarSlot slot = new FamiliarSlot(familiarDisplay);
				slot.SetAssignment(FamiliarDef.AssignmentType.Ultimates, i, 
				()=>{
					// The lambda captures this slot and runs each time its 30 s ultimate timer
					// fires.
					MoveToAndActivateRandomSlot(slot);
				});
				// Individual slots are not drop targets; drops reach the group through Swap.
				slot.Dropable = false;
				familiarDisplay.AddSlot(slot);
				addChild(slot);
				slots.Add(slot);
				// Y stays fixed; the slides below change only X.
				slot.Y = -32;

			}
		}

		public bool OverClickRegion(Vector2 point)
		{
            return highlight.ScreenBounds.Contains(point);
		}

		public void Swap (FamiliarSlot sourceSlot)
		{
			Familiar f1 = sourceSlot.GetFamiliar();
			FamiliarSlot swapLocation = null;

			// find an empty slot or makde options go around the slots
			for (var i = 0; i < slots.Count; i++) 
			{
                if (slots[i].GetFamiliar() == null)
                {
                    swapLocation = slots[i];
                    break;
                }
			}

			// When all four are full, slot 0's familiar is swapped out to the source slot.
			if (swapLocation == null)
			{
				swapLocation = slots[0];
			}

			Familiar f2 = swapLocation.GetFamiliar();

			swapLocation.Init(f1);
			sourceSlot.Init(f2);
		
		}

		public void Update(float timeElapsed)
		{
			for (int i = 0; i < slots.Count; i++)
			{
				FamiliarSlot slot = slots[i];
				// Idle slots wander: each finished slide starts another to a random X from 0 to
				// BackgroundWidth minus SlotSize, keeping the slot inside the bar. A 400 wide bar
				// with 64 slots gives 0 to 336.
				if (!slot.Moving)
                {
                    // A clicking familiar is left in place so its click plays where the ultimate
                    // is.
                    if (slot.GetFamiliar() == null || !slot.GetFamiliar().Clicking)
                    {
                        float newX = (float)(Utils.RandomDouble() * (this.ultimateBar.BackgroundWidth - slot.SlotSize));

                        slot.SlideTo(new Vector2(newX, slot.Y));
                    }
                }
			}
		}

		public void MoveToAndActivateRandomSlot(FamiliarSlot slot)
		{
			UltimatesBarItem item = ultimateBar.GetRandomAvailableUltimate();
			if (item != null)
			{
				// get familiar
				Familiar fam = slot.GetFamiliar();
				// TargetOffset lines the familiar up with the item; speed 100 makes this slide
				// faster than the wandering ones.
				slot.SlideTo(new Vector2(item.X - fam.Def.TargetOffset.x, slot.Y), 100,
				() => {
                    // if ready then mimic a mouse up
					// we parented under the clicking area so we have to do this crazy stuff
                    // we cant just remove, that way the slots will be available while it lives
                    if (item.Hero.UltimateAttack.Ready  && !item.Hero.UltimateAttack.Queued)
                    {
                        slot.ResetFacingDirection();
                        item.UltimateClicked();
                        fam.Click();
                    }
                    else
                    {
                        // try again
                        MoveToAndActivateRandomSlot(slot);
                    }
				});
			}
		}
	}
}

using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.UltimatesBar;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Familiars
{
	/*
	 * This class holds the view logic for the familiars
	 * the Familiar exists independently from a slot and can be assigned to any slot
	 * but the slot handles loading it and performing view logic
	 */
	public class FamiliarSlot : Drawable
	{

		// the drawable clickable region around the slot
		protected Drawable clickRegion = new Drawable();

		// The hilight shown on the drop location when dragging a familiar
		protected Drawable highlight = new Drawable();

		// This drawable will be used to show that the Hide Slot is being hovered over, so only applies to the hide button
		private Drawable circle = new Drawable("HeroCircleHover");

		// A reference back to the object containing the slots
		protected FamiliarDisplay familiarDisplay;
		
		// A reference to the familiar held by this slot
		protected Familiar familiar;

		// Whether this location is dropable or not
		private bool dropable = true;
		public FamiliarSlot(FamiliarDisplay familiarDisplay)
		{
			this.familiarDisplay = familiarDisplay;

			// With slotSize 64 the region is 64 wide and 96 tall; alpha 0 hides it while
			// ScreenBounds still serves hit tests.
			clickRegion.GetSprite().SetAsBox(slotSize, slotSize + 32, Color.black, Color.black);
			clickRegion.Alpha = 0;


			highlight.addChild(circle);
			circle.ScaleX = 0.6f;
			circle.ScaleY = 0.6f;
			circle.X = slotSize / 2;
			circle.Y = slotSize;
			clickRegion.Y = (slotSize/2)-32;

			addChild(clickRegion);
			// Stays off until a familiar is placed; Init turns it on and off.
			clickRegion.MouseEnabled = false;
			clickRegion.Events.MouseDown += MouseDown;
		}

		public Drawable Highlight
		{
			get { return highlight;  }
		}

		public bool Dropable
		{
			get { return dropable; }
			set { dropable = value;  }
		}

		public Familiar GetFamiliar()
		{
			return familiar;
		}

		protected FamiliarDef.AssignmentType assignmentType;
		public FamiliarDef.AssignmentType AssignmentType
		{
			get { return assignmentType;  }
		}

		protected int assingmentSlot = -1;
		public int AssingmentSlot
		{
			get { return assingmentSlot; }
		}

		public bool IsEmpty
		{
			get { return familiar == null;  }
		}

		private int slotSize = 64;

		public int SlotSize
		{
			get { return slotSize; }
		}

		public void SetAsHideSlot()
		{
			circle.Tint = Color.blue;
		}

		void MouseDown(Drawable e)
		{
			// the board needs to know this familiar is being dragged
			if (familiar != null) {
				BeginDrag();
			}
		}

		// If a current familiar exists, it needs to be taggged as the one being dragged
		private Vector2 dragStartPos = new Vector2();
		public void BeginDrag()
		{
			// show drop locations
			familiarDisplay.ShowDragLocations();

			// start drag position
			dragStartPos.x = MouseUpdater.MousePos.x;
			dragStartPos.y = MouseUpdater.MousePos.y;

			MouseUpdater.Instance.MouseMove += DragMove;
			MouseUpdater.Instance.MouseUp += EndDrag;
			// Reparents the familiar to the display so it draws above the slots while following
			// the mouse; Init later puts it back under a slot.
			familiarDisplay.addChild(familiar);
			familiarDisplay.GameController.GameScreen.UIController.BottomBar.HeroPanel.StopDragging();
		}

		private void EndDrag(Vector2 e)
		{
			// Unsubscribing before Drop means one mouse-up ends this drag only once.
			MouseUpdater.Instance.MouseMove -= DragMove;
			MouseUpdater.Instance.MouseUp -= EndDrag;
			// This should be the endonly
			familiarDisplay.HideDragLocations();

			if (!familiarDisplay.Drop(this, e))
			{
				// snap back if no slot dropped on
				this.Init(familiar);
			}
		}

		private void DragMove(Vector2 e)
		{
			familiar.X = e.x;
			familiar.Y = e.y;
		}

		public bool OverClickRegion(Vector2 point)
		{
			return clickRegion.ScreenBounds.Contains(point);
		}

		// Inits this slot with another, swapping out the current
		public void Swap (FamiliarSlot sourceSlot)
		{
			// Both are read before either Init, since Init overwrites the held familiar.
			Familiar f1 = sourceSlot.GetFamiliar();
			Familiar f2 = this.familiar;


			this.Init(f1);
			sourceSlot.Init(f2);
		}

		public void Init(Familiar familiar)
		{
			// Init clears out current Familiar to get the new one or empty and available
			if (this.familiar != null) {

				// remove any unbaking
				DecrementUnbakeableComponents();
				// Every IncrementUnbakeableComponents at placement is paired with this decrement
				// when the familiar leaves.
				this.removeChild(this.familiar);
			}
			this.familiar = familiar;

			if (familiar != null)
			{
				familiar.ScaleX = 1;
				familiar.X = slotSize / 2;
				familiar.Y = slotSize;
				addChildAt(familiar, 0);
				IncrementUnbakeableComponents();

				// tell the Def that its assigned to this slot
				familiar.Def.SetAssignment(assignmentType, assingmentSlot);

                // This is to listen for one shot ultimates to unset familiar
                // take moveable click items and move to a slot when available
                // (only 1 can be moved in a slot at one time)
                familiarDisplay.GameController.ActiveCampaignData.EventDispatcher.FireFamiliarAssignmentChanged (familiar.Def);
			}
			clickRegion.MouseEnabled = familiar == null ? false : true;


			// Any running slide stops here, so Moving reports false after each Init.
			slideTween.Stop();
		}

		SimpleTween slideTween = new SimpleTween();
		Vector2 slideStartPosition = new Vector2();
		Vector2 slideVector;
		Action slideComplete;

		public void SetAssignment(FamiliarDef.AssignmentType assignment, int slot, Action clickFunction = null)
		{
			assignmentType = assignment;
			assingmentSlot = slot;
			this.clickFunction = clickFunction;

			// If a familiar data has already been assigned to this slot
			// then set it up, this should only be done after everything is inited
			familiarDisplay.MatchFamiliarToSlot(this);

			ResetClickTimer();
		}

		Action clickFunction = null;
		float clickTimer = 0;

		/// <summary>
		/// Seconds between actions: clickers fire every 0.2 s, five times a second, and ultimate
		/// slots every 30 s.
		/// </summary>
		public void ResetClickTimer()
		{
			switch (assignmentType)
			{
				// clickers always turn at a constant rate together 
				case FamiliarDef.AssignmentType.Clicks:
					clickTimer = 0.2f;
				break;
				// ability wheel turns at different rates
				case FamiliarDef.AssignmentType.Ultimates:
					clickTimer = 30;
				break;
				// Seat wheel rotates at a slow constant rate
				case FamiliarDef.AssignmentType.Seat:
					clickTimer = 1;
				break;
				// hide slot never turns
				case FamiliarDef.AssignmentType.None:
					// None slots are also skipped by Update, so this value is never counted down.
					clickTimer = 999999;
				break;
			}
		}

		// handle clicking mechanics
		public void Update (float timeElapsed)
		{
			// Empty and hidden slots do not tick; the timer keeps its remaining value until a
			// familiar is present.
			if ((familiar != null) && (assignmentType != FamiliarDef.AssignmentType.None))
			{
				clickTimer -= timeElapsed;
				if (clickTimer <= 0)
				{
					// The timer restarts from its full value, so any overshoot past zero is
					// dropped rather than carried over.
					ResetClickTimer();

					if (familiar != null)
					{
						switch (assignmentType)
		                {
		                    case FamiliarDef.AssignmentType.Clicks:

								// Only the front monster matching these flags is clicked; with
								// none, the familiar still plays its click.
								Monster m = familiarDisplay.GameController.Area.GetFrontMonster (true, true, false, false, false, true, true);
		                        if (m != null)
								{
									familiarDisplay.GameController.Area.MonsterClicked (m);	
								}

								familiar.Click();

								if (familiarDisplay.NumClickers >= 3)
								{
									familiarDisplay.GameController.GooberManager.PickupFamiliarGoobers();
								}

								break;
							case FamiliarDef.AssignmentType.Ultimates:
								if (clickFunction != null)
								{
									clickFunction();
								}
								break;
		                    case FamiliarDef.AssignmentType.Seat:
								familiar.Click();
								if(clickFunction != null)
								{
									clickFunction();
								}
								break;
		                }
					}
				}
			}
		}

		public bool Moving
		{
			get { return slideTween.Active; }
		}

		/// <summary>
		/// speed is in units per second; a 150 unit slide at the default 30 takes 5 s.
		/// </summary>
		public void SlideTo(Vector2 position, float speed = 30, Action slideComplete = null)
		{
			this.slideComplete = slideComplete;
		
			slideStartPosition.x = X;
			slideStartPosition.y = Y;
			slideVector = position - slideStartPosition;

			if (familiar != null)
			{
				// Faces the direction of travel; a purely vertical or zero move faces left.
				familiar.ScaleX = slideVector.x > 0 ? 1 : -1;
			}

            float dist = slideVector.magnitude;

            slideTween.Init(SlideUpdate, SimpleTween.EaseLinear, 0, 1, dist / speed, false);
            slideTween.OnFinish = SlideComplete;
        }

		public void ResetFacingDirection()
		{
			if (familiar != null)
			{
				familiar.ScaleX = 1;
			}
		}

        void SlideComplete()
        {
			if (slideComplete != null)
			{
				slideComplete();
			}
        }

		void SlideUpdate(float cVal)
		{
			Vector2 newPosition = slideStartPosition + cVal * slideVector;
			this.X = newPosition.x;
			this.Y = newPosition.y;
		}

	}
	
}

/*
 * Top-bar box for the current adventure, made of a title strip, the quest panel, an area-level bar
 * and a timer readout. The readout appears only for objectives with a time limit and shows Passed
 * or Failed once decided. Init stores the adventure and sets the title, UpdateObjective refreshes
 * the readout and the auto-progress flag, and Layout sizes every part as a fraction of
 * FixedHeight. Hovering or pressing the title strip opens a tooltip, enlarging the hit area while
 * it is open and restoring it on close. Global mouse moves turn UI baking off while the cursor is
 * over the box and back on when it leaves.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress
{
	public class ObjectiveProgressBox : Drawable
	{
	    /// <summary>
	    /// Width of the strip reserved for the condition readout; Layout and
	    /// ObjectiveConditionDisplay.SetState both centre within it.
	    /// </summary>
	    public static readonly float BGTopDividerWidth = 90;
	    protected Drawable objectiveTitle = new Drawable();
		protected QuestObjectiveDisplay questDisplay;
		protected AreaLevelBar areaBar;
		private ObjectiveToolTip toolTip;
		protected Drawable bgTop = new Drawable("QuestBar_BGTop");
		protected Drawable bgTopDivider = new Drawable("QuestBar_BGDivider");
		protected Drawable bgMid = new Drawable("QuestBar_BGMid");
		protected Drawable leftGarnish = new Drawable("BorderFlair_3");
		protected Drawable rightGarnish = new Drawable("BorderFlair_3");
		protected ObjectiveConditionDisplay conditionDisplay = new ObjectiveConditionDisplay();
		
		protected Drawable popoutMouseArea = new Drawable();
		protected Drawable popoutBoxIndicator = new Drawable("Icon_AreaNav");
        protected CrusadersGameController controller;
		private AdventureDef adventureDef;
		protected DrawableButton completeButton = new DrawableButton("Button_SimpleGreen", string.Empty);
		
		/// <summary>
		/// Left inset used to centre the title; Layout recomputes it only while the divider is
		/// attached, otherwise the last value stays.
		/// </summary>
		protected float padLeft = 0;
		private bool mouseOver = false;
		/// <summary>
		/// Reference height for Layout: at 190 the top strip gets 40, the area bar 50 and the quest
		/// panel the remaining 100.
		/// </summary>
		public float FixedHeight = 190;

        public ObjectiveProgressBox(CrusadersGameController controller)
        {
            SetGameObjectName("OBJECTIVE PROGRESS BOX");
            AddUIBakeHandler(false);
			
			this.controller = controller;
			toolTip = new ObjectiveToolTip(controller);
			questDisplay = new QuestObjectiveDisplay(controller);
			areaBar = new AreaLevelBar(controller);
			// The bar starts from the stored option and reports toggles back through
			// ToggleAutoProgress.
			areaBar.AutoProgress = UserOptions.AutoProgress;
			areaBar.AutoProgressChanged = ToggleAutoProgress;

            bgTop.NineRect = Drawable.DefaultNineRect;
			bgTopDivider.NineRect = Drawable.DefaultNineRect;
            bgMid.NineRect = Drawable.DefaultNineRect;

			objectiveTitle.SetText("DEATH HOUSE", "Tiamat18", "left");

			toolTip.OnSeeAll = ShowCampaignSelectDialog;
			popoutMouseArea.Events.MouseEnter += MouseOver;
			popoutMouseArea.Events.MouseDown += MouseOver;

			popoutBoxIndicator.ScaleX = popoutBoxIndicator.ScaleY = 1.25f;
			popoutBoxIndicator.MouseEnabled = false;
			
			completeButton.SetButtonText("Complete", "Tiamat14", "left");
			completeButton.X = 0;
			completeButton.Y = 0;
			completeButton.OnClick = CompleteClicked;
			
			// Mirrors the shared flair graphic so the right garnish faces the left one.
			rightGarnish.ScaleX *= -1;
			leftGarnish.MouseEnabled = false;
			rightGarnish.MouseEnabled = false;
			
			// Drives GlobalMouseMove, which switches UI baking according to whether the cursor is
			// over the box.
			MouseUpdater.Instance.MouseMove += GlobalMouseMove;
			
			addChild(bgTop);
			addChild(bgMid);
			addChild(popoutBoxIndicator);
			addChild(questDisplay);
			addChild(objectiveTitle);
			addChild(areaBar);
			addChild(leftGarnish);
			addChild(rightGarnish);
			addChild(popoutMouseArea);
		}

		public QuestObjectiveDisplay QuestDisplay { get { return questDisplay; } }

		public AreaLevelBar AreaLevelBar { get { return areaBar; } }
		
		/// <summary>
		/// Saves the new setting; if auto progress is now on while the current area is already
		/// complete, it moves straight to the highest available area.
		/// </summary>
		void ToggleAutoProgress(bool autoProgress)
		{
			UserOptions.AutoProgressManualToggle(autoProgress);

			if (UserOptions.AutoProgress && controller.ActiveCampaignData.CurrentArea.IsComplete)
			{
				controller.SetActiveAreaByID(controller.ActiveCampaignData.HighestAvailableAreaLevel, true);
			}
		}
		
		void CompleteClicked()
		{
			controller.UserData.ResetHandler.ShowSoftResetWarningDialog();
		}
		
		/// <summary>
		/// Opens the tooltip at the top strip's global position shifted 10 px left. While it is
		/// open, the hit box stretches over the top strip, the middle band and the area bar (less
		/// 10 px) and stops taking mouse input; OnTooltipClosed shrinks it back. A global
		/// mouse-down handler then hides the tooltip on the next click.
		/// </summary>
		void MouseOver(Drawable e)
		{
			int left = (int)bgTop.LocalToGlobal(new VectorD(0,0)).x - 10;
            int top = (int)bgTop.LocalToGlobal(new VectorD(0,0)).y;
			popoutMouseArea.GetSprite().SetAsBox((int)bgTop.Width, (int)bgTop.Height+(int)bgMid.Height+ (int)areaBar.Height - 10, Color.red, Color.red);
			popoutMouseArea.MouseEnabled = false;
			toolTip.Show(left, top, adventureDef, popoutMouseArea, OnTooltipClosed);
			
			MouseUpdater.Instance.MouseDown += GlobalMouseDown;
		}
		
		void GlobalMouseDown(Vector2 e)
		{
			// Unsubscribing first makes the handler fire only once for each opened tooltip.
			MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
			toolTip.Hide();
		}
		
		private void OnTooltipClosed()
		{
			popoutMouseArea.GetSprite().SetAsBox((int)bgTop.Width, (int)bgTop.Height, Color.red, Color.red);
			popoutMouseArea.MouseEnabled = true;
		}
		
		private void ShowCampaignSelectDialog()
		{
			toolTip.Hide();
			GameDialogs.Instance.ShowCampaignMapDialog(controller, CrusadersGame.User.UserData.Instance.ObjectiveHandler, null, true);
		}

        /// <summary>
        /// adventureDef must not be null, since DisplayName is called on it; the stored value is
        /// what the tooltip later shows.
        /// </summary>
        public virtual void Init(AdventureDef adventureDef)
        {
            this.adventureDef = adventureDef;

            SetTitle(adventureDef.DisplayName());

            UpdateObjectiveStatus();
        }

        private void UpdateObjectiveStatus()
        {
            
        }

		public virtual void SetTitle(string adventureTitle)
		{
			objectiveTitle.SetText(adventureTitle, "Tiamat18","left");
		}
		
		
        /// <summary>
        /// With height = FixedHeight = 190, this reproduces the reference: top strip 40, middle
        /// band 103, quest panel 100, area bar 50. The unbakeable counter is raised on entry and
        /// must be lowered again at the end.
        /// </summary>
        public virtual void Layout(int width, int height)
        {
            IncrementUnbakeableComponents();
			
			float baseHeight = FixedHeight;
            float progressBarHeight = 40;
            float areaBarHeight = 50;
            float questDisplayHeight = baseHeight - progressBarHeight - areaBarHeight;
			
			// baseHeight is a float, so 40/baseHeight is fractional; a height of 95 gives a 20 px
			// strip.
			bgTop.Height = (int)Math.Round(height * (40/baseHeight));
            bgTop.Width = width;

			bgTopDivider.Height = bgTop.Height;

			// The middle band gets 3 px more than the quest panel's share, matching the panel's 3
			// px drop below the strip, and the area bar starts at its bottom.
			bgMid.Height = (int)Math.Round(height * ((questDisplayHeight+3)/baseHeight));
            bgMid.Width = width;
            bgMid.Y = bgTop.Height;
			
			// Invisible hit box over the top strip only; MouseOver enlarges it while the tooltip
			// is open.
			popoutMouseArea.GetSprite().SetAsBox(width, (int)bgTop.Height, Color.red, Color.red);
			popoutMouseArea.Alpha = 0;
			
			popoutBoxIndicator.X = 15;
			popoutBoxIndicator.Y = (bgTop.Height-popoutBoxIndicator.Height)/2;
			
			objectiveTitle.Y = (bgTop.Height - objectiveTitle.TextHeight) / 2;

			// UpdateObjective attaches the divider only while a timer readout shows. The title is
			// then centred to the right of the indicator, the 5 px gap and the 90 px readout
			// strip.
			if (bgTopDivider.HasParent)
			{
				padLeft = BGTopDividerWidth + popoutBoxIndicator.X + popoutBoxIndicator.Width + 5;
			}
			// Centres the title between padLeft and width; width 600, padLeft 0 and a 200-wide
			// text give X = 200.
			objectiveTitle.X = padLeft + (width - padLeft- objectiveTitle.TextWidth) / 2;
			bgTopDivider.X = popoutBoxIndicator.X + popoutBoxIndicator.Width + 5 + BGTopDividerWidth;
			
			int questDisplayOffset = 24;
			int questDisplayVOffset = 3;
            questDisplay.Y = bgTop.Height + questDisplayVOffset;
			questDisplay.X = questDisplayOffset;

            questDisplay.Layout(width - questDisplayOffset * 2, (int)(height *(questDisplayHeight / baseHeight)));

            areaBar.Layout(width, (int)(height *(areaBarHeight / baseHeight)));
			areaBar.Y = bgMid.Y + bgMid.Height;
			
			completeButton.Y = (height + 5);
			
			leftGarnish.X = -3;
			// The garnishes hang so that their bottoms sit 16 px below the top of the area bar.
			leftGarnish.Y = areaBar.Y + 16 - leftGarnish.Height;
			rightGarnish.X = width+1;
			rightGarnish.Y = leftGarnish.Y;
			
			// The readout icon fits the top strip with 8 px to spare, and its text shares the
			// title's Y.
			conditionDisplay.Layout((int)bgTop.Height-8);
			conditionDisplay.X = popoutBoxIndicator.X + popoutBoxIndicator.Width + 5;
			conditionDisplay.Text.Y = objectiveTitle.Y;
			
            this.DecrementUnbakeableComponents();
		} 
		
		/// <summary>
		/// The mouseOver flag makes AllowUIBake run only when the cursor crosses the box edge, not
		/// on every move.
		/// </summary>
		private void GlobalMouseMove(Vector2 e)
		{
			if (!mouseOver && ScreenRect.Contains(e))
			{
				mouseOver = true;
				AllowUIBake(false);
			}
			else if (mouseOver && !ScreenRect.Contains(e))
			{
				mouseOver = false;
				AllowUIBake(true);
			}
		}
		
		public void AllowBaking()
		{
			AllowUIBake(true);
		}


        /// <summary>
        /// Null objectives are ignored, and Passed takes precedence over Failed. Only the first
        /// TimeLimit condition is used. With no timer, the readout and divider are detached, and
        /// Layout checks the divider when it places the title.
        /// </summary>
        public virtual void UpdateObjective(AdventureDef currentObjective)
        {
			if (currentObjective == null)
			{
				return;
			}
			
			currentObjective.UpdateObjectiveCompleted();
			
			ObjectiveConditionDisplay.ConditionMode mode = ObjectiveConditionDisplay.ConditionMode.None;
			Color conditionTextColor = Color.white;
			string conditionValue = null;
			bool foundTimer = false;
			if (currentObjective.LocalComplete)
			{
				mode = ObjectiveConditionDisplay.ConditionMode.Passed;
				conditionValue = "Passed";
				conditionTextColor = Color.green;
			}
			else if (currentObjective.UserHasFailed())
			{
				mode = ObjectiveConditionDisplay.ConditionMode.Failed;
				conditionValue = "Failed";
				conditionTextColor = Color.red;
			}
			
			foreach(var condition in currentObjective.ObjectiveConditions)
			{
				if (condition.Condition == ObjectiveCondition.ConditionType.TimeLimit)
				{
					foundTimer = true;
					conditionDisplay.Setup("Icon_ObjectiveTimer");
					
					// Reached only while the objective is undecided, so a passed or failed readout
					// shows that word instead of the time.
					if(conditionValue == null)
					{
						conditionValue = Utils.FormatTime2((int)condition.TimeRemaining.Value, Utils.TimeResolution.Seconds, true, 2);
					}
					break;
				}
			}
			
			if (foundTimer && conditionValue != null)
			{
				this.addChild(conditionDisplay);
				this.addChild(bgTopDivider);
				conditionDisplay.SetState(conditionValue, conditionTextColor, mode);
			}
			else
			{
				conditionDisplay.RemoveFromParent();
				bgTopDivider.RemoveFromParent();
			}
			
			// Copies the current option to the bar on every update.
			areaBar.AutoProgress = UserOptions.AutoProgress;
        }

        public virtual void Update(float timeElapsed)
        {
			questDisplay.Update(timeElapsed);
			this.AreaLevelBar.Update(timeElapsed);
        }
		
		/// <summary>
		/// Timer icon with coloured text, plus a success or failure badge overlaid on the icon.
		/// </summary>
		protected class ObjectiveConditionDisplay : Drawable
		{
		    public static readonly float TopPad = 3;
			
			private int layoutHeight;
			private UniformScaledGraphic icon = new UniformScaledGraphic();
			private UniformScaledGraphic success = new UniformScaledGraphic();
			private UniformScaledGraphic failed = new UniformScaledGraphic();
			public Drawable Text = new Drawable();
			
			public ObjectiveConditionDisplay()
			{
				addChild(icon);
				addChild(Text);
			}
			
			/// <summary>
			/// The icon is a layoutHeight square; the badges are 10 px smaller and offset by 5, so
			/// they sit inset 5 px on each side.
			/// </summary>
			public void Layout(int layoutHeight)
			{
				this.layoutHeight = layoutHeight;
				icon.SetSize(layoutHeight, layoutHeight, 2.0f);
				icon.Y = TopPad;
				
				success.SetSize(layoutHeight-10, layoutHeight-10, 2.0f);
				success.X = 5;
				success.Y = 5+ TopPad;
				
				failed.SetSize(layoutHeight-10, layoutHeight-10, 2.0f);
				failed.X = 5;
				failed.Y = 5+ TopPad;
			}
			
			public void Setup(string iconGraphic)
			{
				icon.SetGraphicByName(iconGraphic);
			}
			
			public void SetState(string textString, Color textColor, ConditionMode mode)
			{
				Text.SetText(textString,"Tiamat18","left");
				Text.Tint = textColor;
				
				// Centres the text in what remains of the 90 px strip after the icon: layoutHeight
				// 32 and a 40-wide text give X = 32 + 9 = 41.
				Text.X = layoutHeight + (BGTopDividerWidth - layoutHeight - Text.TextWidth)*0.5f;
				
				// Both badges are detached before one is re-added, so None shows neither badge and
				// a state change never leaves both showing.
				this.success.RemoveFromParent();
				this.failed.RemoveFromParent();
				
				if (mode == ConditionMode.Failed)
				{
					this.addChild(failed);
				}
				
				if (mode == ConditionMode.Passed)
				{
					this.addChild(success);
				}
			}
			
			public enum ConditionMode
			{
				None,
				Passed,
				Failed
			}
		}
	}
}

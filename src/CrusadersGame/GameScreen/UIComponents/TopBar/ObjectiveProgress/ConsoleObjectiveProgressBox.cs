/*
 * Re-skins the objective box for console screens. The constructor detaches the base box's bars,
 * garnishes, popout area and backgrounds, and swaps in a single background plus larger drop-shadow
 * title and quest panels. Layout runs the base layout first and then resizes everything against a
 * 680 by 154 reference. It pins the quest panel to the right edge inside the unsafe-side margin
 * and fits the title into the strip above it. ConsoleQuestObjectiveDisplay treats the quest panel
 * the same way, replacing its bar with a console progress bar and its text with shrink-to-fit
 * description text.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

using CrusadersGame.Dialogs;

using CrusadersGame.GameScreen.UIComponents.TopBar;

using CrusadersGame.User;

using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress
{
	public class ConsoleObjectiveProgressBox : ObjectiveProgressBox
	{
		protected Drawable consoleBackground = new Drawable("MainScreen_QuestDPSBG");
		/// <summary>
		/// Candidate fonts that SetTitle passes to SetText, listed from the largest size name down.
		/// </summary>
		private string[] titleFonts = new string[] { "Tiamat36", "Tiamat26", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };

		/// <summary>
		/// Reference size the Layout scale is measured against; a width of 680 gives widthscale 1.
		/// </summary>
		private float baseWidth = 680;
		private float baseHeight = 154;
		
		public ConsoleObjectiveProgressBox(CrusadersGameController controller):base(controller)
		{
			removeChild(popoutBoxIndicator);
			removeChild(areaBar);
			removeChild(leftGarnish);
			removeChild(rightGarnish);
			removeChild(popoutMouseArea);
			removeChild(bgTop);
			removeChild(bgMid);
			addChild(consoleBackground);
			
			// The old title is detached while the field still refers to it; reassigning the field
			// first would leave the base instance attached.
			removeChild(objectiveTitle);
			objectiveTitle = new DropShadowText();
			objectiveTitle.SetText(objectiveTitle.GetText(),"Tiamat26", "center",1);
			objectiveTitle.SetTint(new Color32(255, 200, 0, 255));
			addChild(objectiveTitle);	
			
			removeChild(questDisplay);
			questDisplay = new ConsoleQuestObjectiveDisplay(controller);
			addChild(questDisplay);
		}
		
		public override void Init(AdventureDef adventure)
		{
			base.Init(adventure);
			
		}
		
		public override void UpdateObjective(AdventureDef currentObjective)
		{
			base.UpdateObjective(currentObjective);
			
		}
		
		public override void Layout(int width, int height)
        {
			// The base layout still positions the detached children and lays out questDisplay
			// once; the steps below override every part this screen shows.
			base.Layout(width, height);
			float widthscale = width / baseWidth;

			float divWidth = 421;

			// The negative scale mirrors the background horizontally, and X = width anchors it at
			// the right edge; a 680-wide box gives ScaleX of about -1.62.
			consoleBackground.ScaleX = -width / divWidth;
			consoleBackground.ScaleY = height / baseHeight;
			consoleBackground.X = width;
			
			int padRight = GameSettings.UnsafeSpaceSide;
 
			// The quest panel keeps its 380x116 proportions scaled by width: at width 680 it is
			// 380x116, at 340 it is 190x58.
			questDisplay.Layout((int)(380*widthscale), (int)(116*widthscale));
			questDisplay.X = width - padRight - questDisplay.Width;
			
			objectiveTitle.TextAreaWidth = questDisplay.Width;
			// The title gets the height left over above a full quest panel; for a 680x154 box that
			// is 154 - 116 = 38.
			objectiveTitle.TextAreaHeight = height - 116*widthscale;
			
			// Refits the current text now that the area size is known, so a title set before
			// Layout is resized too.
			SetTitle(objectiveTitle.GetText());
			objectiveTitle.X = questDisplay.X;
			objectiveTitle.Y = 0;
			
            // The quest panel starts just under the rendered title rather than at a fixed offset.
            questDisplay.Y = objectiveTitle.Y + objectiveTitle.TextHeight;
			
			
			
		}

		/// <summary>
		/// Font choice depends on TextAreaHeight, so the result is only sized correctly after
		/// Layout has set that area.
		/// </summary>
		public override void SetTitle(string adventureTitle)
		{
			objectiveTitle.SetText(adventureTitle, objectiveTitle.TextAreaHeight, titleFonts,"center",1.0f);
		}
		

	}
	
	/// <summary>
	/// Quest panel without the icon, border or glow, showing centred drop-shadow description text
	/// above a console progress bar.
	/// </summary>
	public class ConsoleQuestObjectiveDisplay : QuestObjectiveDisplay
	{
        private CrusadersGameController controller;
		
		private string[] textFonts = new string[] { "Tiamat36", "Tiamat26", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };

		private int baseWidth = 380;
		private int baseHeight = 116;
		
		private Drawable testText = new Drawable();
		private Drawable testBar = new Drawable();

		private ConsoleProgressBar consoleProgressBar = new ConsoleProgressBar("MainScreen_AreaBG", "MainScreen_ProgressBar_Yellow", "MainScreen_AreaBorder");
		private string[] choices = new string[] { "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat14", "Tiamat12" };
		public ConsoleQuestObjectiveDisplay(CrusadersGameController controller):base(controller)
		{
			addChild(testText);
			addChild(testBar);
			
			removeChild(questGlowBox);
			removeChild(questIcon);
			removeChild(questIconBorder);
			removeChild(questText);

			questText = new DropShadowText();
			questText.SetText(questText.GetText(),"Tiamat26", "center",1);
			addChild(questText);

			removeChild(questProgress);
			// The console bar becomes the base class's questProgress, so the base UpdateDisplay
			// drives its fill and label.
			questProgress = consoleProgressBar;
			addChild(questProgress);
        }

        protected override string questTextFont
        {
            get { return "Tiamat16"; }
        }

        protected override string questProgressFont
        {
            get { return "Tiamat18"; }
        }

        public override Vector2 QuestIconPosition
        {
            // With the icon removed, the reported icon position is the screen centre of the
            // progress bar.
            get { return new Vector2(this.questProgress.ScreenX + this.questProgress.Width / 2, this.questProgress.ScreenY + this.questProgress.Height/2); }
        }

        protected override int MinProgressHeight
        {
            get { return 30; }
        }

		/// <summary>
		/// Replaces the base layout entirely; unlike the base, it does not call UpdateDisplay.
		/// </summary>
		public override void Layout(int width, int height)
		{
			// The cast keeps the ratio fractional; width 190 gives 0.5 and a pady of 2.
			float widthscale = (float)width / baseWidth;

			int pady =(int)( 4*widthscale );
			int progHeight = 36;
			// The bar is laid out at its 380x36 reference size and then scaled uniformly, so its
			// art keeps its proportions.
			questProgress.Layout(baseWidth, progHeight);
			
			questProgress.ScaleX = questProgress.ScaleY = widthscale;
			
			questProgress.Y = height - questProgress.Height - pady;
			
			questText.TextAreaWidth = width;
			// The text area is whatever lies above the bar, less pady at the top and at the
			// bottom.
			questText.TextAreaHeight = questProgress.Y - 2 *  pady;
			
			SetText();
		}
		
        public override void Init(AreaLevel currentArea)
        {
			
            base.Init(currentArea);

			SetText();
        }
		
		private void SetText()
		{
			// Before Init there is no area, so only the vertical position is updated.
			if (areaLevel != null)
			{
				questText.SetText(areaLevel.QuestDesc, questText.TextAreaHeight, textFonts,"center",1);
			}
			// Centres the text area in the space above the bar; since TextAreaHeight is the bar's
			// Y minus 2*pady, Y comes out equal to pady.
			questText.Y = (questProgress.Y - questText.TextAreaHeight) / 2;
		}

        public override void UpdateDisplay(AreaLevel currentAreaNotUsed)
        {
            base.UpdateDisplay(currentAreaNotUsed);
			
			// The base call adds the completion arrow when the area is complete. Removing it
			// straight after keeps the arrow hidden here, while the bar label still switches to
			// the completed word.
			removeChild(questCompleted);
			
        }

        protected override string[] fontChoices
        {
            get
            {
                return choices;
            }
        }
	}
}

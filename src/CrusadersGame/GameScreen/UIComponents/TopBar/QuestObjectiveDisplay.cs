/*
 * Quest panel for the current area: a bordered quest icon, the quest description fitted beside it,
 * and a progress bar with a count label below. Init picks the area, using the tutorial's fake area
 * when that option is on, and sets the icon by quest type and the text. UpdateDisplay then redraws
 * the bar, the label and the completion arrow from the stored area. Layout sizes everything from
 * the height and also calls UpdateDisplay. Tutorial events re-run Init when the fake_quest option
 * is added or removed, and the unbakeable counter stays raised while the bar animates or the glow
 * flashes.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress;
using CrusadersGame.User;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class QuestObjectiveDisplay : Drawable
	{
		/// <summary>
		/// Floor for the description width, used when the computed box would be narrower.
		/// </summary>
		protected const int MIN_TEXT_WIDTH = 100;
		
		protected AreaLevel areaLevel;

        private CrusadersGameController controller;
		protected ProgressBar questProgress = new ProgressBar("QuestBar_QuestProgressBorder", "QuestBar_QuestProgressBar");
		protected Drawable questIconBorder = new Drawable("QuestBar_QuestContainer");
		protected Drawable questGlowBox = new Drawable("GlowBox");
		protected Drawable questActive = new Drawable();
		protected UniformScaledGraphic questCompleted = new UniformScaledGraphic(22, 18);
		protected UniformScaledGraphic questIcon = new UniformScaledGraphic(51, 51);
		protected Drawable questText = new Drawable();
		private float textBoxWidth;
		/// <summary>
		/// Height the description is scaled to; Init reuses the value from the last Layout, or 60
		/// before any Layout has run.
		/// </summary>
		private int lastQuestAreaHeight = 60;
		/// <summary>
		/// Progress seen at the last update; a later, lower value triggers GlowFlash.
		/// </summary>
		protected int lastProgress;
		SimpleTween glowTween;
		
		/// <summary>
		/// Default candidate list returned by fontChoices, which subclasses can replace.
		/// </summary>
		private string[]choices = new string[] { "Verdana12", "Verdana11", "Verdana10", "Verdana9", "Verdana8", "Verdana7" };
		
        public QuestObjectiveDisplay(CrusadersGameController controller) 
        {
            this.controller = controller;
			addChild(questProgress);
			addChild(questGlowBox);
			addChild(questText);
			addChild(questIcon);
            questIcon.Contents.OnGraphicLoaded += IconChanged;
			addChild(questIconBorder);
			
			questIconBorder.NineRect = new Rect(0.53571427f, 0.64285713f, 0.6357143f, 0.6357143f);
			
			// The glow starts invisible; GlowFlash tweens its alpha.
			questGlowBox.Alpha = 0;
			questGlowBox.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
			questGlowBox.Tint = Color.yellow;

            controller.TutorialEvents.OnTutorialOptionAdded += TutorialOptionAdded;
            controller.TutorialEvents.OnTutorialOptionRemoved += TutorialOptionRemoved;
			
			questCompleted.SetGraphicByName("Icon_QuestCompleteArrow");
			questProgress.TextOffsetY = -2;

			questProgress.OnAnimationChanged += BarAnimating;
        }

        public UniformScaledGraphic QuestIcon { 
            get { return questIcon; }
        }

        protected virtual string questTextFont
        {
            get { return "Verdana12"; }
        }

        protected virtual string questProgressFont
        {
            get { return "Verdana12"; }
        }

        public virtual Vector2 QuestIconPosition
        {
            get { return new Vector2(this.ScreenX + this.questIconBorder.X + this.questIconBorder.Width / 2, this.ScreenY + this.questIconBorder.Y + this.questIconBorder.Height / 2); }
        }

		public Drawable QuestText { get { return questText; } }

		private void IconChanged(Drawable obj)
        {
            IncrementUnbakeableComponents();
            DecrementUnbakeableComponents();
        }

		/// <summary>
		/// Keeps the counter raised for as long as the bar animates; each true must be matched by a
		/// false to keep it balanced.
		/// </summary>
		private void BarAnimating(bool animating)
		{
			if (animating)
			{
				this.IncrementUnbakeableComponents();
			}
			else
			{
				this.DecrementUnbakeableComponents();
			}
		}

        /// <summary>
        /// Switches the panel to the tutorial's fake area when that option appears;
        /// TutorialOptionRemoved switches it back to the campaign area.
        /// </summary>
        private void TutorialOptionAdded(string option)
        {
            if (option == "fake_quest")
            {
                this.Init(controller.TutorialController.FakeArea);
            }
        }

        private void TutorialOptionRemoved(string option)
        {
            if (option == "fake_quest")
            {
                this.Init(controller.ActiveCampaignData.CurrentArea);
            }
        }

        protected virtual int MinProgressHeight
        {
            get { return 19; }
        }
		/// <summary>
		/// With the default height 66, the bar height is (int)(66*30/127) = 15, raised to the
		/// MinProgressHeight floor of 19. The icon box is then 66 - 19 - 15 = 32 and the icon 24.
		/// The bar starts 7 px below the icon box, and its fill area is inset 3 px.
		/// </summary>
		public virtual void Layout(int width, int height = 66)
		{
			float baseHeight = 127;

            int questBarHeight = (int)(height * (30 / baseHeight));
            if (questBarHeight < MinProgressHeight) 
	        {
                questBarHeight = MinProgressHeight;
	        }
            int questIconHeight = height - questBarHeight - 15;
            int textOffset = 10;
			
			questIconBorder.GetSprite().SetFrame(0);
            
			questIconBorder.Width = questIconBorder.Height = questIconHeight;

			questText.Y = -3;
            questText.X = questIconBorder.Width + textOffset;
			// Subtracts (icon box - 10) twice; with the 32 px box that removes 44, and the result
			// is floored at MIN_TEXT_WIDTH.
			textBoxWidth = width - (questIconBorder.Width - textOffset) * 2;
			questText.TextAreaWidth = textBoxWidth <= MIN_TEXT_WIDTH ? MIN_TEXT_WIDTH : textBoxWidth;
			lastQuestAreaHeight = (int)(questIconBorder.Y + questIconBorder.Height+7);
			ScaleText(lastQuestAreaHeight);
			
			questIcon.SetSize( (int)((questIconHeight-8) ),(int)((questIconHeight-8) ));

			questGlowBox.Width = questIconBorder.Width + textBoxWidth+30;
			questGlowBox.Height = questIconBorder.Height+50;
			questGlowBox.X = 5;
			questGlowBox.Y = -questGlowBox.Height/2;
			
			questCompleted.SetSize(questIcon.MaxWidth, questIcon.MaxHeight);
			questCompleted.X = questIconBorder.X + (questIconBorder.Width - questCompleted.MaxWidth) / 2 + 3;
			questCompleted.Y = questIconBorder.Y + (questIconBorder.Height - questCompleted.MaxHeight) / 2 + 2;
			
			int barwidth = width - 3;
            questProgress.X = 3;
			questProgress.Y = questIconBorder.Y + questIconBorder.Height+7;
			
			questProgress.SetProgressBarMaxSize(new Rect(3,3,barwidth-6, questBarHeight-7));

            questProgress.Layout(barwidth, questBarHeight);

            // The argument is ignored; UpdateDisplay works from the stored areaLevel and does
            // nothing before Init.
            this.UpdateDisplay(null);
		}
		
		protected virtual string[] fontChoices
		{
			get { return choices;}
		}
		
		protected void ScaleText(float height)
		{
			questText.ScaleTextToFit(height, fontChoices);
			// Centres the scaled text height within the given height, keeping the -3 offset.
			questText.Y = -3 + (height - (questText.TextHeight * questText.ScaleX)) / 2;
			
		}

		
        /// <summary>
        /// currentArea must not be null unless the fake tutorial area applies, since its AreaDef
        /// and QuestDef are read. Quest types not handled in the switch keep the previous icon.
        /// </summary>
        public virtual void Init(AreaLevel currentArea)
        {

            if (controller.TutorialActive && controller.TutorialController.Option("fake_quest"))
            {
                this.areaLevel = controller.TutorialController.FakeArea;
            }
            else
            {
                this.areaLevel = currentArea;
            }

            switch (this.areaLevel.AreaDef.QuestDef.QuestType)
	        {
                case QuestDef.QuestTypes.Boss:
                    this.questIcon.SetGraphicByName("Icon_KillBoss");
                    break;
                case QuestDef.QuestTypes.Collect:
                case QuestDef.QuestTypes.Tutorial:
                    questIcon.SetGraphicByID(this.areaLevel.AreaDef.QuestDef.QuestItemGraphic);
                    break;
                case QuestDef.QuestTypes.Kill:
                case QuestDef.QuestTypes.KillStaticMonsters:
                    this.questIcon.SetGraphicByName("Icon_KillMonster");
		            break;
	        }
	        
            // Set before UpdateDisplay so that the recorded progress equals the current one and
            // Init never fires a glow flash.
            this.lastProgress = (this.areaLevel.QuestAmount - this.areaLevel.QuestRemaining);

            removeChild(questCompleted);

            questText.SetText(this.areaLevel.QuestDesc, this.questTextFont, "left", .8f);
	        ScaleText(lastQuestAreaHeight);
	        
	        UpdateDisplay(areaLevel);
		}

		

        public virtual void UpdateDisplay(AreaLevel currentAreaNotUsed)
        {
            if (areaLevel != null)
            {
                IncrementUnbakeableComponents();

                int progress = areaLevel.QuestAmount - areaLevel.QuestRemaining;
                // An amount of 10 with 4 remaining gives progress 6, fill 0.6, and a label of
                // "6/10 " followed by the progress description.
                float fill = ((float)progress / (float)areaLevel.QuestAmount);

                questProgress.UpdateBar(fill);

                if (areaLevel.AreaDef.QuestDef.QuestType == QuestDef.QuestTypes.Tutorial)
                {
                    // Tutorials don't have "remaining" quests, hide.
                    questProgress.OverrideText(string.Empty, "Verdana9");
                }
                else
                {
                    questProgress.OverrideText(progress + "/" + areaLevel.QuestAmount + " " + areaLevel.QuestProgressDesc, this.questProgressFont);
                }
                
                // Fires only when progress falls below the last recorded value, not when it rises.
                if(lastProgress > progress)
                {
                	GlowFlash();
                }
                lastProgress = progress;
                

                // Completion replaces the count label set above and shows the arrow.
                if (areaLevel.IsComplete)
                {
                    questProgress.OverrideText(CrusadersGameDataSet.Instance.GetTextDefineByKey("completed_word"), this.questProgressFont);
                    addChild(questCompleted);
                }
				else
				{
                    removeChild(questCompleted);
				}
				
				// Centres the icon in its border, offset 2 px right and down.
				questIcon.X = (questIconBorder.Width - questIcon.MaxWidth) / 2 + 2;
				questIcon.Y = (questIconBorder.Height - questIcon.MaxHeight) / 2 + 2;

                this.DecrementUnbakeableComponents();
            }
        }

        public int BackgroundWidth
        {
            get { return (int)this.questIconBorder.Width; }
        }
        
        public void GlowFlash()
        {
        	IncrementUnbakeableComponents();
        	// Tweens the glow's alpha; the counter raised above stays raised until GlowDone runs
        	// when the tween finishes.
        	glowTween = new SimpleTween((v)=>{questGlowBox.Alpha = v;}, SimpleTween.TweenType.QuadEaseIn, .5f, 0, 1, false);
        	glowTween.OnFinish = GlowDone;
        }
        
        private void GlowDone()
        {
        	DecrementUnbakeableComponents();
        }

        public virtual void ShowQuestDescriptionPopup()
		{}
		
		public void Update(float timeElapsed)
        {
            // Advances the bar's animation using the elapsed time forwarded by the owning box.
            questProgress.Update(timeElapsed);
        }
    }
}

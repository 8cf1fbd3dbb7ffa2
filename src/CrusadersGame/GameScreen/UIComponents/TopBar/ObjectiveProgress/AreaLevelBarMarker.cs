/*
 * Draws one level marker of the area bar in one of three base looks: available, current or locked.
 * It can add a pulsing glow, a lock or unlock icon, a boss skull and a level number. Init detaches
 * every state child and reattaches the ones its flags call for, so a marker can be reused for any
 * level. Layout sizes and centers those children for a given size. Only the available look
 * forwards clicks through OnClick, and the glow pulses through a tween that restarts itself while
 * the glow is attached.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress
{
    public class AreaLevelBarMarker : Drawable
    {
        protected Drawable selectBoxBox = new Drawable();
        protected Drawable selectedBox = new Drawable("QuestBar_AreaMarkerOpen");
        protected DrawableButton lockedBox = new DrawableButton("QuestBar_AreaMarkerLocked", string.Empty);

        protected DrawableButton greenBox = new DrawableButton("QuestBar_AreaMarkerGreen", string.Empty);
        protected DrawableButton greenGlow = new DrawableButton("QuestBar_AreaMarkerGreenGlow", string.Empty);
        protected Drawable questCompleteBox = new Drawable("QuestBar_CompletedBox");
        protected Drawable currentQuestBox = new Drawable("QuestBar_SelectedBox");
        protected UniformScaledGraphic lockIcon = new UniformScaledGraphic("Icon_UI_Lock", 18, 25);
        protected UniformScaledGraphic unlockIcon = new UniformScaledGraphic("Icon_UI_Unlock", 18, 25);
        protected UniformScaledGraphic skull = new UniformScaledGraphic("Icon_UI_BossSkull", 24, 24);
        protected Drawable levelNumberText = new Drawable();
        private string numberFont = "Tiamat18";

        public AreaLevelBarMarker(CrusadersGameController controller)
        {
            this.controller = controller;
            SetGameObjectName("AreaLevelBarCircle");
            skull.MouseChildren = false;
            skull.MouseEnabled = false;
            // Initial width of the green graphic, kept as the reference size for scaling the glow
            // in Layout.
            baseWidth = greenBox.Width;
            unlockIcon.MouseEnabled = false;
            greenGlow.MouseEnabled = false;
            unlockIcon.MouseChildren = false;
            greenGlow.MouseChildren = false;
            // The current-level look nests currentQuestBox inside selectBoxBox, which sits inside
            // selectedBox.
            selectedBox.addChild(selectBoxBox);
            selectBoxBox.addChild(currentQuestBox);
            selectBoxBox.NineRect = CenterNineRect;
            addChild(lockedBox);
            selectedBox.NineRect = CenterNineRect;

            // Only greenBox is wired to Clicked, so locked and current markers report no clicks.
            greenBox.OnClick = Clicked;
            lockedBox.MinimumClickRegionSize = 20;
            greenBox.MinimumClickRegionSize = 20;
            greenGlow.MinimumClickRegionSize = 20;
            greenBox.addChild(questCompleteBox);
        }

        public virtual void Layout(int width, int height)
        {
            // Markers narrower than 26 pixels use the smaller font. At the area bar's height of 30
            // the marker is 27 wide and keeps Tiamat18. The font takes effect at the next SetText
            // in Init.
            numberFont = width < 26 ? "Tiamat14" : "Tiamat18";
            selectedBox.Width = width;
            selectedBox.Height = height;
            // baseWidth is a float, so this is a fractional scale, and both axes use the width as
            // reference.
            greenGlow.ScaleX = width / baseWidth;
            greenGlow.ScaleY = height / baseWidth;

            selectBoxBox.X = (selectedBox.Width - selectBoxBox.Width) / 2;
            selectBoxBox.Y = -2;
            currentQuestBox.X = (selectBoxBox.Width - currentQuestBox.Width) / 2;
            currentQuestBox.Y = -3;

            lockedBox.SetWidth(width);
            lockedBox.SetHeight(height);
            greenBox.SetWidth(width);
            greenBox.SetHeight(height);
            questCompleteBox.X = (greenBox.Width - questCompleteBox.Width) / 2;
            questCompleteBox.Y = -3;
            skull.SetSize(width - 6, height - 12);
            skull.X = (lockedBox.Width - skull.MaxWidth) / 2;
            skull.Y = (lockedBox.Height - skull.MaxHeight) / 2;

            lockIcon.SetSize((int)(width - 6), (int)(height - 12));
            lockIcon.X = ((lockedBox.Width - lockIcon.MaxWidth) / 2) + 1;
            lockIcon.Y = (lockedBox.Height - lockIcon.MaxHeight) / 2;

            unlockIcon.SetSize((int)(width - 6), (int)(height - 12));
            unlockIcon.X = lockIcon.X ;
            unlockIcon.Y = lockIcon.Y ;

            // Centers whatever text is already set; Init centers it again after changing the text.
            levelNumberText.X = (lockedBox.Width - levelNumberText.TextWidth) / 2;
            levelNumberText.Y = (lockedBox.Height - levelNumberText.TextHeight) / 2;
        }

        public virtual void Init(int levelNumber, bool available, bool currentLevel, bool showSkull, bool completed, bool glow = false)
        {
            // Clears every state child first so repeated Init calls never stack looks.
            removeChild(unlockIcon);
            removeChild(lockIcon);
            removeChild(greenGlow);
            removeChild(greenBox);
            removeChild(selectedBox);
            removeChild(lockedBox);
            removeChild(levelNumberText);
            removeChild(skull);
            CurrentlySelected = currentLevel;

            if (completed)
            {
                greenBox.addChild(questCompleteBox);
            }
            else
            {
                greenBox.removeChild(questCompleteBox);
            }

            // An available level that is not current shows the green button. The current level
            // shows the selected look even if it is not available, and anything else shows locked.
            if (available && !currentLevel)
            {
                addChild(greenBox);
            }
            else if (currentLevel)
            {
                addChild(selectedBox);
            }
            else
            {
                addChild(lockedBox);
                // On a page's last marker the skull replaces the lock icon.
                if (!showSkull)
                    addChild(lockIcon);
            }

            // A glowing marker, the newest unlocked level, overlays the glow on its base look,
            // plus an unlock icon unless it shows the skull.
            if (glow)
            {
                addChild(greenGlow);
                if (!showSkull)
                    addChild(unlockIcon);
                StartGlowTween();
            }
            else
            {
                glowTween.Stop();
            }

            
            levelNumberText.SetText("" + levelNumber, numberFont);
            if (showSkull)
            {
                addChild(skull);
            }
            else
            {
                // Numbers show only on available markers without glow or skull; locked markers
                // show the lock icon instead.
                if (available && !glow)
                    addChild(levelNumberText);
                levelNumberText.X = (lockedBox.Width - levelNumberText.TextWidth) / 2;
                levelNumberText.Y = (lockedBox.Height - levelNumberText.TextHeight) / 2;
            }
        }

        private SimpleTween glowTween = new SimpleTween();

        private void StartGlowTween()
        {
            // Runs only while greenGlow is attached, so removing it in Init ends the restart loop
            // below.
            if (greenGlow.Parent != null)
            {
                // Playback is scaled by the inverse of the game's time multiplier: at a multiplier
                // of 2, TimeScale is 0.5.
                glowTween.TimeScale = 1f / controller.Game.CurrentTimeScaleMultiplier;
                if (!glowTween.Active)
                    glowTween.Init((f) => { greenGlow.Alpha = (float)System.Math.Sin(f); }, SimpleTween.QuadEaseIn, 0, (float)System.Math.PI, 1);
                // Calling itself at each finish keeps the pulse going.
                glowTween.OnFinish = StartGlowTween;
            }
        }

        public System.Action<AreaLevelBarMarker> OnClick;
        public bool CurrentlySelected;
        private float baseWidth;
        private CrusadersGameController controller;
        private void Clicked()
        {
            if (OnClick != null)
                OnClick(this);
        }
    }
}

/*
 * A debug admin dialog that changes live game state directly from a grid of buttons and two
 * sliders. It can add gold or unlocked areas, raise hero levels, flip static hero-attack and
 * monster-speed multipliers, toggle bloom and UI alpha, and start testers or a graphics cache
 * pass. Show must run before use: it captures the game controller, pauses an active tutorial,
 * fills the debug texts, then attaches the dialog. Hide resumes the tutorial. Handlers that read
 * the controller field depend on Show having run first. Account reset goes through a confirm box,
 * then a server call, then a restart notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;

using CrusadersGame;
using BestHTTP;

namespace CrusadersGame.Dialogs.Admin
{
    
    /// <summary>
    /// Built once with its parent clip. Every button and slider is attached and wired in the
    /// constructor, while the values shown in the debug text are computed on each call to Show.
    /// </summary>
    public class AdminDialog : Dialog
    {
        /// <summary>
        /// Framed panel sized from boxWidth and boxHeight; its close control calls CloseClicked.
        /// </summary>
        GenericDialogBackground background;
        /// <summary>
        /// Created lazily by TestMonsters and rebuilt whenever the previous instance has been
        /// detached from its parent; Update forwards frames to it.
        /// </summary>
        MonsterTester monsterTester;
        /// <summary>
        /// Created once by TestBackgroundSeams and kept; Update forwards frames to it from then on.
        /// </summary>
        BackgroundSeamTester backgroundTest;

        int boxWidth = 770;
        int boxHeight = 500;

        DrawableButton goldButton = new DrawableButton("Button_SimpleGreen", "Add Gold");
        DrawableButton areaButton = new DrawableButton("Button_SimpleGreen", "Add Areas");

        DrawableButton levelButton = new DrawableButton("Button_SimpleGreen", "+150 Hero Levels");
        DrawableButton resetAccountButton = new DrawableButton("Button_SimpleGreen", "RESET ACCOUNT");

        DrawableButton cacheAllGraphics = new DrawableButton("Button_SimpleGreen", "Cache Graphics");
        DrawableButton viewBackgrounds = new DrawableButton("Button_SimpleGreen", "View Backgrounds");
        DrawableButton testMonsters = new DrawableButton("Button_SimpleGreen", "Test Monsters");

        DrawableButton activateGamepad = new DrawableButton("Button_SimpleGreen", "Enable Gamepad");


        /// <summary>
        /// Single reusable instance; CacheGraphicsClicked attaches it only when it has no parent,
        /// and it detaches itself when finished.
        /// </summary>
        AdminCacheGraphicsDisplay cacheGraphicsDisplay = new AdminCacheGraphicsDisplay();
	
	
        /// <summary>
        /// Local record of the bloom state, false at start and flipped on every ToggleBloom.
        /// </summary>
        bool bloomed;

        Slider goldSlider = new Slider(true);
        Slider areaSlider = new Slider(true);


        DrawableButton testResume = new DrawableButton("Button_SimpleGreen", "Test Resume");
        DrawableButton breakdown = new DrawableButton("Button_SimpleGreen", "DPS Breakdown");
        DrawableButton prestige = new DrawableButton("Button_SimpleGreen", "Prestige");

        DrawableButton swirl = new DrawableButton("Button_SimpleGreen", "LSD Maaaaaaaaan");
        DrawableButton ultimateAttacks = new DrawableButton("Button_SimpleGreen", "Ult-Attacks Only");
        DrawableButton ultimateAttacksFast = new DrawableButton("Button_SimpleGreen", "Fast Ultimates");
        DrawableButton noAttacks = new DrawableButton("Button_SimpleGreen", "No Attacks");

        DrawableButton slowMonsters = new DrawableButton("Button_SimpleGreen", "Slow Monsters");

        DrawableButton bloom = new DrawableButton("Button_SimpleGreen", "Bloom Background");

        DrawableButton toggleUI = new DrawableButton("Button_SimpleGreen", "Toggle UI Alpha");


        DrawableButton stopEvent = new DrawableButton("Button_SimpleGreen", "Stop Event");



        Drawable debugMonsterHealth = new Drawable();
        Drawable debugIdleGold = new Drawable();
        Drawable userID = new Drawable();

        List<DrawableButton> buttons = new List<DrawableButton>();


        Drawable drawablesText = new Drawable();

        /// <summary>
        /// Replaced by 10^val on every slider change; the constructor calls GoldSliderChanged(10),
        /// so the amount is 10^10 before any click.
        /// </summary>
        double goldToAdd = 10e3;
        /// <summary>
        /// Matches the area slider's starting value of 50, which AreaSliderChanged sets again in
        /// the constructor.
        /// </summary>
        int areasToAdd = 50;

        /// <summary>
        /// If set, it is invoked with false when the dialog is closed.
        /// </summary>
        System.Action<bool> callbackFunction;
        /// <summary>
        /// Null until Show assigns it; SetUIAlpha, ToggleUI and BreakdownClicked use it without a
        /// null check.
        /// </summary>
        CrusadersGameController controller;

        public AdminDialog(Drawable parentClip)
            : base(parentClip)
        {
            this.background = new GenericDialogBackground("Admin", this.boxWidth, this.boxHeight, new System.Action(this.CloseClicked), false, true);
            // Registers with the dialog manager so that Update runs each frame and reaches the
            // testers.
            DialogManager.Instance.AddDialogToUpdate(this);
            this.SetGameObjectName("Admin Dialog");
            addChild(background);

            goldButton.MatchTextSize = false;
            areaButton.MatchTextSize = false;
            levelButton.MatchTextSize = false;

            // Layout cursor for the list of buttons: the first column starts at x 25, y 40.
            int currentY = 40;
            int currentX = 25;

            buttons.Add(levelButton);
            buttons.Add(resetAccountButton);

            buttons.Add(testResume);
            buttons.Add(breakdown);
            buttons.Add(prestige);

            buttons.Add(swirl);
            buttons.Add(ultimateAttacks);
            buttons.Add(ultimateAttacksFast);
            buttons.Add(noAttacks);
            buttons.Add(bloom);

            buttons.Add(slowMonsters);

            buttons.Add(cacheAllGraphics);
            buttons.Add(viewBackgrounds);
            buttons.Add(testMonsters);


            buttons.Add(toggleUI);

            buttons.Add(stopEvent);

            buttons.Add(activateGamepad);


            // This is a y limit, not a count. Button k gets y = 40 + 35k, and after the 11th
            // button (y 390) the cursor reaches 425 > 400, so it wraps to y 40 and moves 140 px
            // right. The 17 listed buttons fill one column of 11 and a second column of 6, at x
            // 165.
            int buttonsPerColumn = 400;
            foreach (DrawableButton button in buttons)
            {
                button.X = currentX;
                button.Y = currentY;
                currentY += 35;
                if (currentY > buttonsPerColumn)
                {
                    currentY = 40;
                    currentX += 140;
                }
                button.MatchTextSize = false;
                button.SetWidth(120);
            }

            userID.X = 20f;
            userID.Y = 10f;

            this.addChild(this.userID);
            // Shows the current user ID in the top-left corner so the account being changed is
            // visible.
            this.userID.SetText("UserID:" + GameSettings.UserID, "Verdana12", "left", 1f);

            // The gold and area buttons are kept out of the buttons list and are placed by hand at
            // x 330, each with its slider underneath.
            this.addChild(this.goldButton);
            this.addChild(this.areaButton);
            this.addChild(this.goldSlider);
            this.addChild(this.areaSlider);

            this.addChild(this.levelButton);
            this.addChild(this.resetAccountButton);

            this.addChild(this.testResume);

            this.addChild(this.breakdown);

            this.addChild(this.prestige);

            this.addChild(this.swirl);

            this.addChild(this.ultimateAttacks);
            this.addChild(this.ultimateAttacksFast);

            this.addChild(this.noAttacks);

            this.addChild(this.bloom);

            this.addChild(this.slowMonsters);
            this.addChild(cacheAllGraphics);
            this.addChild(viewBackgrounds);
            this.addChild(testMonsters);

            addChild(toggleUI);

            addChild(stopEvent);

            addChild(activateGamepad);
            this.addChild(this.debugMonsterHealth);
            this.addChild(this.drawablesText);

            this.addChild(this.debugIdleGold);

            // The change handlers are called directly after Init, so the button labels and the
            // stored amounts match the sliders' starting values.
            this.goldSlider.Init(10, 1, 50, new System.Action<int>(this.GoldSliderChanged), string.Empty);
            this.areaSlider.Init(50, 1, 50, new System.Action<int>(this.AreaSliderChanged), string.Empty);
            this.goldSlider.ShowValue = false;
            this.areaSlider.ShowValue = false;
            this.GoldSliderChanged(10);
            this.AreaSliderChanged(50);
            this.goldButton.MatchTextSize = false;
            this.goldButton.SetWidth(120);
            this.areaButton.MatchTextSize = false;
            this.areaButton.SetWidth(120);
            this.goldButton.X = 330f;
            this.goldButton.Y = 40f;
            // Each slider is as wide as its button and half as tall, inset 3 px, and sits right
            // under the button. The area button sits 10 px below the gold slider.
            this.goldSlider.Layout((int)this.goldButton.Width, (int)this.goldButton.Height / 2);
            this.goldSlider.X = this.goldButton.X + 3f;
            this.goldSlider.Y = this.goldButton.Y + this.goldButton.Height;
            this.areaButton.X = this.goldButton.X;
            this.areaButton.Y = this.goldSlider.Y + this.goldSlider.Height + 10f;
            this.areaSlider.Layout((int)this.areaButton.Width, (int)this.areaButton.Height / 2);
            this.areaSlider.X = this.areaButton.X + 3f;
            this.areaSlider.Y = this.areaButton.Y + this.areaButton.Height;

            // The drawable-count list goes in a 250 px wide column at x 500; Show fills it.
            this.drawablesText.X = 500f;
            this.drawablesText.TextAreaWidth = 250f;
            this.drawablesText.Y = 25f;
            this.DialogWidth = this.boxWidth;

            // Monster-health and idle-gold texts sit near the bottom of the box and are filled by
            // Show.
            this.debugMonsterHealth.TextAreaWidth = 320f;
            this.debugMonsterHealth.X = 40f;
            this.debugMonsterHealth.Y = (float)(this.boxHeight - 50);


            this.debugIdleGold.TextAreaWidth = 320f;
            this.debugIdleGold.X = 40f;
            this.debugIdleGold.Y = (float)(this.boxHeight - 70);

            // The gold and area handlers read goldToAdd and areasToAdd when clicked, so the latest
            // slider positions apply.
            goldButton.OnClick = this.GoldClicked;
            areaButton.OnClick = this.AreaClicked;
            levelButton.OnClick = this.LevelClicked;
            resetAccountButton.OnClick = this.ResetClicked;

            testResume.OnClick = TestResumeClicked;
            breakdown.OnClick = BreakdownClicked;
            swirl.OnClick = SwirlClicked;
            this.ultimateAttacks.OnClick = this.UltimateAttacks;
            this.ultimateAttacksFast.OnClick = this.UltimateAttacksFast;
            this.noAttacks.OnClick = this.NoAttacks;
            this.bloom.OnClick = this.ToggleBloom;
            this.slowMonsters.OnClick = this.ToggleSlowMonsters;
            this.prestige.OnClick = this.PrestigeClicked;
            cacheAllGraphics.OnClick = CacheGraphicsClicked;
            viewBackgrounds.OnClick = TestBackgroundSeams;
            testMonsters.OnClick = TestMonsters;
            toggleUI.OnClick = this.ToggleUI;

            stopEvent.OnClick = this.StopEvent;
            activateGamepad.OnClick = this.EnableGamepad;
        }

        private void EnableGamepad()
        {
        }

        private void StopEvent()
        {
            // Does nothing when no special event is active.
            CrusadersGame.SpecialEvent.SpecialEventHandler activeEvent = CrusadersGame.User.UserData.Instance.SpecialEvents.GetActiveEvent();
            if (activeEvent != null)
            {
                activeEvent.StopActiveEvent();
            }
        }

        /// <summary>
        /// Sets the same alpha on five game-screen UI elements: top bar, bottom bar, chat box,
        /// ultimates bar and inventory button.
        /// </summary>
        private void SetUIAlpha(float alpha)
        {
            controller.GameScreen.UIController.TopBar.Alpha = alpha;
            controller.GameScreen.UIController.BottomBar.Alpha = alpha;
            controller.GameScreen.UIController.ChatBox.Alpha = alpha;
            controller.GameScreen.UIController.UltimatesBar.Alpha = alpha;
            controller.GameScreen.UIController.InventoryButton.Alpha = alpha;
        }

        private void ToggleUI()
        {
            // The top bar's alpha stands for the state of all five: exactly 0 restores them to 1,
            // and any other value hides them all.
            if (controller.GameScreen.UIController.TopBar.Alpha == 0)
            {
                SetUIAlpha(1);
            }
            else
            {
                SetUIAlpha(0);
            }
        }

		private void TestMonsters()
        {
            // A new tester is made when none exists or the last one was detached. It goes on the
            // active game screen's UI layer, Init runs after attaching, and the dialog closes.
            // While a tester is still attached, clicks do nothing.
            if (monsterTester == null || !monsterTester.HasParent)
            {
                monsterTester = new MonsterTester(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
                CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController.GameScreen.UILayer.addChild(monsterTester);
                monsterTester.Init();

                CloseClicked();
            }
        }

        public void TestBackgroundSeams()
        {
            // Made at most once and added to the game root; later clicks do nothing.
            if(backgroundTest == null)
            {
                backgroundTest = new BackgroundSeamTester();
                CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController.Game.Root.addChild(backgroundTest);

                backgroundTest.Init();
            }
            
        }

        private void CacheGraphicsClicked()
        {
            // The parent check stops a second run while one is still showing. The display is
            // centred in the background, e.g. x = (bgWidth − width) / 2, and OnFinished detaches
            // it so a later click can start again.
            if (!cacheGraphicsDisplay.HasParent)
            {
                this.addChild(this.cacheGraphicsDisplay);
                this.cacheGraphicsDisplay.X = (this.background.Width - this.cacheGraphicsDisplay.Width) / 2f;
                this.cacheGraphicsDisplay.Y = (this.background.Height - this.cacheGraphicsDisplay.Height) / 2f;
                this.cacheGraphicsDisplay.OnFinished = delegate() {
                    this.removeChild(this.cacheGraphicsDisplay);
                };
                this.cacheGraphicsDisplay.LoadAllGraphics();
            }
        }

        private void ToggleSlowMonsters()
        {
            // Switches between normal speed and a tenth of it. Any value other than exactly 1 is
            // reset to 1.
            if (Monster.ADMIN_SPEED_OVERRIDE == 1f)
            {
                Monster.ADMIN_SPEED_OVERRIDE = .1f;
            }
            else
            {
                Monster.ADMIN_SPEED_OVERRIDE = 1f;
            }
        }

        private void ToggleBloom()
        {
            CrusadersGame.GameScreen.ActiveCampaignData ac = CrusadersGame.User.UserData.Instance.ActiveCampaignData;
            // Passes the negated local flag to the game screen and then flips the flag, so the two
            // stay in step only through this method.
            CrusadersGame.User.UserData.Instance.GameRef.GetGameScreen().BloomBackground(!this.bloomed);
            this.bloomed = !this.bloomed;

            
        }

        private void NoAttacks()
        {
            // A base multiplier of 0 counts as "on". That includes the state left by
            // UltimateAttacks, so clicking here then sets both multipliers back to 1. Otherwise
            // both are set to 0.
            if (Hero.AdminBaseAttackCooldownMultiplier == 0)
            {
                Hero.AdminBaseAttackCooldownMultiplier = 1;

                Hero.AdminUltimateAttackCooldownMultiplier = 1;
            }
            else
            {
                Hero.AdminBaseAttackCooldownMultiplier = 0;

                Hero.AdminUltimateAttackCooldownMultiplier = 0;
            }
        }

        private void UltimateAttacks()
        {
            // Sets the base multiplier to 0 and the ultimate multiplier to 150. NoAttacks later
            // sees the 0 and restores both to 1.
            Hero.AdminBaseAttackCooldownMultiplier = 0;

            Hero.AdminUltimateAttackCooldownMultiplier = 150;
        }

        private void UltimateAttacksFast()
        {
            // Sets only the ultimate multiplier, to 150, and leaves the base multiplier as it is.
            Hero.AdminUltimateAttackCooldownMultiplier = 150;
        }

        private void SwirlClicked()
        {
            // Each click adds another swirl effect to the root and another per-frame handler.
            // Keypad plus or minus changes the radius by 40; with left Ctrl held, the time scale
            // is multiplied or divided by 1.2 instead. The centre follows the mouse every frame.
            SwirlEffect test = new SwirlEffect();
            test.Radius = 200;
            Drawable.Root.AddLiveEffect(test);
            EnterFrameManager.Instance.Add(new object(), (timeElapsed) => {
                if (Input.GetKeyDown(KeyCode.KeypadPlus)) {
                    if (Input.GetKey(KeyCode.LeftControl)) test.TimeScale *= 1.2f;
                    else test.Radius += 40;
                }
                if (Input.GetKeyDown(KeyCode.KeypadMinus)) {
                    if (Input.GetKey(KeyCode.LeftControl)) test.TimeScale /= 1.2f;
                    else test.Radius -= 40;
                }
                test.Offset = new Vector2(MouseUpdater.MousePos.x, MouseUpdater.MousePos.y);
            }, false);
        }

        private void BreakdownClicked()
        {
            // Uses the controller captured by Show.
            new EffectBreakdown(controller).ProduceBreakdown();
        }

        private void TestResumeClicked()
        {
            // Hides the dialog first, then sets a flag that clears and reloads the game on its
            // next update.
            this.Hide(false);
            CrusadersGame.User.UserData.Instance.GameRef.ClearAndReloadOnNextUpdate = true;
        }

        private void GoldBigClicked()
        {
            // Adds a fixed 10^25 gold to the active campaign, separate from the slider amount.
            CrusadersGame.GameScreen.ActiveCampaignData ac = CrusadersGame.User.UserData.Instance.ActiveCampaignData;

            ac.AddGold(Math.Pow(10, 25), true);
        }

        private void PrestigeClicked()
        {
            CrusadersGame.User.UserData.Instance.ResetHandler.ShowSoftResetWarningDialog();
        }

        private void LevelClicked()
        {
            // Adds 150 to every hero's level and fires a hero-changed event for each one, then
            // refreshes the displayed values once after the loop.
            List<Hero> heroes = CrusadersGame.User.UserData.Instance.HeroHandler.Heroes;
            foreach (Hero hero in heroes)
            {
                hero.Level = hero.Level + 150;
                CrusadersGame.User.UserData.Instance.ActiveCampaignData.EventDispatcher.FireHeroChanged(hero);

            }
            CrusadersGame.User.UserData.Instance.ActiveCampaignData.DisplayValuesUpdated(CrusadersGame.GameScreen.ActiveCampaignData.AnimateDPSMode.Default, false);

        }

        public void CloseClicked()
        {
            // Reports false to the callback, if one is set, before hiding.
            if (this.callbackFunction != null)
            {
                this.callbackFunction(false);
            }
            this.Hide(false);
        }

        public override void Hide(bool instant = false)
        {
            // Resumes a tutorial that Show paused. Skipped if Show never set the controller.
            if (controller != null)
            {
                if (controller.TutorialActive)
                {
                    controller.TutorialController.ResumeAfterDialog();
                }
            }

            base.Hide(instant);
        }

        private void GoldSliderChanged(int val)
        {
            // The slider value is a power of ten: val 10 gives 1e10, and the label shows it
            // through the big-number formatter, e.g. "+… Gold".
            this.goldToAdd = Math.Pow(10.0, val);
            this.goldButton.SetButtonText(
                "+" +
                Utils.FormatBigNumber(
                    goldToAdd, 
                    false) + 
                " Gold", 
                "Tiamat14", 
                "left", 
                1f);
        }

        private void AreaSliderChanged(int val)
        {
            // The label shows the plain count, e.g. "+50 Areas".
            this.areasToAdd = val;
            this.areaButton.SetButtonText("+" + this.areasToAdd + " Areas", "Tiamat14", "left", 1f);
        }

        private void GoldClicked()
        {
            CrusadersGame.GameScreen.ActiveCampaignData ac = CrusadersGame.User.UserData.Instance.ActiveCampaignData;

            // Adds the current slider amount to the active campaign's gold.
            ac.AddGold(this.goldToAdd, true);
        }

        private void AreaClicked()
        {
            CrusadersGame.GameScreen.ActiveCampaignData ac = CrusadersGame.User.UserData.Instance.ActiveCampaignData;
            // Raises the highest available area by the slider count, then fires area-changed for
            // the current area so listeners refresh.
            ac.HighestAvailableAreaLevel += this.areasToAdd;
            ac.EventDispatcher.FireAreaChanged(ac.CurrentArea, true);
        }

        private void ResetClicked()
        {
            // The confirm box calls ResetConfirmed with the player's choice; null is passed for
            // the other callback.
            GameDialogs.Instance.ShowPrettyMessageBox(
                "Reset this account? All Data will be unlinked!",
                "Reset!",
                "Nevermind.",
                this.ResetConfirmed,
                null, false);
        }

        private void ResetConfirmed(bool reset)
        {
            if (reset)
            {

                // Saving is turned off before the server request is sent, and nothing here turns
                // it back on, so the session stays unsaved until restart.
                CrusadersGame.User.UserData.Instance.PreventSave = true;
                ServerRequests.Instance.ResetExternalIDLookup(this.ResetReturned);
            }
        }

        private void ResetReturned(Dictionary<string, object> results)
        {
            // The server results are not read. Both buttons lead to ReShowMessage, which shows the
            // same notice again, so it reappears after every dismissal.
            GameDialogs.Instance.ShowPrettyMessageBox("Please close and restart the game to activate reset account.", "Ok", "Sure", this.ReShowMessage, null, false);
        }

        private void ReShowMessage(bool result)
        {
            GameDialogs.Instance.ShowPrettyMessageBox(
                "Please close and restart the game to activate reset account.",
                "Ok",
                "Sure",
                this.ReShowMessage,
                null, false);
        }

        private void UserIDReloaded()
        {
            // Hides the dialog, then clears and reloads the game straight away instead of on the
            // next update.
            this.Hide(false);
            CrusadersGame.User.UserData.Instance.GameRef.ClearAndReload(false);
        }

        public void Show()
        {
            // Taken fresh on every Show, so the handlers use the game screen's current controller.
            controller = CrusadersGame.User.UserData.Instance.GameRef.GetGameScreen().gameController;
            if (controller != null)
            {
                if (controller.TutorialActive)
                {
                    controller.TutorialController.PauseForDialog();
                }
            }

            // The monster health and monster attack DPS line is written only when the controller
            // has current rules. Otherwise the text from an earlier Show stays.
            if (controller != null && controller.CurrentRules != null)
            {
                debugMonsterHealth.SetText(Utils.FormatBigNumber(controller.ActiveCampaignData.CurrentArea.Health, true) + " MHealth\n"
            + Utils.FormatBigNumber(controller.Area.AreaLevel.ComputeMonsterAttackDPS(null, controller.CurrentRules.MonsterLevelOffsets.Damage), true) + " DPS", "Tiamat14", "Center", 1);
            }

            if (controller != null)
            {
                // The idle rate from CalculateIdleGoldRate(1, true) is multiplied by 60 and shown
                // next to the per-minute admin rate for comparison.
                double actualGoldPerUpdate = controller.ActiveCampaignData.AdminGoldRatePerMinute();

                debugIdleGold.SetText("Idle Gold Rate " + Utils.FormatBigNumber(controller.ActiveCampaignData.CalculateIdleGoldRate(1, true) * 60, true) + " Actual " + Utils.FormatBigNumber(actualGoldPerUpdate, true) + " ", "Tiamat14", "Center", 1f);
            }

            // Marks the dialog active, attaches it to its parent clip, then runs the base show.
            Active = true;

            parentClip.addChild(this);

            ShowDialog();

            // Adds up all drawable counts for the total, then lists the 25 names with the highest
            // counts in descending order, one "name: count" line each.
            int total = Drawable.DrawableCountsByName.Sum(x => x.Value);
            List<KeyValuePair<string, int>> items = Drawable.DrawableCountsByName.OrderByDescending(pair => pair.Value).Take(25).ToList();
            string drawableText = "Total: " + total + "\n";
            foreach (KeyValuePair<string, int> drawableCountName in items)
            {
                drawableText += drawableCountName.Key + ": " + drawableCountName.Value + "\n";
            }

            drawablesText.SetText(drawableText, "Verdana12", "left", 1f);
            
        }

        public override void Update(float timeElapsed)
        {
            // After the base update, frames are forwarded to whichever testers have been created,
            // and only after they exist.
            base.Update(timeElapsed);
            if (backgroundTest != null)
                backgroundTest.Update(timeElapsed);

            if(monsterTester!=null)
                monsterTester.Update(timeElapsed);
        }

       
    }
}

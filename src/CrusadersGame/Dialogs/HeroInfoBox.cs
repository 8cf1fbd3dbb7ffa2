/*
 * Builds the hero information panel: a portrait area with health and stats, a name box, an
 * equipment list, a details pane and a damage box, all inside an inner container placed under a
 * top selector. The constructor assembles the child tree once; Init fills every panel from a hero,
 * subscribes to campaign events the first time a controller is given, picks formation details or
 * the bio for the details pane, and then calls Layout. Campaign events refresh parts of the panel
 * while it stays attached, and InitEmpty hides the contents behind a highlight outline until Init
 * shows them again. On consoles, bumper prompts replace the close and swap buttons.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using CrusadersGame;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.Dialogs.HeroDialog;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
	public class HeroInfoBox : Drawable
    {
        /// <summary>
        /// Optional and supplied by the caller of Init; when it is null the swap button stays
        /// disabled and the close path skips it.
        /// </summary>
        private HeroDialogSwapSeatPanel swapPanel;
        private Action CloseClickedCallback;
        
        private Drawable background = new Drawable("BGStandard");
        private DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);

        private Drawable heroGraphicBG = new Drawable("ContainerBox1");
        private Drawable heroGraphicBGGlow = new Drawable("CharacterSheetGlow");
        private Drawable heroGraphic = new Drawable();

        private HeroInfoFormationBuffs formationBuffs = new HeroInfoFormationBuffs();

        private HeroInfoDetailsDisplay detailsDisplay = new HeroInfoDetailsDisplay();
        private HeroInfoEquipmentDisplay equipmentDisplay = new HeroInfoEquipmentDisplay();
        private HeroInfoNameBox nameBox = new HeroInfoNameBox();

        private HeroInfoHealthBox healthBox = new HeroInfoHealthBox();
        public HeroInfoDetailsDisplay DetailsDisplay { get { return detailsDisplay; } }

        private HeroInfoDamageBox damageBox = new HeroInfoDamageBox();
        public HeroInfoDamageBox DamageBox { get { return damageBox; } }

        private HeroInfoTopSelectorBox topSelectorBox = new HeroInfoTopSelectorBox();
        public HeroInfoTopSelectorBox TopSelectorBox { get { return topSelectorBox; } }

        private HeroInfoStatsDisplay statBox = new HeroInfoStatsDisplay();
        public HeroInfoStatsDisplay StatBox { get { return statBox; } }

        private DrawableButton swapButton = new DrawableButton("Button_SimpleBlue");
        public DrawableButton SwapButton { get { return swapButton; } }

        private Drawable levelUpFlare = new Drawable("LevelUpFlare");

        /// <summary>
        /// An invisible 140-pixel square over the lower portrait that opens the formation details
        /// when clicked.
        /// </summary>
        private Drawable heroCoveringFormationBuffClickRegion = new Drawable();

        private Drawable highlightOutline = new Drawable("UIPhone_HeroInfo_HeroHighlight");

        private CrusadersGameController controller;
        private Hero hero;
        public Hero Hero { get { return hero; } }

        PortraitHandler portraitHandler;

        /// <summary>
        /// Holds every panel except the top selector, background and bumper prompts, so InitEmpty
        /// can hide the contents by removing this one child.
        /// </summary>
        private Drawable innerContainer = new Drawable();

        private ConsoleButton leftBump = new ConsoleButton();
        private ConsoleButton rightBump = new ConsoleButton();
        
        /// <summary>
        /// PortraitHandler is given the portrait drawable, the container it lives in, and the
        /// callbacks for placing an overlay and setting the portrait graphic.
        /// </summary>
        public HeroInfoBox()
        {
            portraitHandler = new PortraitHandler(heroGraphic, innerContainer, PositionOverlay, SetHeroGraphic);

            // The top selector is added before the background, so the background is drawn over it
            // where they overlap; Layout places the background below the selector.
            addChild(topSelectorBox);

            addChild(background);
            addChild(innerContainer);

            innerContainer.addChild(statBox);
            innerContainer.addChild(detailsDisplay);
            innerContainer.addChild(equipmentDisplay);
            innerContainer.addChild(heroGraphicBG);
            innerContainer.addChild(heroGraphicBGGlow);
            innerContainer.addChild(heroGraphic);
            innerContainer.addChild(heroCoveringFormationBuffClickRegion);
            
            innerContainer.addChild(nameBox);
            innerContainer.addChild(healthBox);
            innerContainer.addChild(damageBox);

            innerContainer.addChild(closeButton);

            heroGraphicBG.NineRect = Drawable.CenterNineRect;
            heroGraphicBG.Width = 220;
            heroGraphicBG.Height = 220;

            heroGraphicBGGlow.NineRect = Drawable.CenterNineRect;
            heroGraphicBGGlow.Width = 220;
            heroGraphicBGGlow.Height = 220;

            background.NineRect = Drawable.CenterNineRect;
            background.Width = 960;
            background.Height = 600;

            highlightOutline.NineRect = new Rect(0.2f, 0.2f, 0.8f, 0.8f);
            highlightOutline.Width = background.Width;
            highlightOutline.Height = background.Height;
            highlightOutline.MouseEnabled = false;

            closeButton.OnClick += CloseClicked;
            closeButton.MinimumClickRegionSize = 80;

            swapButton.SetIcon("Icon_Swap", 3);
            swapButton.SetDimensions(35, 35);
            swapButton.IconOffsetX = +1;
            swapButton.IconOffsetY = -1;
            swapButton.OnClick = ShowSwapPanel;
            innerContainer.addChild(swapButton);

            formationBuffs.OnFormationBuffsClicked = FormationBuffsClicked;

            // Alpha 0 keeps the box invisible while it still receives clicks.
            heroCoveringFormationBuffClickRegion.GetSprite().SetAsBox(140, 140, Color.white, Color.white);
            heroCoveringFormationBuffClickRegion.Alpha = 0;
            heroCoveringFormationBuffClickRegion.Events.MouseClick += (Drawable d) =>
            {
                FormationBuffsClicked();
            };

			if(GameSettings.IsConsole)
			{
                leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
                addChild(leftBump);

                rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
                addChild(rightBump);

                // Consoles drop the close and swap buttons from the tree; Layout still positions
                // them.
                innerContainer.removeChild(closeButton);
                innerContainer.removeChild(swapButton);
            }
		}

        
        void ShowUpgrades()
        {
            detailsDisplay.ShowUpgradeList();
        }

        void ShowSwapPanel()
        {
            // Builds the list from UserData's hero handler for the same seat and passes it to the
            // panel unfiltered.
            List<Hero> heroes = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID);

            innerContainer.addChild(swapPanel);

            // Places the swap panel 10 pixels right of the portrait frame, level with its top.
            swapPanel.X = heroGraphicBG.X + heroGraphicBG.Width + 10;
            swapPanel.Y = heroGraphicBG.Y;

            swapPanel.Show(controller, hero, heroes);

            controller.TutorialEvents.FireSwapClicked();
        }

        
        /// <summary>
        /// Layout runs again after switching the details pane.
        /// </summary>
        void FormationBuffsClicked()
        {
            detailsDisplay.ShowFormationDetails();
            Layout();
        }

        /// <summary>
        /// Only the highlight outline remains visible; the hero argument is not read.
        /// ReshowChildren or Init restores the contents.
        /// </summary>
        public void InitEmpty(Hero heroBySeat)
        {
             removeChild(innerContainer);
            
             highlightOutline.Y = background.Y;
             addChild(highlightOutline);
        }

        public void ReshowChildren()
        {
            addChild(innerContainer);
        }

        /// <summary>
        /// Event handlers are attached only while controller is still null, so repeated Init calls
        /// do not subscribe twice, and the first controller passed is kept. A null hero stops after
        /// the callback and swap panel are stored, leaving the previous hero's data on screen.
        /// </summary>
        public void Init(Hero hero,
                         CrusadersGameController controller,
                         Action CloseClickedCallback = null,
                         HeroDialogSwapSeatPanel swapPanel = null)
        {
            ReshowChildren();

            this.CloseClickedCallback = CloseClickedCallback;

            if (this.controller == null)
            {
                this.controller = controller;

                this.controller.ActiveCampaignData.EventDispatcher.GoldChanged += GoldChangedEvent;
                this.controller.ActiveCampaignData.EventDispatcher.SeatChanged += SeatChanged;
                this.controller.ActiveCampaignData.EventDispatcher.MaxHeroLevelChanged += MaxHeroLevelChanged;
                this.controller.ActiveCampaignData.EventDispatcher.HeroHealthChanged += HealthChanged;
            }

            this.swapPanel = swapPanel;

            if (hero == null)
                return;

            

            this.hero = hero;
                                    
            detailsDisplay.Init(hero, controller);
            statBox.Init(hero);
            damageBox.Init(hero);
            nameBox.Init(hero);
            healthBox.Init(hero);
            portraitHandler.Init(hero);

            GameDialogs.Instance.HideColoredToolTip();

            List<Hero> heroes = controller.ActiveCampaignData.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID);
            // Only owned heroes count: the swap button is enabled when the seat has at least two
            // of them and a swap panel was supplied.
            heroes.RemoveAll((h) => { return h.Owned == false; });
            swapButton.Enabled = heroes.Count > 1 && swapPanel != null;

            // The details pane is passed in so the equipment list can drive what it shows.
            equipmentDisplay.Init(hero, controller, detailsDisplay);
            formationBuffs.Init(hero, controller.Formation.Slots);

            // Formation buffs, when present, take the details pane instead of the bio.
            if (formationBuffs.HasFormationBuffs)
            {
                FormationBuffsClicked();
            }
            else
            {
                detailsDisplay.ShowBio();
            }

            Layout();

            // Removed after a possible InitEmpty so the outline no longer covers the filled panel.
            removeChild(highlightOutline);
        }

        private void HealthChanged(ActiveCampaignData e, Hero data)
        {
            // Rebuilds the health box for the hero this panel shows.
            healthBox.Init(hero);
        }

        void SetHeroGraphic(Hero hero, GraphicDef overrideGraphic)
        {
            if(overrideGraphic != null)
                heroGraphic.SetGraphicDef(overrideGraphic);
            else
                heroGraphic.LoadFromGraphicID(hero.Def.GraphicLarge);

            // Resets the new graphic to sequence 0 and plays it forwards from frame 0.
            heroGraphic.SetSequence(0, 0);
            heroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
        }

        public void Hide()
        {
            portraitHandler.ClearHero();
        }

        void SeatChanged(ActiveCampaignData activeCampaign, int seatID)
        {
            // Reacts only when the parent's horizontal scale is exactly 1; a null parent makes the
            // lifted comparison false. The panel then reloads with whoever now sits in the seat,
            // reusing the stored callback and swap panel.
            if(Parent?.ScaleX == 1 && hero != null && hero.Def.SeatID == seatID)
            {
                Init(activeCampaign.HeroHandler.GetHeroInSeat(seatID), controller, CloseClickedCallback, swapPanel);
            }
        }

        void MaxHeroLevelChanged(ActiveCampaignData acd)
        {
        }

        void GoldChangedEvent(ActiveCampaignData acd, double goldChange)
        {
            // Uses the same parent-scale check before passing the change to the details pane.
            if(Parent?.ScaleX == 1)
                detailsDisplay.GoldChangedEvent(acd, goldChange);
        }

        void EquipmentClicked(LootDef lootDef)
        {
            detailsDisplay.ShowEquipmentDetails(lootDef);
        }

        public void ShowUpgradeDetails(UpgradeDef upgradeDef)
        {
            detailsDisplay.ShowUpgradeDetails(upgradeDef);
        }

        public void CloseClicked()
        {
            // Hides any open tooltip and detaches the swap panel before the caller's callback
            // runs.
            GameDialogs.Instance.HideColoredToolTip();
            if (swapPanel != null)
                swapPanel.RemoveFromParent();

            if (CloseClickedCallback != null)
                CloseClickedCallback();
        }

        /// <summary>
        /// Positions are relative to innerContainer, whose Y matches the background, so moving the
        /// background moves everything inside it. With the default spacing of 10, the portrait
        /// frame sits at (20, 20) and spans 220 pixels.
        /// </summary>
        public void Layout()
        {
            background.X = 0;
            background.Y = topSelectorBox.Height;
			if(GameSettings.IsConsole)
				background.Y += 20;
            

            innerContainer.Y = background.Y;

            int defaultSpacing = 10;

            // left side
            detailsDisplay.Layout(338, 387);

            heroGraphicBG.X = defaultSpacing + 10;
            heroGraphicBG.Y = defaultSpacing + 10;

            heroGraphicBGGlow.X = heroGraphicBG.X;
            heroGraphicBGGlow.Y = heroGraphicBG.Y;

            heroGraphic.ScaleX = 1.5f;
            heroGraphic.ScaleY = 1.5f;

            // The portrait is anchored at the frame's horizontal centre and 30 pixels above its
            // bottom: X 20 + 110 = 130, Y 20 + 220 - 30 = 210.
            heroGraphic.X = heroGraphicBG.X + (heroGraphicBG.Width / 2);
            heroGraphic.Y = heroGraphicBG.Y + heroGraphicBG.Height - 30;

            // the area on top of the hero picture that is generally used to show the formation buffs
            heroCoveringFormationBuffClickRegion.X = heroGraphic.X - (heroCoveringFormationBuffClickRegion.Width / 2);
            // Sits directly above the portrait anchor; with a 140-pixel box that gives X 130 - 70
            // = 60 and Y 210 - 140 = 70.
            heroCoveringFormationBuffClickRegion.Y = heroGraphic.Y - heroCoveringFormationBuffClickRegion.Height;

            healthBox.X = heroGraphicBG.X;
            healthBox.Y = heroGraphicBG.Y + heroGraphicBG.Height - healthBox.Height;

            formationBuffs.X = heroGraphic.X - 60;
            formationBuffs.Y = heroGraphic.Y - 150;

            levelUpFlare.ScaleX = 2;
            levelUpFlare.ScaleY = 2;
            levelUpFlare.X = heroGraphic.X - 10 + (heroGraphic.Width / 2);
            levelUpFlare.Y = heroGraphic.Y + heroGraphic.Height + 40;

            // right side
            nameBox.X = defaultSpacing + heroGraphicBG.X + heroGraphicBG.Width;
            nameBox.Y = defaultSpacing + 10;

            swapButton.X = heroGraphicBG.X + heroGraphicBG.Width - swapButton.Width - 4;
            swapButton.Y = (heroGraphicBG.Y) + 3;

            closeButton.X = ((background.X) + background.Width) - closeButton.Width - 3;
            closeButton.Y = 3;

            statBox.X = heroGraphicBG.X;
            // Stats go under the portrait frame: 20 + 220 + 10 + 5 = 255.
            statBox.Y = (heroGraphicBG.Y) + (heroGraphicBG.Height) + defaultSpacing + 5;
            
            damageBox.X = statBox.X + statBox.Width + defaultSpacing;
            damageBox.Y = statBox.Y - 6;
            // The damage box gets the stat box height plus 5, so its two rows line up with the
            // stats beside it.
            damageBox.Layout((int)damageBox.Width, (int)(statBox.Height) + 5);    

            equipmentDisplay.X = nameBox.X;
            equipmentDisplay.Y = nameBox.Y + nameBox.Height + defaultSpacing + 3;
            
            detailsDisplay.X = equipmentDisplay.X + equipmentDisplay.Width + defaultSpacing;
            detailsDisplay.Y = nameBox.Y + nameBox.Height + defaultSpacing + 3;

            // Bounds are read once and captured by the lambda, so every overlay in this pass uses
            // the same rectangle.
            Rect bgBounds = heroGraphicBG.GetBoundsInParent();
            portraitHandler.Layout(clip => PositionOverlay(clip, bgBounds));

            if(GameSettings.IsConsole)
            {
                // The bumper prompts flank the top selector and are vertically centred on it.
                leftBump.X = topSelectorBox.X - leftBump.Width;
                leftBump.Y = topSelectorBox.Y + (topSelectorBox.Height - leftBump.Height)/2f;

                rightBump.X = topSelectorBox.X + topSelectorBox.Width;
                rightBump.Y = leftBump.Y;
            }
        }

        void PositionOverlay(Drawable overlayClip)
        {
            PositionOverlay(overlayClip, heroGraphicBG.GetBoundsInParent());
        }

        /// <summary>
        /// Centres the overlay on the portrait frame and lifts it 35 pixels.
        /// </summary>
        void PositionOverlay(Drawable overlayClip, Rect bgBounds)
        {
            overlayClip.X = bgBounds.center.x;
            overlayClip.Y = bgBounds.center.y- 35;          
        }

        
        /// <summary>
        /// Returns null when there is no swap panel, the list is empty, or the first entry has no
        /// clip yet.
        /// </summary>
        public DrawableButton GetFirstSeatSwapButton()
        {
            if(swapPanel == null) return null;
            if(swapPanel.ScrollPane.ScrollPane.Items.Count == 0) return null;
            if(swapPanel.ScrollPane.ScrollPane.Items[0].Clip == null) return null;
            return swapPanel.ScrollPane.ScrollPane.Items[0].Clip.SwapButton;
        }

        public void CloseHeroSwap()
        {
            if(swapPanel == null) return;
            swapPanel.Hide();
        }



        /// <summary>
        /// Equipment elements come first and details elements follow, in the order each display
        /// returns them.
        /// </summary>
        public IGamepadElement[] GetAllGamepadElements()
        {
            IEnumerable<IGamepadElement> list = Enumerable.Empty<IGamepadElement>();

            IGamepadElement[] equipmentGamepadElements = equipmentDisplay.GetAllGamepadElements();
            list = Enumerable.Concat(list, equipmentGamepadElements.ToList());

            IGamepadElement[] detailsDisplayGamepadElements = detailsDisplay.GetAllGamepadElements();
            list = Enumerable.Concat(list, detailsDisplayGamepadElements.ToList());
            return list.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            return equipmentDisplay.GetDefaultGamepadElement();
        }
    }
}

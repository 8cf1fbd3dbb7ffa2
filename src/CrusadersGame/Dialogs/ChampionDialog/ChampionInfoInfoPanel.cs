/*
 * Builds the champion info body: a left column of boxed hero details (portrait, name,
 * gender/race/class, alignment, age), then an ability score display and a swap panel, with a tab
 * panel filling the right side. Init stores the controller on its first call, fills the texts and
 * portrait from hero.Def, initializes the three sub-panels and then calls Layout. Layout centres
 * each text using its TextWidth and TextHeight, so it must run after the texts are set. Hide only
 * forwards to the tab panel.
 */
using System;
using UnityEngine;
using UnityGameEngine.GamePad;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;


namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoInfoPanel : Drawable
    {
	    public const int BaseWidth = 1180;
	    public const int BaseHeight = 660;

        /// <summary>
        /// Set only by the first Init call; later calls keep it. Init passes its own argument, not
        /// this field, to the swap and tab panels.
        /// </summary>
        private CrusadersGameController controller = null;
        /// <summary>
        /// Holds the last non-null hero given to Init. A null hero leaves this and the whole
        /// display as they were.
        /// </summary>
        private Hero hero = null;

        private Drawable background = new Drawable("BGStandard");
        
        private Drawable heroGraphicBG = new Drawable("ContainerBox1");
        private Drawable heroGraphicBGGlow = new Drawable("CharacterSheetGlow");
        private Drawable heroGraphic = new Drawable();
        
        private Drawable heroNameBG = new Drawable("ContainerBox1");
        private Drawable heroName = new Drawable();

        private Drawable heroGenderRaceClassBG = new Drawable("ContainerBox1");
        private Drawable heroGender = new Drawable();
        private Drawable heroRace = new Drawable();
        private Drawable heroClass = new Drawable();

        private Drawable heroAlignmentBG = new Drawable("ContainerBox1");
        private Drawable heroAlignment = new Drawable();
        
        private Drawable heroAgeBG = new Drawable("ContainerBox1");
        private Drawable heroAge = new Drawable();

        private ChampionInfoAbilityScoreDisplay abilityDisplay = new ChampionInfoAbilityScoreDisplay();
        private ChampionInfoSwapPanel swapPanel = new ChampionInfoSwapPanel();
        private ChampionInfoTabPanel tabPanel = new ChampionInfoTabPanel();

        /// <summary>
        /// Children go in fixed order: each box before the text that sits in it, and the portrait
        /// after everything, including the tab panel.
        /// </summary>
        public ChampionInfoInfoPanel()
        {
            this.addChild(this.background);
            this.background.NineRect = Drawable.CenterNineRect;

            this.addChild(this.heroGraphicBG);
            this.heroGraphicBG.NineRect = Drawable.CenterNineRect;

            this.addChild(this.heroGraphicBGGlow);
            this.heroGraphicBGGlow.NineRect = Drawable.CenterNineRect;

            this.addChild(this.heroNameBG);
            this.heroNameBG.NineRect = Drawable.CenterNineRect;

            this.addChild(this.heroName);

            this.addChild(this.heroGenderRaceClassBG);
            this.heroGenderRaceClassBG.NineRect = Drawable.CenterNineRect;

            this.addChild(this.heroGender);
            this.addChild(this.heroRace);
            this.addChild(this.heroClass);

            this.addChild(this.heroAlignmentBG);
            this.heroAlignmentBG.NineRect = Drawable.CenterNineRect;

            this.addChild(this.heroAlignment);

            this.addChild(this.heroAgeBG);
            this.heroAgeBG.NineRect = Drawable.CenterNineRect;

            this.addChild(this.heroAge);

            this.addChild(this.abilityDisplay);

            this.addChild(this.swapPanel);

            this.addChild(this.tabPanel);
            
            this.addChild(this.heroGraphic);
        }

        #region Object Accessors

        public ChampionInfoSwapPanel SwapPanel
        {
            get { return this.swapPanel; }
        }

        public ChampionInfoTabPanel TabPanel
        {
            get { return this.tabPanel; }
        }

        public Hero Hero
        {
            get { return this.hero; }
        }

        #endregion

        /// <summary>
        /// Initialize the Champion Info Info Panel
        /// </summary>
        /// <param name="controller">CrusadersGameController instance</param>
        /// <param name="hero">Hero to be shown on this panel</param>
        /// <param name="closeDialog">How to close the parent dialog</param>
        public void Init(CrusadersGameController controller, Hero hero, System.Action closeDialog)
        {
            // Capture the controller instance
            if (this.controller == null)
            {
                // Captured before the null-hero check, so a null hero still records the
                // controller.
                this.controller = controller;
            }

            if (hero == null)
                return;

            // Capture the hero
            this.hero = hero;

            // Assign the hero's portrait
            this.heroGraphic.LoadFromGraphicID(hero.Def.GraphicLarge);
            // Select sequence 0 and play it forward from frame 0, so each new hero's portrait
            // restarts its animation.
            this.heroGraphic.SetSequence(0, 0);
            this.heroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);

            // Assign the hero's name
            heroName.SetText(hero.Def.Name, "Tiamat20", "left", 1);

            // Assign the hero's gender
            heroGender.SetText(hero.Def.CharacterDetails.Gender, "Verdana16", "left", 1);

            // Assign the hero's race
            heroRace.SetText(hero.Def.CharacterDetails.Race, "Verdana16", "left", 1);

            // Assign the hero's class 
            heroClass.SetText(hero.Def.CharacterDetails.Class, "Verdana16", "left", 1);

            // Assign the hero's alignment
            heroAlignment.SetText(hero.Def.CharacterDetails.Alignment, "Verdana16", "left", 1);

            // Assign the hero's age
            heroAge.SetText(hero.Def.CharacterDetails.Age.ToString(), "Verdana16", "left", 1);

            // Initialize the ability score display panel
            this.abilityDisplay.Init(hero);

            // Initialize the swap panel
            this.swapPanel.Init(controller, hero, CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID));

            // Initialize the tab panel
            this.tabPanel.Init(controller, hero, closeDialog);

            // Layout the panel
            this.Layout(BaseWidth, ChampionInfoInfoPanel.BaseHeight);
        }

        /// <summary>
        /// Lay out the Champion Info Info Panel's visual attributes
        /// </summary>
        public void Layout(int width, int height)
        {
            // The width and height arguments are unused; the background is always 1180x660, the
            // BaseWidth and BaseHeight values.
            this.background.Width = ChampionInfoInfoPanel.BaseWidth;
            this.background.Height = ChampionInfoInfoPanel.BaseHeight;

            int padding = 10;
            int innerPadding = 5;

            // Size configuration variables
            int leftColumnSize = 250;
            // The portrait box is square: 250x250 at (10, 10).
            int portraitBoxSize = leftColumnSize;


            this.heroGraphicBG.Width = leftColumnSize;
            this.heroGraphicBG.Height = portraitBoxSize;
            this.heroGraphicBG.X = padding;
            this.heroGraphicBG.Y = padding;

            this.heroGraphicBGGlow.Width = this.heroGraphicBG.Width;
            this.heroGraphicBGGlow.Height = this.heroGraphicBG.Height;
            this.heroGraphicBGGlow.X = this.heroGraphicBG.X;
            this.heroGraphicBGGlow.Y = this.heroGraphicBG.Y;

            this.heroGraphic.ScaleX = 1.5f;
            this.heroGraphic.ScaleY = 1.5f;
            // The portrait is anchored at the box's horizontal centre and 30 above its bottom
            // edge, at 1.5 scale: x = 10 + 125 = 135, y = 10 + 250 - 30 = 230.
            this.heroGraphic.X = this.heroGraphicBG.X + this.heroGraphicBG.Width / 2;
            this.heroGraphic.Y = this.heroGraphicBG.Y + this.heroGraphicBG.Height - 30;


            int nameHeight = 35;
            this.heroNameBG.Width = leftColumnSize;
            this.heroNameBG.Height = nameHeight;
            this.heroNameBG.X = this.heroGraphicBG.X;
            // Each row stacks below the last with a 5-pixel gap. The name box starts at y = 10 +
            // 250 + 5 = 265.
            this.heroNameBG.Y = this.heroGraphicBG.Y + this.heroGraphicBG.Height + innerPadding;

            // This centres the text in its box: X = box.X + (box.Width - TextWidth) / 2. For a
            // 100-wide name, X = 10 + 75 = 85.
            this.heroName.X = this.heroNameBG.X + (this.heroNameBG.Width - this.heroName.TextWidth) / 2;
            this.heroName.Y = this.heroNameBG.Y + (this.heroNameBG.Height - this.heroName.TextHeight) / 2;


            int genderHeight = 30;
            this.heroGenderRaceClassBG.Width = leftColumnSize;
            this.heroGenderRaceClassBG.Height = genderHeight;
            this.heroGenderRaceClassBG.X = this.heroNameBG.X;
            // The gender/race/class row starts at y = 265 + 35 + 5 = 305.
            this.heroGenderRaceClassBG.Y = this.heroNameBG.Y + this.heroNameBG.Height + innerPadding;

            // Race is centred in the full row. Gender and class are then centred in the gaps to
            // the left and right of it, so race must be placed first.
            this.heroRace.X = this.heroGenderRaceClassBG.X + (this.heroGenderRaceClassBG.Width - this.heroRace.TextWidth) / 2;
            this.heroRace.Y = this.heroGenderRaceClassBG.Y + (this.heroGenderRaceClassBG.Height - this.heroRace.TextHeight) / 2;

            // Gender is centred between the row's left edge and race's left edge. With race 60
            // wide (X = 10 + 95 = 105) and gender 45 wide: X = 10 + (105 - 10 - 45) / 2 = 35.
            this.heroGender.X = this.heroGenderRaceClassBG.X + (this.heroRace.X - this.heroGenderRaceClassBG.X - this.heroGender.TextWidth) / 2;
            this.heroGender.Y = this.heroRace.Y;

            // Class is centred between race's right edge and the row's right edge. Race ends at
            // 165 and the row at 260, so a 45-wide class gives X = 165 + (260 - 165 - 45) / 2 =
            // 190.
            this.heroClass.X = this.heroRace.X + this.heroRace.TextWidth + (this.heroGenderRaceClassBG.X + this.heroGenderRaceClassBG.Width - this.heroRace.X - this.heroRace.TextWidth - this.heroClass.TextWidth) / 2;
            this.heroClass.Y = this.heroRace.Y;

            // The alignment and age boxes are each (250 - 10) / 2 = 120 wide. Alignment spans
            // 10..130 and age spans 140..260, so the pair fills the column exactly. Their row is
            // at y = 305 + 30 + 5 = 340.
            this.heroAlignmentBG.Width = (leftColumnSize - padding) / 2;
            this.heroAlignmentBG.Height = genderHeight;
            this.heroAlignmentBG.X = this.heroGenderRaceClassBG.X;
            this.heroAlignmentBG.Y = this.heroGenderRaceClassBG.Y + genderHeight + innerPadding;

            this.heroAlignment.X = this.heroAlignmentBG.X + (this.heroAlignmentBG.Width - this.heroAlignment.TextWidth) / 2;
            this.heroAlignment.Y = this.heroAlignmentBG.Y + (this.heroAlignmentBG.Height - this.heroAlignment.TextHeight) / 2;

            this.heroAgeBG.Width = (leftColumnSize - padding) / 2;
            this.heroAgeBG.Height = genderHeight;
            this.heroAgeBG.X = this.heroAlignmentBG.X + this.heroAlignmentBG.Width + padding;
            this.heroAgeBG.Y = this.heroAlignmentBG.Y;

            this.heroAge.X = this.heroAgeBG.X + (this.heroAgeBG.Width - this.heroAge.TextWidth) / 2;
            this.heroAge.Y = this.heroAgeBG.Y + (this.heroAgeBG.Height - this.heroAge.TextHeight) / 2;


            // The ability display is 140 tall at y = 340 + 30 + 10 = 380.
            this.abilityDisplay.Layout(leftColumnSize, 140);
            this.abilityDisplay.X = this.heroAlignmentBG.X;
            this.abilityDisplay.Y = this.heroAlignmentBG.Y + this.heroAlignmentBG.Height + padding;


            this.swapPanel.Layout(leftColumnSize, 120);
            this.swapPanel.X = this.abilityDisplay.X;
            // This 140 repeats the height passed to abilityDisplay.Layout; change both together.
            // The swap panel sits at y = 380 + 140 + 10 = 530 and, at 120 tall, ends at 650,
            // inside the 660 background.
            this.swapPanel.Y = this.abilityDisplay.Y + 140 + padding;


            this.tabPanel.Layout(900, 640);
            // The tab panel forms the right column at x = 10 + 250 + 10 = 270, aligned with the
            // portrait top. At 900x640 it reaches x = 1170 and y = 650, inside the background.
            this.tabPanel.X = this.heroGraphicBG.X + this.heroGraphicBG.Width + padding;
            this.tabPanel.Y = this.heroGraphicBG.Y;
        }


        /// <summary>
        /// Hides the panel
        /// </summary>
        public void Hide()
        {
            // Only the tab panel is told to hide; the other children are left as they are.
            this.tabPanel.Hide();
        }
    }
}

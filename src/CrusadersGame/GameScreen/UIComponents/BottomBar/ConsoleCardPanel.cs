/*
 * Bottom-bar panel for the console layout that stacks the card row with the top panel of ultimates
 * and menu items above it. Init passes the selected seat to the card display, initialises the top
 * panel and re-lays everything out. A seat swap re-runs Init through SetHero with the hero now in
 * the swapped seat. Layout scales both children from the 1920-wide base using the size stored by
 * the last Layout(width, height). ChangeMode makes exactly one of the two children active.
 */
using CrusadersGame.Defs;
using CrusadersGame.GamePad;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleCardPanel : BottomBarPanel
    {
        public static readonly int BaseWidth = 1920;
        public static readonly int BaseHeight = 292;

        private int padding = 20;

        private ConsoleCardDisplay cardDisplay;
        private ConsoleCardTopPanel topPanel;

        private CrusadersGameController controller;

        private Hero hero;

        public ConsoleCardPanel(CrusadersGameController controller) : base(controller)
        {
            this.controller = controller;
            cardDisplay = new ConsoleCardDisplay(controller);
            topPanel = new ConsoleCardTopPanel(controller);
            addChild(cardDisplay);
            addChild(topPanel);
        }

        public ConsoleCardDisplay CardDisplay
        {
            get
            {
                return cardDisplay;
            }
        }

        public ConsoleCardTopPanel TopPanel
        {
            get
            {
                return topPanel;
            }
        }

        public Hero Hero
        {
            get
            {
                return hero;
            }
        }

        private bool eventsInited;
        /// <summary>
        /// The default seat 1 selects the first hero card and 0 selects the spell card. The
        /// seat-swap event is subscribed on the first call only.
        /// </summary>
        public void Init(int selectedSeatId = 1)
        {
            if (!eventsInited)
            {
                eventsInited = true;
                controller.ActiveCampaignData.EventDispatcher.SeatSwapped += SeatSwappedEvent;
            }

            cardDisplay.Init(selectedSeatId);
            topPanel.Init();
            
            Layout();
        }

        private void SeatSwappedEvent(ActiveCampaignData e, int seatId)
        {
            SetHero(controller.ActiveCampaignData.HeroHandler.GetHeroInSeat(seatId));
        }

        public void SetHero(Hero hero)
        {
            this.hero = hero;

            // A null hero maps to seat 0, the spell card.
            Init(hero != null ? hero.Def.SeatID : 0);
        }

        private int width;
        private int height;

        public override void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;

            Layout();
        }

        public void Layout()
        {
            // Until Layout(width, height) has run, width is zero, so scale and every child size
            // come out zero.
            float scale = ((float) width) / (float) BaseWidth;

            cardDisplay.Layout((int) (ConsoleCardDisplay.BaseWidth * scale), (int) (ConsoleCardDisplay.BaseHeight * scale));
            cardDisplay.X = GameSettings.UnsafeSpaceSide;
            // Centres the card row vertically in the panel height minus the bottom unsafe margin;
            // at scale 1 this is (height − margin − 184) / 2.
            cardDisplay.Y = (height - GameSettings.UnsafeSpaceEnd - ConsoleCardDisplay.BaseHeight * scale) / 2;

            topPanel.Layout((int) (ConsoleCardTopPanel.BaseWidth * scale), (int) (ConsoleCardTopPanel.BaseHeight * scale));
            topPanel.X = cardDisplay.X;
            // The top panel sits one scaled padding gap above the row and is left-aligned with it.
            topPanel.Y =  cardDisplay.Y - ConsoleCardTopPanel.BaseHeight * scale - padding * scale;
        }

        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);
            cardDisplay.Update(timeElapsed);
            topPanel.Update(timeElapsed);
        }

        public void ChangeMode(ConsoleCrusadersGameScreen.ScreenMode screenMode)
        {
            // The card row is active in every mode except CardTop; the top panel only in CardTop.
            cardDisplay.ChangeMode(screenMode != ConsoleCrusadersGameScreen.ScreenMode.CardTop);
            topPanel.ChangeMode(screenMode == ConsoleCrusadersGameScreen.ScreenMode.CardTop);
        }
    }
}

/*
 * Hosts the console DPS display on a single background image. The constructor removes the base
 * box's display, menu, background pieces and garnishes. It then stores one new ConsoleDpsDisplay
 * in both consoleDpsDisplay and the inherited dpsDisplay, so base-class code and the
 * ConsoleDpsDisplay property reach the same object.
 */
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox;
using Assets.Scripts.CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox
{
    public class ConsoleDPSMenuBox : DPSMenuBox
    {
        protected ConsoleDpsDisplay consoleDpsDisplay;
        protected Drawable consoleBackground = new Drawable("MainScreen_QuestDPSBG");
        float baseWidth = 680f;
        float baseHeight = 154f;


        public ConsoleDPSMenuBox(CrusadersGameController controller) : base(controller)
        {
            addChild(consoleBackground);
            removeChild(dpsDisplay);
            removeChild(menuBox);
            removeChild(bgTop);
            removeChild(bgBottom);
            removeChild(leftGarnish);
            removeChild(rightGarnish);
            consoleDpsDisplay = new ConsoleDpsDisplay(controller);
            dpsDisplay = consoleDpsDisplay;
            addChild(consoleBackground);
            addChild(dpsDisplay);
        }
        
        public ConsoleDpsDisplay ConsoleDpsDisplay
        {
            get
            {
                return consoleDpsDisplay;
            }
        }

        public override void Layout(int width, int height)
        {
            float scaleX = width / baseWidth;

            float consoleBgWidth = 421;

            // The background is scaled against 421 horizontally but against 154 vertically; a
            // width of 842 doubles it horizontally.
            consoleBackground.ScaleX = width / consoleBgWidth;
            consoleBackground.ScaleY = height / baseHeight;
            dpsDisplay.Layout(width, height);
            // The display is laid out at full size, then shifted right by the side unsafe margin.
            dpsDisplay.X = GameSettings.UnsafeSpaceSide;
        }
    }
}

/*
 * Console version of the objective progress box: the constructor detaches the base box's
 * backgrounds, popout, garnishes, title and quest display and replaces its area bar with a console
 * area bar. Init and UpdateObjective defer to the base class; Layout gives the full size to the
 * area bar alone.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.UIComponents.TopBar.CampaignProgress;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.CampaignProgress
{
    public class ConsoleCampaignProgressBox : CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress.ObjectiveProgressBox
    {
        public static int FixedWidth = 450;

        public ConsoleCampaignProgressBox(CrusadersGameController controller) : base(controller)
        {
            this.removeChild(this.bgTop);
            this.removeChild(this.bgMid);
            this.removeChild(this.popoutBoxIndicator);
            this.removeChild(this.leftGarnish);
            this.removeChild(this.rightGarnish);

            this.removeChild(this.popoutMouseArea);
            this.removeChild(this.objectiveTitle);
            this.removeChild(this.questDisplay);
            
            this.removeChild(this.areaBar);
            // Replacing the field means base-class code that uses areaBar now drives the console
            // bar.
            this.areaBar = new ConsoleAreaLevelBar(controller);
            this.addChild(this.areaBar);
        }

        public override void Init(AdventureDef adventure)
        {
            base.Init(adventure);
        }

        public override void UpdateObjective(AdventureDef currentObjective)
        {
            base.UpdateObjective(currentObjective);
        }

        /// <summary>
        /// Only the area bar is laid out; the detached base children are left unplaced.
        /// </summary>
        public override void Layout(int width, int height)
        {
            this.areaBar.Layout(width, height);
        }
    }
}

/*
 * Pushes back the area's monsters by forwarding the stored screen percentage and optional graphic
 * to the area, and always reports success.
 */
using UnityEngine;

using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;

namespace CrusadersGame.Actions
{
    public class PushbackEnemiesAction : GameAction
    {
        private double screenPercent;
        private int? graphicId;

        public PushbackEnemiesAction(double screenPercent, int? graphicId)
        {
            this.screenPercent = screenPercent;
            this.graphicId = graphicId;
        }

        public bool Execute(CrusadersGameController controller)
        {
            controller.Area.PushBackMonsters(screenPercent, graphicId);
            return true;
        }
    }
}

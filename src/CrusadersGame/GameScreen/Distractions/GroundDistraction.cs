/*
 * Ground-path distraction with no behaviour of its own; everything is inherited from
 * MovingDistraction.
 */
using UnityEngine;

using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;


namespace CrusadersGame.GameScreen.Distractions
{
    public class GroundDistraction : MovingDistraction
    {
        public GroundDistraction() { }
    }

}

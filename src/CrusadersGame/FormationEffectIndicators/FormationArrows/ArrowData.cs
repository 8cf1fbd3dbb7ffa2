/*
 * Holds one arrow's source and target endpoints, fixed at construction; ArrowContainer reads them
 * to place arrows and circles.
 */
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    public class ArrowData
    {
        IArrowEndpoint source, target;

        public ArrowData(IArrowEndpoint source, IArrowEndpoint target)
        {
            this.source = source;
            this.target = target;
        }

        public IArrowEndpoint Source
        {
            get
            {
                return source;
            }
        }

        public IArrowEndpoint Target
        {
            get
            {
                return target;
            }
        }
    }
}

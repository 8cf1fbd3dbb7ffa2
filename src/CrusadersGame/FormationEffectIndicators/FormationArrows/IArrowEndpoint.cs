using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    /// <summary>
    /// Something formation arrows can start or end at: a slot or an effect indicator on one.
    /// </summary>
    public interface IArrowEndpoint
    {
        VectorD GetSourceLocationGlobal();
        VectorD GetTargetLocationGlobal();
        /// <summary>
        /// The slot the endpoint stands for.
        /// </summary>
        FormationSlot GetAsSlot();
    }
}

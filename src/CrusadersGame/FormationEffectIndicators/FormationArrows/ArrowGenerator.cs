/*
 * Base for classes that fill an ArrowContainer. Setup stores the container and refreshes at once.
 * A refresh clears the container, calls the subclass's GenerateArrows and then fires
 * OnArrowsChanged. Update forwards to UpdateArrows, and the default UpdateArrows and Clear do
 * nothing.
 */
using CrusadersGame.GameScreen;
using static CrusadersGame.GameScreen.Formation;
using CrusadersGame.FormationEffectIndicators.FormationArrows;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;



namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    public abstract class ArrowGenerator
    {
        protected ArrowContainer arrowContainer;

        public abstract FormationAbilityArrowsLayer GetArrowLayer();

        public void Setup(ArrowContainer arrowContainer)
        {
            this.arrowContainer = arrowContainer;
            RefreshArrows();
        }

        /// <summary>
        /// Clearing first keeps arrows from an earlier layout from staying on screen next to the
        /// newly generated ones.
        /// </summary>
        protected void RefreshArrows()
        {
            arrowContainer.Clear();
            GenerateArrows();
            arrowContainer.FireArrowsChanged();
        }

        public abstract void GenerateArrows();

        public void Update()
        {
            UpdateArrows();
        }

        protected virtual void UpdateArrows()
        {
        }

        public virtual void Clear()
        {
        }
    }
}

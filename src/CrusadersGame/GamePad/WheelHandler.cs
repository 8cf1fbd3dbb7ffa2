/*
 * Base class for gamepad selector wheels. Subclasses fill the shared wheelDetails list in
 * GetWheelDetails and recycle it in Clear, and Refresh sends a fresh build to GamepadManager only
 * while Active is set.
 */
using UnityEngine;
using UnityGameEngine.GamePad;
using System.Collections.Generic;

namespace CrusadersGame.GamePad
{
    public abstract class WheelHandler
    {
        public bool Active = false;

        public abstract int WheelRadius { get;  }
        public abstract int WheelThickness { get; }
        public abstract Color WheelWedgeTint { get; }

        protected List<GamepadSelectorWheelDetails> wheelDetails = new List<GamepadSelectorWheelDetails>();
        public abstract List<GamepadSelectorWheelDetails> GetWheelDetails();

        public abstract void Update(float timeElapsed);

        protected abstract void Clear();

        public virtual void Refresh()
        {
            if (!Active)
                return;
            GamepadManager.Instance.RefreshSelectorWheel(GetWheelDetails());
        }
    }
}

/*
 * Base class for game screens: subclasses override the virtual hooks, while Show, ReShow and Hide
 * attach or detach the screen through its ScreenController and keep Active in step.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace UnityGameEngine.GameScreenController
{
    public class GameScreen : Drawable
    {
        public bool Active;
        protected GameBase parentGame;
        /// <summary>
        /// Dereferenced by Show, ReShow and Hide, so it must be set before any of them runs.
        /// </summary>
        protected ScreenController screenController;
        protected int currentScreenWidth;
        protected int currentScreenHeight;

        public System.Action OnTransitionComplete;

        public GameScreen() 
        {
            
        }
        

        public GameBase GetParentGame()
        {
            return parentGame;
        }

        public ScreenController GetScreenController()
        {
            return screenController;
        }

        public virtual void Resize(int width, int height)
        {
            currentScreenWidth = width;
            currentScreenHeight = height;
        }

        /// <summary>
        /// Unlike Show, adds itself straight to the controller's clip without calling ScreenShown.
        /// </summary>
        public virtual void ReShow()
        {
            Active = true;
            screenController.screenClip.addChild(this);
            CheckResize();
        }

        /// <summary>
        /// Calls Resize only when the engine's screen size differs from the cached one; both cached
        /// values start at 0, so the first Show or ReShow normally resizes.
        /// </summary>
        public void CheckResize()
        {
            if (currentScreenWidth != Core.EngineSettings.ScreenWidth || currentScreenHeight != Core.EngineSettings.ScreenHeight)
            {
                currentScreenWidth = Core.EngineSettings.ScreenWidth;
                currentScreenHeight = Core.EngineSettings.ScreenHeight;
                Resize(currentScreenWidth, currentScreenHeight);
            }
        }
        public virtual void Show()
        {
            Active = true;
            screenController.ScreenShown(this);
            CheckResize();
        }

        /// <summary>
        /// Removes itself from the clip only if present, then notifies the controller either way.
        /// </summary>
        public virtual void Hide()
        {
            if (screenController.screenClip.contains(this))
            {
                screenController.screenClip.removeChild(this);
            }
            screenController.ScreenHidden(this);
            Active = false;
        }
        public virtual void Update(float timeElapsed) { }
        public virtual void BeginHide() { }
        /// <summary>
        /// Overrides should call this base method to keep OnTransitionComplete firing.
        /// </summary>
        public virtual void TransitionComplete() 
        {
            if(OnTransitionComplete != null)
            {
                OnTransitionComplete();
            }
        }

        public virtual void HideTransitionComplete() { }
    }
}

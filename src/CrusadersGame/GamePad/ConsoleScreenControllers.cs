/*
 * Defines the per-mode controller contract used by the console game screen and its formation
 * implementation, which wraps each empty or Hero-type formation slot in a pooled
 * GamepadFormationSlot placed on the character layer. GenerateElements rebuilds the element list
 * from scratch each call, returning old elements to the pool first; hero lookups scan that list.
 * Update drives the formation wheel only between Init and Clear.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GamePad
{
    /// <summary>
    /// A per-mode source of gamepad elements and of the selector wheel handler for that mode.
    /// </summary>
    public abstract class ConsoleScreenController
    {
        protected CrusadersGameController controller;

        public abstract ConsoleCrusadersGameScreen.ScreenMode Mode { get; }
        public abstract WheelHandler WheelHandler { get; }
        public abstract IEnumerable<IGamepadElement> ActiveElements { get; }

        public abstract void Init();
        public abstract void Clear();
        public abstract void Update(float timeElapsed);
        public abstract IEnumerable<IGamepadElement> GenerateElements();
    }

    public class FormationScreenController : ConsoleScreenController
    {
        private Drawable characterLayer;
        private FormationSelectionWheelHandler wheelHandler;
        private bool active = false;

        public FormationScreenController(CrusadersGameController controller, Drawable characterLayer)
        {
            this.controller = controller;
            this.characterLayer = characterLayer;

            wheelHandler = new FormationSelectionWheelHandler(controller);
        }

        #region ConsoleScreenControllerImplementation
        public override ConsoleCrusadersGameScreen.ScreenMode Mode
        {
            get { return ConsoleCrusadersGameScreen.ScreenMode.Formation; }
        }
        public override IEnumerable<IGamepadElement> ActiveElements
        {
            get { return slotElements; }
        }
        public override WheelHandler WheelHandler
        {
            get
            {
                return wheelHandler;
            }
        }

        /// <summary>
        /// Slots that are empty or hold a HeroType.Hero get an element at their base position; e.g.
        /// 5 slots with one holding another type yield 4 elements. The live list is returned, so a
        /// later ClearElements empties what callers hold.
        /// </summary>
        public override IEnumerable<IGamepadElement> GenerateElements()
        {
            ClearElements();
            foreach(FormationSlot slot in controller.Formation.Slots)
            {
                if (!slot.HasHero || slot.GetHero().Type == Hero.HeroType.Hero)
                {
                    GamepadFormationSlot element = slotElementPool.GetNextObject();
                    element.Init(slot);
                    characterLayer.addChild(element);
                    element.X = slot.SlotBasePosition.x;
                    element.Y = slot.SlotBasePosition.y;
                    slotElements.Add(element);
                }
            }
            return slotElements;
        }

        private ObjectPool<GamepadFormationSlot> slotElementPool = new ObjectPool<GamepadFormationSlot>();
        private List<IGamepadElement> slotElements = new List<IGamepadElement>();

        /// <summary>
        /// Each element is deinitialised and detached before going back to the pool, so pooled
        /// objects carry no parent.
        /// </summary>
        private void ClearElements()
        {
            foreach (GamepadFormationSlot element in slotElements)
            {
                element.Deinit();
                element.RemoveFromParent();
                slotElementPool.ReturnObject(element);
            }
            slotElements.Clear();
        }

        public override void Init()
        {
            active = true;
        }

        public override void Clear()
        {
            active = false;
            ClearElements();
        }

        public override void Update(float timeElapsed)
        {
            if (!active)
                return;
            if (wheelHandler.Active)
            {
                wheelHandler.Update(timeElapsed);
            }
        }

        #endregion
        /// <summary>
        /// Returns the first element whose slot holds the hero, or null when none does or elements
        /// have not been generated yet.
        /// </summary>
        public GamepadFormationSlot GetHeroGamepadSlot(Hero hero)
        {
            foreach (IGamepadElement element in slotElements)
            {
                if (hero == ((GamepadFormationSlot)element).ParentObject.GetHero())
                {
                    return (GamepadFormationSlot)element;
                }
            }
            return null;
        }
        /// <summary>
        /// Selects every matching element in turn, so if several matched, the last one would stay
        /// selected.
        /// </summary>
        public void SelectHero(Hero hero)
        {
            if(hero == null)
            {
                return;
            }
            foreach (IGamepadElement element in slotElements)
            {
                if (hero == ((GamepadFormationSlot)element).ParentObject.GetHero())
                {
                    GamepadManager.Instance.SelectElement(element);
                }
            }
        }

        /// <summary>
        /// Reads the formation slots directly rather than the elements, so it works before
        /// GenerateElements.
        /// </summary>
        public bool HeroInFormation(Hero hero)
        {
            foreach (FormationSlot slot in controller.Formation.Slots)
            {
                if (hero == slot.GetHero())
                {
                    return true;
                }
            }
            return false;
        }
    }

}

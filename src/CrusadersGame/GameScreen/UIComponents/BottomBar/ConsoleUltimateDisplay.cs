/*
 * A horizontal strip of ultimate-attack buttons, one per fielded hero that has an ultimate,
 * ordered by seat. Init rebuilds the strip from the formation, taking items from a pool and
 * handing old ones back, and the item at selectedIndex is drawn wider and registered with the
 * gamepad manager when the strip is in gamepad mode. Layout must run after Init so the items get
 * sizes and positions, since each item's width depends on its own selected state and scale. Mode
 * changes, outer scale tweening and per-frame updates are passed straight through to every item.
 */
using CrusadersGame.Defs;
using System.Linq;
using System.Collections.Generic;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleUltimateDisplay : Drawable
    {
        public static readonly int BaseWidth = 1728;
        public static readonly int BaseHeight = 64;

        CrusadersGameController controller;
        private ObjectPool<ConsoleUltimateItem, CrusadersGameController> ultimateItemPool = new ObjectPool<ConsoleUltimateItem, CrusadersGameController>();
        List<ConsoleUltimateItem> items = new List<ConsoleUltimateItem>();
        int selectedIndex = 0;
        private bool eventsAdded;
        public int ItemCount { get { return items.Count; } }
        /// <summary>
        /// False when the index is negative or past the end, as it can be after heroes leave the
        /// formation.
        /// </summary>
        public bool ItemSelected { get { return items.Count > 0 && selectedIndex >= 0 && selectedIndex < items.Count; } }

        private List<Hero> heroes;

        public ConsoleUltimateDisplay(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        private int width, height;
        private float scale;
        private int basePadding = 5;
        private int padding;

        public void Init()
        {
            if (!eventsAdded)
            {
                eventsAdded = true;
            }

            // Only real heroes (not other slot types) with a non-null ultimate get a button;
            // ordering by SeatID keeps button positions stable between rebuilds.
            heroes = controller.Formation.Slots
                .Where(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero
                    && slot.GetHero().UltimateAttack != null)
                .Select(slot => slot.GetHero())
                .OrderBy(h => h.Def.SeatID)
                .ToList();

            // Old items are detached, returned to the pool and removed from gamepad navigation
            // before new ones are taken, so a pooled item is never registered twice.
            items.ForEach(item =>
                {
                    item.RemoveFromParent();
                    ultimateItemPool.ReturnObject(item);
                    GamepadManager.Instance.RemoveElement(item);
                });

            items.Clear();

            for (int i = 0; i < heroes.Count; i++)
            {
                ConsoleUltimateItem item = ultimateItemPool.GetNextObject(controller);

                if (inThisMode)
                    GamepadManager.Instance.AddElement(item);

                item.Init(heroes[i], selectedIndex == i);
                item.OnUltimateUsed = UltimateUsed;

                // The selected item is skipped here and added after the loop so it ends up last
                // among the children.
                if (i != selectedIndex)
                    addChild(item);

                items.Add(item);
            }

            if (ItemSelected)
            {
                addChild(items[selectedIndex]);
                if (inThisMode)
                    GamepadManager.Instance.SelectElement(items[selectedIndex]);
            }
        }

        /// <summary>
        /// Init only runs when the index actually changes; selecting the current index does
        /// nothing.
        /// </summary>
        public void SelectItem(int selectedItem)
        {
            int previousIndex = selectedIndex;
            selectedIndex = selectedItem;

            if (previousIndex != selectedIndex)
            {
                if (ItemSelected)
                    GamepadManager.Instance.SelectElement(items[selectedIndex]);
                Init();
            }
        }

        private void HeroSlotChangedEvent(ActiveCampaignData acd, Hero hero)
        {
            Init();
        }

        public void HeroUltimateAttackChangedEvent(ActiveCampaignData e, Hero hero, AttackDef attack)
        {
            // An item only counts as matching if it is still attached to this strip.
            bool heroUpdated = false;
            foreach (ConsoleUltimateItem uht in items)
            {
                if (uht.HasParent && uht.Hero == hero)
                {
                    heroUpdated = true;
                    if (attack == null)
                        Init();
                    break;
                }
            }
            //Fetter to fix bug where you could not replay cutscene/adventure 
            //after unlocking hero ultimates.
            if (!heroUpdated && attack != null)
            {
                Init();
            }
        }

        public void UltimateUsed(Hero hero, AttackDef attack)
        {
            //If the cinematic popup is showing, then this is a Pyrite chain and 
            //we don't want to allow that (since it can make the ultimate flicker)
            if (controller.GameScreen.UIController.CinematicPopup.CinematicShowing)
                return;

            //If this current ruleset disables ultimates, don't allow use
            if (controller.CurrentRules == null || !controller.CurrentRules.AllowUltimates)
                return;

            attack.Queue();
        }

        /// <summary>
        /// Mirrors Layout: every item but one takes the base width plus padding, and the last term
        /// is the selected width when a valid selection exists. At scale 1 with four items and one
        /// selected: 64·3 + 5·3 + 192 = 399.
        /// </summary>
        public float GetWidth()
        {
            int baseWidth = (int)((float)ConsoleUltimateItem.BaseWidth * scale);
            int selectedWidth = (int)((float)ConsoleUltimateItem.SelectedWidth * scale);
            float width = baseWidth * (items.Count - 1) + padding * (items.Count - 1);
            if (ItemSelected)
                width += selectedWidth;
            else
                width += baseWidth;
            return width;
        }

        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;
            // Both the strip's scale and its padding follow the width; at the 1728 base, padding
            // is 5.
            scale = (float)width / (float)BaseWidth;
            padding = (int)((float)basePadding * scale);
            Layout();
        }

        private void Layout()
        {
            int itemX = 0;

            for (int i = 0; i < items.Count; i++)
            {
                // Each item lays out before its width is read, because an item's GetWidth uses the
                // scale it computes in its own Layout.
                items[i].Layout((int)((float)ConsoleUltimateItem.BaseWidth * scale),
                    (int)((float)ConsoleUltimateItem.BaseHeight * scale));

                items[i].X = itemX;
                itemX += (int)items[i].GetWidth() + padding;
            }
        }

        public void Update(float timeElapsed)
        {
            foreach (ConsoleUltimateItem item in items)
                item.Update(timeElapsed);
        }

        bool inThisMode;

        public void ChangeMode(bool inThisMode)
        {
            this.inThisMode = inThisMode;

            foreach (ConsoleUltimateItem item in items)
                item.ChangeMode(inThisMode);
        }

        /// <summary>
        /// These outer values feed the text scaling inside each item's Layout.
        /// </summary>
        public void TweenScaleStep(float scale, float maxScale)
        {
            foreach (ConsoleUltimateItem item in items)
            {
                item.OuterStepScale = scale;
                item.OuterMaxScale = maxScale;
            }
        }

        #region IGamePadController
        public IGamepadElement[] GetAllGamepadElements()
        {
            return items.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            if (items.Count == 0)
                return null;

            // Clamps a stale index down to the last item, and keeps the clamped value for later
            // calls.
            if (items.Count <= selectedIndex)
                selectedIndex = items.Count - 1;

            return items[selectedIndex];
        }
        #endregion
    }
}

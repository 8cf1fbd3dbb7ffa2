/*
 * Builds the champion panel of the event dialog: hero stats, a large hero portrait, and three
 * stacked content displays for equipment and chests, specializations and upgrades. Resize stores
 * the size and lays out. Init takes the event and looks up the user's hero matching the event's
 * first hero. It then initializes every child and lays out again with the stored size, so calling
 * Init before any Resize lays out with a width and height of 0.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Event.ContentDisplays;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.Event
{
    public class EventChampionPanel : Drawable
    {
        private HeroInfoStatsDisplay heroStats = new HeroInfoStatsDisplay();
        private LargeHeroDisplayBox heroDisplay = new LargeHeroDisplayBox();

        private EventChestEquipmentDisplay equipAndChestsBox = new EventChestEquipmentDisplay();
        private EventUpgradeDisplay specializationsBox = new EventUpgradeDisplay(EventContentDisplay.Context.Specialization);
        private EventUpgradeDisplay upgradesBox = new EventUpgradeDisplay(EventContentDisplay.Context.Upgrade);
        

        private SpecialEventHandler specialEvent;

        private Hero hero;

        private int currentWidth;
        private int currentHeight;

        public EventChampionPanel()
        {
            addChild(heroStats);
            addChild(equipAndChestsBox);
            addChild(specializationsBox);
            addChild(upgradesBox);
            addChild(heroDisplay);
            isGamepadTraversible = true;
        }

        public void Resize(int width, int height)
        {
            currentWidth = width;
            currentHeight = height;
            Layout(width, height);
        }

        public void Init(SpecialEventHandler specialEvent)
        {
            this.specialEvent = specialEvent;

            // Requires the event to list at least one hero, and only the first one is shown.
            hero = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroByID(specialEvent.Heroes[0].ID);

            heroStats.Init(hero);

            heroDisplay.Init(hero.Def);
            
            equipAndChestsBox.Init(specialEvent);
            specializationsBox.Init(specialEvent);
            upgradesBox.Init(specialEvent);

            Layout(currentWidth, currentHeight);
        }

        private void Layout(int width, int height)
        {
            heroStats.Layout(LargeHeroDisplayBox.FixedHeight);

            var padding = 10;
            // heroDisplay.X is read here before it is assigned below, so this width uses the X
            // left by the previous Layout call.
            var equipWidth = width - (int)heroDisplay.X - LargeHeroDisplayBox.FixedWidth - padding;
            // All three content displays share this height and are stacked by it, giving Y values
            // of -5, 110 and 225.
            int boxesHeight = 115;
            equipAndChestsBox.Layout(equipWidth, boxesHeight);
            specializationsBox.Layout(equipWidth, boxesHeight);
            upgradesBox.Layout(equipWidth, boxesHeight);

            heroDisplay.X = heroStats.Width + padding;

            // Puts the three displays' left edge at width - equipWidth, so each one ends at the
            // panel's right edge.
            var equipsX = width - equipWidth;
            equipAndChestsBox.X = equipsX;
            equipAndChestsBox.Y = -5;

            specializationsBox.X = equipsX;
            specializationsBox.Y = equipAndChestsBox.Y + boxesHeight;

            upgradesBox.X = equipsX;
            upgradesBox.Y = specializationsBox.Y + boxesHeight;
        }

        /// <summary>
        /// Gamepad navigation starts in the equipment and chests display.
        /// </summary>
        public IGamepadElement GetDefaultGamepadElement()
        {
            return equipAndChestsBox.GetDefaultGamepadElement();
        }
    }
}

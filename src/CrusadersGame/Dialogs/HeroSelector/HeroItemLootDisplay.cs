/*
 * Loot variant of the hero strip. Its content is a compact equipment display, laid out 10 pixels
 * narrower than the strip, whose resulting size is reported back so that the base class can center
 * it; the display height is 31 + 4 = 35.
 */
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.HeroSelector
{
    public class HeroItemLootDisplay : HeroItemAdditionalDisplay
    {
        public static readonly int ContentHeight = 31;

        HeroEquipmentCompactDisplay equipmentDisplay = new HeroEquipmentCompactDisplay();

        public HeroItemLootDisplay()
        {
            content.addChild(equipmentDisplay);
        }

        public override int GetContentHeight()
        {
            return ContentHeight;
        }

        protected override void InitInternal()
        {
            equipmentDisplay.Init(controller, hero);
        }

        protected override void LayoutInternal(int width)
        {
            // Calling SetContentSize here does not recurse, because the base class sets inLayout
            // around LayoutInternal.
            equipmentDisplay.Layout(width - 10);
            SetContentSize(equipmentDisplay.CurrentWidth, equipmentDisplay.CurrentHeight);
        }
    }
}

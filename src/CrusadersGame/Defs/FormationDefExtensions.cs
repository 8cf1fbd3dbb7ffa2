/*
 * Gives the slot definition of a formation slot, or null when the slot itself is null.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Defs
{
    public static class FormationDefExtensions
    {
        public static FormationSlotDef GetSlotDefOrNull(this FormationSlot slot)
        {
            return slot == null ? null : slot.SlotDef;
        }
    }
}

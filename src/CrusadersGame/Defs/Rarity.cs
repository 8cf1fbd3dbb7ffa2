namespace CrusadersGame.Defs
{
    /// <summary>
    /// Item rarity in server order (the "rarity" int); None is an empty slot.
    /// </summary>
    public enum Rarity
    {
        Trash,
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        None,
    }
}

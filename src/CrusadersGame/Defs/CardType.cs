namespace CrusadersGame.Defs
{
    /// <summary>
    /// What a chest card gives.
    /// </summary>
    public enum CardType
    {
        Gold,
        Buff,
        Trinket,
        Chest,
        Gear,
        Warp,
        Hero,
        Loot_Trinket = Trinket,
        Loot_Weapon = Gear,
        CHARACTER = Hero,
    }
}

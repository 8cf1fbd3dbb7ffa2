namespace CrusadersGame.Defs
{
    /// <summary>
    /// Gild level of a card, as the server's "gild" int.
    /// </summary>
    public enum Shininess
    {
        Bronze,
        Shiny,
        Gold,
    }
}

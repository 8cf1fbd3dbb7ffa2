namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// A special attack or ability handler that can change how a monster behaves.
    /// </summary>
    public interface IMonsterOverrides
    {
        /// <summary>
        /// Null means the handler adds no overrides.
        /// </summary>
        MonsterSpecialHandlerOverrides GetOverrides(Monster monster, CrusadersGameController controller);
    }
}

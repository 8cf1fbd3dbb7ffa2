namespace CrusadersGame.Defs
{
    /// <summary>
    /// Values of an objective's "complete" count.
    /// </summary>
    public static class CampaignObjectiveStatus
    {
        public const int NONE = 0;
    }
}

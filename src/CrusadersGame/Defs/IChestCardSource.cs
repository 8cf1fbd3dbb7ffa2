namespace CrusadersGame.Defs
{
    /// <summary>
    /// Something that can be shown as a chest card.
    /// </summary>
    public interface IChestCardSource
    {
        ChestCardDef GetChestCardDef(CrusadersGame.GameScreen.ActiveCampaignData activeCampaign);
    }
}

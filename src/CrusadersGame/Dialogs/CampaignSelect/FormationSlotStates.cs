namespace CrusadersGame.Dialogs.CampaignSelect
{
    /// <summary>
    /// Frames of the "UI_FormationDotNew" graphic: an open slot, a slot held by an escort, and a
    /// slot whose occupant is hidden until the adventure starts.
    /// </summary>
    public static class FormationSlotStates
    {
        public const int EMPTY = 0;
        public const int FRIENDLY = 1;
        public const int UNKNOWN = 2;
    }
}

using System;

namespace CrusadersGame.Dialogs.Stats
{
    /// <summary>
    /// One row of the stats list: a stat name and label on each side. An empty RightStatName
    /// makes a single-stat row. Odd rows get the striped background.
    /// </summary>
    public class TwoStatItemData
    {
        public string LeftStatName;
        public string LeftDisplayName;
        public string RightStatName = String.Empty;
        public string RightDisplayName = String.Empty;
        public bool isTime;
        public bool Odd;

        public TwoStatItemData(string leftStatName, string leftDisplayName, string rightStatName = "", string rightDisplayName = "", bool isTime = false)
        {
            LeftStatName = leftStatName;
            LeftDisplayName = leftDisplayName;
            RightStatName = rightStatName;
            RightDisplayName = rightDisplayName;
            this.isTime = isTime;
        }
    }
}

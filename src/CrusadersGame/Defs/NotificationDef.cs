/*
 * Carries the data for one notification: a name, icon number and description set by the main
 * constructor, plus a type and optional upgrade, achievement, time-away, gold and sped-up details,
 * with no behaviour of its own.
 */
namespace CrusadersGame.Defs
{
    public class NotificationDef
    {
        public enum NotificationType
        {
            Upgrade,
            WelcomeBack,
            Achievement,
            Regular
        }

        public string Name;

        public NotificationType Type;

        public int Graphic;

        public string Description;

        public bool DismissOnAreaChange;

        public int HideAfterSeconds = 6;

        public UpgradeDef Upgrade;

        public AchievementDef Achievement;

        public int TimeAway;

        public double GoldReceived;

        public int SpedUpSeconds;

        public NotificationDef(string name, int iconID, string desc)
        {
            Name = name;
            Graphic = iconID;
            Description = desc;
        }

        public NotificationDef()
        {
        }
    }
}

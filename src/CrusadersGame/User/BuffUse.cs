namespace CrusadersGame.User
{
    /// <summary>
    /// One use of an inventory buff, numbered in order of use, waiting to be saved.
    /// </summary>
    public class BuffUse
    {
        public int ID;
        public int buffID;
    }
}

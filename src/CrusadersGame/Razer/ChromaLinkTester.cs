namespace CrusadersGame.Razer
{
    /// <summary>
    /// Mirrors Chroma Link LEDs 1 to 4 (LEDs[0] is LED 1) in Unity colours, so the link can be watched
    /// without the device.
    /// </summary>
    public class ChromaLinkTester
    {
        private static ChromaLinkTester instance;
        public static ChromaLinkTester Instance
        {
            get { return instance ?? (instance = new ChromaLinkTester()); }
        }

        public UnityEngine.Color[] LEDs = new UnityEngine.Color[4];
    }
}

using Corale.Colore.Core;
using Color = Corale.Colore.Core.Color;

namespace CrusadersGame.Razer
{
    /// <summary>
    /// Lights the Chroma Link. It shows the colour passed to Update on every LED, unless a cycle runs
    /// over LEDs 1 to 4: a single LED steps along them, or they fill up one by one, each step lasting
    /// timePerLED. A cycle without loop ends after its fourth step.
    /// </summary>
    public class ChromaLinkManager
    {
        private const int FirstLED = 1;
        private const int LEDCount = 4;

        private bool cycling;
        private bool singleLED;
        private bool loop;
        private float timePerLED;
        private float cycleTime;
        private Color? cyclingColor;

        public void SetSingleLEDCycling(float timePerLED, bool loop)
        {
            StartCycling(timePerLED, true, loop);
        }

        public void SetMultipleLEDCycling(float timePerLED, bool loop)
        {
            StartCycling(timePerLED, false, loop);
        }

        private void StartCycling(float timePerLED, bool singleLED, bool loop)
        {
            this.timePerLED = timePerLED;
            this.singleLED = singleLED;
            this.loop = loop;
            cycleTime = 0;
            cycling = true;
        }

        /// <summary>
        /// null lights the cycled LEDs in the colour given to Update and turns the others off;
        /// otherwise the cycled LEDs take this colour and the others the one given to Update.
        /// </summary>
        public void SetCyclingColor(Color? color)
        {
            cyclingColor = color;
        }

        public void EndEffects()
        {
            cycling = false;
        }

        public void Update(float timeElapsed, Color color)
        {
            if (cycling)
            {
                cycleTime += timeElapsed;
                if (!loop && cycleTime >= timePerLED * LEDCount)
                    cycling = false;
            }
            if (!cycling)
            {
                Chroma.Instance.ChromaLink.SetStatic(color);
                for (int i = 0; i < LEDCount; i++)
                    ChromaLinkTester.Instance.LEDs[i] = RazerUtils.ToUnityEngineColor(color);
                return;
            }
            int step = (int)(cycleTime / timePerLED) % LEDCount;
            Chroma.Instance.ChromaLink[0] = color;
            for (int i = 0; i < LEDCount; i++)
            {
                bool lit = singleLED ? i == step : i <= step;
                Color ledColor = lit ? cyclingColor ?? color : cyclingColor.HasValue ? color : Color.Black;
                Chroma.Instance.ChromaLink[FirstLED + i] = ledColor;
                ChromaLinkTester.Instance.LEDs[i] = RazerUtils.ToUnityEngineColor(ledColor);
            }
        }
    }
}

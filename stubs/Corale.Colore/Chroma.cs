// Stands for Corale.Colore.Core.Chroma, the entry point of the Razer Chroma SDK. No hardware is driven:
// each device only keeps the colours it was last given.
using Corale.Colore.Razer.Keyboard.Effects;
using Corale.Colore.Razer.Mouse;

namespace Corale.Colore.Core
{
    public sealed class Chroma
    {
        public static readonly Chroma Instance = new Chroma();

        /// <summary>
        /// Always true here, where the library checks that the native SDK is present.
        /// </summary>
        public static bool SdkAvailable { get { return true; } }

        public bool Initialized { get; private set; }

        public readonly Device Keyboard = new Device(6 * 22);
        public readonly Device Mouse = new Device(1);
        public readonly Device Mousepad = new Device(1);
        public readonly Device Headset = new Device(1);
        public readonly Device ChromaLink = new Device(5);

        public void Initialize()
        {
            Initialized = true;
        }

        public void SetAll(Color color)
        {
            foreach (Device device in new[] { Keyboard, Mouse, Mousepad, Headset, ChromaLink })
                device.SetAll(color);
        }

        public sealed class Device
        {
            private readonly Color[] leds;

            public Device(int ledCount)
            {
                leds = new Color[ledCount];
            }

            public Color this[int index]
            {
                set { leds[index] = value; }
            }

            public void SetAll(Color color)
            {
                for (int i = 0; i < leds.Length; i++)
                    leds[i] = color;
            }

            public void SetStatic(Color color)
            {
                SetAll(color);
            }

            public void SetStatic(Color color, Led led)
            {
                // Ignores led and colours every LED, where the library colours only the one named.
                SetAll(color);
            }

            public void SetCustom(Custom custom)
            {
                for (int i = 0; i < leds.Length; i++)
                    leds[i] = custom[i];
            }
        }
    }
}

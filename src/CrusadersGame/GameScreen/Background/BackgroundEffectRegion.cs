/*
 * Describes a rectangular effect area on the background, such as a speed multiplier, with an
 * optional lifetime. The nested def holds the data read from a dictionary. The region tracks its
 * remaining time, the background chunk it is attached to and its offset inside that chunk, and
 * ContainsPoint combines these into coordinates for hit tests.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Background
{
    public class BackgroundEffectRegion
    {
        public class BackgroundEffectRegionDef
        {
            public float Duration;
            /// <summary>
            /// Defaults used when no data is given: a 64 by 64 box at the origin.
            /// </summary>
            public Rect Region = new Rect(0, 0, 64, 64);
            public string Effect = "speed_multiplier";
            public float Value;
            public bool PauseBackground;

            public BackgroundEffectRegionDef(Dictionary<string, object> data = null)
            {
                if (data != null)
                {
                    ReadData(data);
                }
            }

            /// <summary>
            /// Reads the keys type, value, duration, x, y, width and height; PauseBackground is
            /// left as it was.
            /// </summary>
            public void ReadData(Dictionary<string, object> data)
            {
                SafeReader sr = new SafeReader(data);
                Effect = sr.GetString("type");
                Value = (float)sr.Double("value");
                Duration = (float)sr.Double("duration");
                Region.x = sr.Int("x");
                Region.y = sr.Int("y");
                Region.width = sr.Int("width");
                Region.height = sr.Int("height");
            }
        }

        public BackgroundEffectRegionDef Def = new BackgroundEffectRegionDef();
        float durationTimer;
        public bool Active = true;

        Drawable debugDisplay;
        Drawable parentChunk;
        Vector2 position = new Vector2();
        public float Duration { get { return Def.Duration; } }
        public Rect Region { get { return Def.Region; } }
        public string Effect { get { return Def.Effect; } }
        public float Value { get { return Def.Value; } }
        public bool PauseBackground { get { return Def.PauseBackground; } }

        public BackgroundEffectRegion(BackgroundEffectRegionDef def = null)
        {
            if (def != null)
            {
                Def = def;
            }

            // The countdown starts at the def's duration.
            durationTimer = Duration;
        }

        public Drawable DebugDisplay
        {
            get
            {
                if (debugDisplay == null)
                {
                    debugDisplay = new Drawable();
                }

                // Repositioned on every read so the box follows the region's current offset.
                debugDisplay.X = Region.x + position.x;
                debugDisplay.Y = Region.y + position.y;

                debugDisplay.Alpha = .1f;
                debugDisplay.SetGameObjectName("Background Effect Debug");
                debugDisplay.GetSprite().SetAsBox((int)Region.width, (int)Region.height, Color.blue, Color.blue);
                return debugDisplay;
            }
        }

        public void Activate()
        {
            Active = true;
            durationTimer = Duration;
        }

        /// <summary>
        /// Counts down only while the timer is positive, so a duration of zero never expires. For
        /// example, duration 2 with steps of 1.5 and 0.6 leaves 0.5 and then -0.1, which marks the
        /// region inactive.
        /// </summary>
        public void Update(float timeElapsed)
        {
            if (durationTimer > 0)
            {
                durationTimer -= timeElapsed;
                if (durationTimer < 0)
                {
                    Active = false;
                }
            }
        }

        /// <summary>
        /// Needs PositionOnBackground first to supply the parent chunk. The test is strict, so
        /// border points are outside: with the chunk at X 500, offset 20, Region.x 10 and width 64,
        /// only x from 531 to 593 match.
        /// </summary>
        public bool ContainsPoint(int x, int y)
        {
            Vector2 pos = new Vector2(position.x + parentChunk.X, position.y + parentChunk.Y);
            if (pos.x + Region.x < x && pos.x + Region.x + Region.width > x)
            {
                if (pos.y + Region.y < y && pos.y + Region.y + Region.height > y)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With relativeToBackground the coordinates are taken as an offset inside the chunk;
        /// otherwise they are absolute and the chunk's position is subtracted.
        /// </summary>
        public void PositionOnBackground(Drawable chunk, int x, int y, bool relativeToBackground = false)
        {
            parentChunk = chunk;

            if (relativeToBackground)
            {
                position.x = x;
                position.y = y;
            }
            else
            {
                position.x = x - parentChunk.X;
                position.y = y - parentChunk.Y;
            }
        }
    }
}

/*
 * A Drawable with an InUse flag for pooling: Use marks it as taken, and Release frees it and moves
 * it to (-1000, -1000).
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace UnityGameEngine.Utilities
{
    public class PooledDrawable : Drawable
    {
        public bool InUse;

        public PooledDrawable()
        {
            Release();
        }

        public void LoadGraphic(string graphicName)
        {
            LoadFromGraphicName(graphicName, -1, -1);
        }

        public void Release()
        {
            // Only a drawable marked as in use is moved, so Release calls after the first do
            // nothing.
            if (InUse)
            {
                InUse = false;
                X = -1000;
                Y = -1000;
            }
        }

        public virtual void Use()
        {
            InUse = true;
        }
    }
}

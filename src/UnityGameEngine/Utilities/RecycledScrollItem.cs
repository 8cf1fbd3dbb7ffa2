/*
 * Wraps one data entry of a scrolling list with a position and size, and creates its on-screen
 * drawable only when it is needed. The getDrawable delegate supplies the drawable the first time
 * GetDrawable or AddTo asks for one. AddTo places it at the stored X and Y and attaches it to a
 * parent. Remove detaches it and hands it back through returnDrawable. X and Y can be set while no
 * drawable exists, and AddTo applies them later.
 */
namespace UnityGameEngine.Utilities
{
    using UnityEngine;
    using UnityGameEngine.Core;
    using UnityGameEngine.Display;

    public class RecycledScrollItem<TData, TClip> where TClip : UnityGameEngine.Display.Drawable
    {
        public delegate TClip DrawableSource(TData data);
        public delegate void ReturnDrawable(TClip returned);

        private DrawableSource getDrawable;
        private ReturnDrawable returnDrawable;

        private float width;
        private float height;

        private float y;
        private float x;

        private UnityGameEngine.Display.Drawable parentScrollPane;

        /// <summary>
        /// Null whenever no drawable is held; HasClip and the X and Y setters test this before
        /// touching it.
        /// </summary>
        private TClip currentDrawable;

        protected TData data;      

        public RecycledScrollItem(TData data, int width, int height, DrawableSource getDrawable, ReturnDrawable returnDrawable)
        {
            this.height = height;
            this.width = width;
            this.getDrawable = getDrawable;
            this.returnDrawable = returnDrawable;
            this.data = data;
        }

        /// <summary>
        /// The result of getDrawable is cached until Remove clears it, so the delegate runs once
        /// per held drawable. If the delegate returns null, nothing is cached and the next call
        /// asks again.
        /// </summary>
        public virtual TClip GetDrawable()
        {
            if (currentDrawable != null)
            {
                return currentDrawable;
            }
            currentDrawable = getDrawable(data);
            return currentDrawable;
        }

        public float Width
        {
            get { return width; }
            set { width = value; }
        }

        public float Height
        {
            get { return height; }
            set { height = value; }
        }

        public float Y
        {
            get { return y; }
            set { y = value;
                if (currentDrawable != null)
                {
                    currentDrawable.Y = y;
                }
            }
        }

        public float X
        {
            get { return x; }
            set { x = value;
                if (currentDrawable != null)
                {
                    currentDrawable.X = x;
                }
            }
        }

        public bool HasClip

        {
            get { return currentDrawable != null; }
        }

        public TClip Clip
        {
            get { return currentDrawable; }
        }

        public void AddTo(Drawable parentScrollPane)
        {
            this.parentScrollPane = parentScrollPane;
            currentDrawable = GetDrawable();
            if (currentDrawable != null)
            {
                // Copies the stored position first, so an item positioned while detached appears
                // in the right place.
                currentDrawable.Y = y;
                currentDrawable.X = x;
                parentScrollPane.addChild(currentDrawable);
            }
        }

        public void Remove()
        {
            // Detaches before returning the drawable, then clears the reference so a later
            // GetDrawable or AddTo requests a fresh one. With no drawable held, this does nothing.
            if (currentDrawable != null)
            {
                currentDrawable.RemoveFromParent();
                returnDrawable(currentDrawable);
                currentDrawable = null;
            }
        }

        public TData Data
        {
            get { return data; }
        }

        /// <summary>
        /// Only replaces the data. A drawable already held keeps whatever getDrawable built from
        /// the earlier data until Remove and a later AddTo.
        /// </summary>
        public virtual void SetData(TData data)
        {
            this.data = data;
        }
    }
}

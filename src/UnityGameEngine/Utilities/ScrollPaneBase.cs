/*
 * Defines a Drawable base for scrollable panes that holds the scroll state fields and the
 * scrolling hooks. Here the hooks do nothing and GetScrollHeight returns 0 until a subclass
 * overrides them. Listeners learn of scrolling only when ThrowOnScroll is called, which raises
 * OnScroll with the pane itself.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace UnityGameEngine.Utilities
{
    // Self contained scrollable object

    public class ScrollPaneBase : Drawable
    {
        public delegate void ScrollEvent(ScrollPaneBase s);
        public event ScrollEvent OnScroll;

        /// <summary>
        /// The null check skips raising the event when no handler is attached.
        /// </summary>
        public void ThrowOnScroll()
        {
            if (OnScroll != null)
            {
                OnScroll(this);
            }
        }

        public float ScrollPercent = 0;  // 0 right, 1 left
        public bool Horz;

        public float ScrollAreaHeight;
        public float ScrollAreaWidth;

        public virtual void AddScrollVelocity(float vel)
        {

        }

        public virtual void SetScrollVelocity(float vel)
        {

        }
        
        public virtual void ScrollToPercent(float p, bool instant = false)
        {

        }

        public virtual void SetScrollPercent(float percent)
        {
            
        }

        // This is public since we need it for the crolling panel
        // that various ui can pull from
        public virtual int GetScrollHeight()
        {
            return 0;
        }

        public virtual void ScrollUp()
        {

        }

        public virtual void ScrollDown()
        {

        }

        public virtual void ScrollLeft()
        {

        }

        public virtual void ScrollRight()
        {

        }

        public virtual void EnsureScrollPositionValid()
        {

        }

    }
}

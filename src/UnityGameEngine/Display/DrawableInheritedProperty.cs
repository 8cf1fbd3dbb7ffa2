/*
 * Base for values a Drawable inherits from its parent, keeping a value set by hand and the
 * effective value after inheritance. Setting Value or calling Clear recomputes the effective value
 * from the parent through RedoSubtree, which walks on into the children only when the result
 * changes. Subclasses supply the default, equality, how to find the same property on another
 * Drawable, and whether a set value combines with the parent's.
 */
using UnityEngine;
using UnityGameEngine.Display.DrawableProperties;

namespace UnityGameEngine.Display
{
	public abstract class DrawableInheritedProperty<T>
	{

		public bool ManuallySet { get; internal set; }

		private T manualValue = default(T);
		private T realValue = default(T);
		
		protected Drawable owner;

		/// <summary>
		/// Set whenever the effective value changes; nothing in this class resets it.
		/// </summary>
		public bool PropertyChanged;
		
		public DrawableInheritedProperty(Drawable owner)
		{
			this.ManuallySet = false;
			// DefaultValue is a virtual call made in the constructor, so subclasses must not base
			// it on their own constructor's fields.
			this.manualValue = this.DefaultValue;
			this.realValue = this.DefaultValue;
			this.owner = owner;
		}
		
		public abstract bool CanCombine { get; }
		
		/// <summary>
		/// Called only when CanCombine is true; properties that never combine keep the child's value.
		/// </summary>
		public virtual T Combine(T parent, T child) { return child; }
		
		public abstract DrawableInheritedProperty<T> FromDrawable(Drawable clip);
		public abstract T DefaultValue { get; }

		public virtual void RealValueUpdated(T oldValue, T newValue) { }

		public abstract bool Equal(T v1, T v2);
		
		/// <summary>
		/// Returns the hand-set value, not the inherited one; read RealValue for what applies.
		/// </summary>
		public T Value
		{
			get { return this.manualValue; }
			set
			{
				if (this.RecognizeAsClearValue(value))
				{
					this.Clear();
				}
				else
				{
					ManuallySet = true;
					manualValue = value;
					RedoSubtree(owner.Parent);
				}
			}
		}

		public T RealValue
		{
			get { return this.realValue; }
		}

		public void Clear()
		{
			if (ManuallySet)
			{
				manualValue = DefaultValue;
				ManuallySet = false;
				RedoSubtree(owner.Parent);
			}
		}
		
		public void RedoSubtree(Drawable parent)
		{

			// Unset takes the parent's effective value, or the default at the root; set and
			// combining gives Combine(parent, own), e.g. Alpha 0.5 over 0.4 gives 0.2; otherwise
			// the own value.
			var newRealV = DefaultValue;
			if (ManuallySet)
			{
				newRealV = manualValue;
				if (CanCombine && parent != null)
				{
					newRealV = Combine(FromDrawable(parent).realValue, newRealV);
				}
			}
			else if (parent != null)
			{
				newRealV = FromDrawable(parent).realValue;
			}
			
			if (!Equal(realValue, newRealV))
			{
				var oldValue = realValue;
				realValue = newRealV;
				PropertyChanged = true;
				
				RealValueUpdated(oldValue, realValue);
				
				for (int i = 0; i < owner.NumChildren; i++)
				{
					Drawable child = owner.getChildAt(i);
					if (child != null)
					{
						var childPI = FromDrawable(child);
						// A child with its own value of a non-combining property does not depend
						// on its parent, so it and its subtree are skipped.
						if (!childPI.ManuallySet || CanCombine)
						{
							childPI.RedoSubtree(owner);
						}
					}
				}
				
				// Skeletal animations are told to refresh their copies of inherited values.
				if (owner.HasSkelAnim)
				{
					owner.GetSkelAnim().UpdateInheritableProperties();
				}
			}

		}
		
		public virtual bool RecognizeAsClearValue(T value)
		{
			return false;
		}

	}
}

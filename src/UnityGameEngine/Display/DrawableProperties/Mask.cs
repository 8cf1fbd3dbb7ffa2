/*
 * Inherited mask marker pairing a masked flag with an integer; a Drawable that has not set one
 * takes its parent's pair unchanged, and one that has set it keeps its own. Setting a pair whose
 * flag is false clears the manual value instead, so (false, 3) discards the 3 and goes back to
 * inheriting. Listeners run only when the flag of the effective value flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display.DrawableProperties
{
	/// <summary>
	/// Inherited property that marks a Drawable as masked.
	/// </summary>
	public class Mask : DrawableInheritedProperty<Pair<bool, int>>
	{

		public Mask(Drawable owner) : base(owner)
		{
		}
		
		public override bool CanCombine
		{
			get { return false; }
		}
		
		public override Pair<bool, int> DefaultValue
		{
			get { return new Pair<bool, int>(false, 0); }
		}

		public override Pair<bool,int> Combine(Pair<bool, int> parent, Pair<bool, int> child)
		{
			throw new NotSupportedException();
		}
		
		public override DrawableInheritedProperty<Pair<bool,int>> FromDrawable(Drawable clip)
		{
			return clip.GetMaskProperty();
		}

		public override bool RecognizeAsClearValue(Pair<bool, int> value)
		{
			return !value.First;
		}

		/// <summary>
		/// Notifies the listeners when the masked state changes.
		/// </summary>
		/// <param name="oldValue">The old value.</param>
		/// <param name="newValue">The new value</param>
		public override void RealValueUpdated(Pair<bool, int> oldValue, Pair<bool, int> newValue)
		{
			// A change in the integer alone still updates the value and PropertyChanged, but calls
			// no listener.
			if (oldValue.First != newValue.First)
			{
				this.CallMaskChanged();
			}
		}

		public HashSet<Action> OnIsMaskChanged;

		public void CallMaskChanged()
		{
			if (OnIsMaskChanged != null)
			{
				// Copied first so a listener can add or remove entries in the set during the loop,
				// which would otherwise throw.
				var listeners = OnIsMaskChanged.ToList();
				foreach (var listener in listeners)
				{
					listener();
				}
			}
		}
		
		public override bool Equal(Pair<bool, int> v1, Pair<bool, int> v2)
		{
			return (v1.First == v2.First)
				&&
				(v1.Second == v2.Second);
		}

	}
}

/*
 * Holds, for each drawable, an inherited record of which mask clip affects it, on which layer and
 * at which nesting level, and keeps that record in step with the clip. GetInfoMaskedBy builds a
 * record from a clip. RealValueUpdated moves change subscriptions from the old clip to the new
 * one. MaskStackingChanged rebuilds the record when the clip's mask or masked state changes.
 * CallMaskedChanged tells listeners when the Masked flag flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityGameEngine.Display.DrawableProperties
{
	public class Masked : DrawableInheritedProperty<Masked.MaskedInfo>
	{
        public struct MaskedInfo
        {
            public bool Masked;
            public int Layer;//Layer is specifically the layer coming from the clip
            public Drawable MaskClip;
            public MaskType Type;
            public MaskLevel Level;//For when there are multiple clips from the masked object i.e. inner and outer
        }

        public enum MaskLevel { OuterMask, InnerMask }
        public enum MaskType{Mask, Cutout}

        /// <summary>
        /// A clip that is not a mask is still stored in MaskClip, with Masked false and Layer 0.
        /// RecognizeAsClearValue therefore does not treat the record as clear, and the subscription
        /// to that clip is kept. If the clip later becomes a mask, MaskStackingChanged rebuilds the
        /// record with Masked true.
        /// </summary>
        public static MaskedInfo GetInfoMaskedBy(Drawable mask, MaskType type)
        {
            if (mask != null && mask.IsMask)
            {
                MaskedInfo mi = new MaskedInfo();
                mi.Masked = true;
                mi.Layer = mask.GetMaskProperty().RealValue.Second;
                mi.MaskClip = mask;
                // A clip that is itself masked yields InnerMask; otherwise it yields OuterMask.
                mi.Level = mask.GetMaskedProperty().RealValue.Masked ? MaskLevel.InnerMask : MaskLevel.OuterMask;
                mi.Type = type;
                return mi;
            }
            else
            {
                MaskedInfo mi = new MaskedInfo();
                mi.Masked = false;
                mi.Layer = 0;
                mi.MaskClip = mask;
                mi.Level = MaskLevel.OuterMask;
                mi.Type = type;
            return mi;
            }
        }

        /// <summary>
        /// Called by CallMaskedChanged. Another Masked instance creates it on first subscription in
        /// its RealValueUpdated, so it can still be null.
        /// </summary>
        public HashSet<Action> OnIsMaskedChanged;
        public Masked(Drawable owner) : base(owner) { }

		public override bool CanCombine { get { return false; } }

		public override MaskedInfo DefaultValue 
        {
            get 
            {
                var d = new MaskedInfo();
                d.Masked = false;
                d.Layer = 0;
                d.MaskClip = null;
                d.Level = MaskLevel.OuterMask;
                d.Type = MaskType.Mask;
                return d;
            }
        }

        public override DrawableInheritedProperty<MaskedInfo> FromDrawable(Drawable clip)
        {
            return clip.GetMaskedProperty();
        }
        public override bool RecognizeAsClearValue(MaskedInfo value)
        {
            return !value.Masked && value.MaskClip == null;
        }

        public override void RealValueUpdated(MaskedInfo oldValue, MaskedInfo newValue)
        {
            // Unsubscribing from the old clip first stops a replaced clip from still triggering
            // MaskStackingChanged here.
            if(oldValue.MaskClip != null)
            {
                oldValue.MaskClip.GetMaskedProperty().OnIsMaskedChanged.Remove(MaskStackingChanged);
                oldValue.MaskClip.GetMaskProperty().OnIsMaskChanged.Remove(MaskStackingChanged);
            }
            // Subscriptions are made only when ManuallySet is true. Delegates to the same method
            // on the same object are equal, so adding MaskStackingChanged twice leaves one entry
            // in each set.
            if(newValue.MaskClip != null && ManuallySet)
            {
                if (newValue.MaskClip.GetMaskedProperty().OnIsMaskedChanged == null)
                {
                    newValue.MaskClip.GetMaskedProperty().OnIsMaskedChanged = new HashSet<Action>();
                }
                newValue.MaskClip.GetMaskedProperty().OnIsMaskedChanged.Add(MaskStackingChanged);

                if (newValue.MaskClip.GetMaskProperty().OnIsMaskChanged == null)
                {
                    newValue.MaskClip.GetMaskProperty().OnIsMaskChanged = new HashSet<Action>();
                }
                newValue.MaskClip.GetMaskProperty().OnIsMaskChanged.Add(MaskStackingChanged);
            }
            if(oldValue.Masked != newValue.Masked)
            {
                CallMaskedChanged();
            }
        }
        public void CallMaskedChanged()
        {
            if (OnIsMaskedChanged != null)
            {
                // Copying to a list lets a handler add or remove entries while the loop runs;
                // enumerating the HashSet directly would throw on such a change.
                List<Action> actions = OnIsMaskedChanged.ToList();
                foreach (Action a in actions)
                {
                    a();
                }
            }
        }
        private void MaskStackingChanged()
        {
            Value = GetInfoMaskedBy(Value.MaskClip, Value.Type);
        }

        public override bool Equal(MaskedInfo v1, MaskedInfo v2)
        {
            return v1.Layer == v2.Layer && v1.Level == v2.Level && v1.MaskClip == v2.MaskClip && v1.Masked == v2.Masked && v1.Type == v2.Type;
        }
    }
}

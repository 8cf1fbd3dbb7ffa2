/*
 * Links an animation name to its source GraphicDef and, once loaded, its sequence data.
 */
using UnityEngine;

namespace UnityGameEngine.Display.AnimationSets
{
	public class AnimationSequence
	{
		public string Name = null;
		public GraphicDef Source = null;
		public SkeletalAnimationSequenceData Sequence = null;

		public AnimationSequence ()
		{
		}
	}
}

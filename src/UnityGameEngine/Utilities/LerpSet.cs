using System.Collections.Generic;

namespace UnityGameEngine.Utilities
{
	/// <summary>
	/// Values placed along 0..1 and blended between the two around a percent. A value added without
	/// a position is spread evenly: three values sit at 0, 0.5 and 1. Get returns DefaultValue when
	/// the set is empty, and the override, once set, instead of any blend.
	/// </summary>
	public abstract class LerpSet<T>
	{
		public T DefaultValue;
		public bool Loop;

		private List<T> values = new List<T>();
		private List<float?> positions = new List<float?>();
		private bool hasOverride;
		private T overrideValue;

		protected LerpSet() { }

		protected abstract T Lerp(T a, T b, float percent);

		public void Add(T value)
		{
			values.Add(value);
			positions.Add(null);
		}

		public void Add(T value, float position)
		{
			values.Add(value);
			positions.Add(position);
		}

		public void SetOverride(T value)
		{
			overrideValue = value;
			hasOverride = true;
		}

		private float PositionAt(int i)
		{
			return positions[i] ?? (values.Count == 1 ? 0 : (float)i / (values.Count - 1));
		}

		/// <summary>
		/// Outside 0..1 the percent wraps when Loop is set and is held at the ends otherwise.
		/// </summary>
		public T Get(float percent)
		{
			if (hasOverride)
				return overrideValue;
			if (values.Count == 0)
				return DefaultValue;
			if (Loop)
				percent -= (float)System.Math.Floor(percent);
			if (percent <= PositionAt(0))
				return values[0];
			for (int i = 1; i < values.Count; i++)
			{
				float end = PositionAt(i);
				if (percent <= end)
				{
					float start = PositionAt(i - 1);
					return end > start ? Lerp(values[i - 1], values[i], (percent - start) / (end - start)) : values[i];
				}
			}
			return values[values.Count - 1];
		}
	}

	public class FloatLerpSet : LerpSet<float>
	{
		public FloatLerpSet() : base() { }

		protected override float Lerp(float a, float b, float percent)
		{
			return a + (b - a) * percent;
		}
	}
}

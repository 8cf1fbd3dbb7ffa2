/*
 * Declares an empty serializable generic class with key and value parameters.
 */
using System;
namespace UnityGameEngine.Utilities
{
	[Serializable]
	public class TreeDictionary<K, V> {}
}

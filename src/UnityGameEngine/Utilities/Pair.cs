/*
 * Immutable struct holding two values. PairEquality compares and hashes pairs by their parts, so
 * pairs can be used as keys in dictionaries and sets.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace UnityGameEngine.Utilities
{
    /// <summary>
    /// Very basic immutable pair class
    /// </summary>
    public struct Pair<T, U>
    {
        public readonly T First;
        public readonly U Second;

        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public override int GetHashCode()
        {
            // Combines the part hashes as (23*31 + h1)*31 + h2, with int wraparound; part hashes 1
            // and 2 give 22136. Reference-type parts must be non-null.
            int hash = 23;
            hash = hash * 31 + First.GetHashCode();
            hash = hash * 31 + Second.GetHashCode();

            return hash;
        }

        public override bool Equals(object obj)
        {
            // A RefPair with equal parts counts as equal. Any other object, including a Pair, goes
            // to ValueType.Equals.
            if (obj is RefPair<T,U>)
            {
                RefPair<T, U> otherPair = (RefPair<T, U>) obj;
                return First.Equals(otherPair.First) && Second.Equals(otherPair.Second);
            }
            else
            {
                return base.Equals(obj);
            }
        }
    }

    public class PairEquality<T, U> : IEqualityComparer<Pair<T, U>>
    {
        bool IEqualityComparer<Pair<T, U>>.Equals(Pair<T, U> x, Pair<T, U> y)
        {
            return x.First.Equals(y.First) && x.Second.Equals(y.Second);
        }

        /// <summary>
        /// Uses the same formula as Pair.GetHashCode, so the two always agree for a given pair.
        /// </summary>
        int IEqualityComparer<Pair<T, U>>.GetHashCode(Pair<T, U> obj)
        {
            int hash = 23;
            hash = hash * 31 + obj.First.GetHashCode();
            hash = hash * 31 + obj.Second.GetHashCode();

            return hash;
        }
    }
}

/*
 * Class pair of two read-only values whose equality and hash depend on the parts. RefPairEquality
 * does the same job as a comparer for dictionaries and sets.
 */
using System.Collections.Generic;

namespace UnityGameEngine.Utilities
{
    public class RefPair<T, U>
    {
        public readonly T First;
        public readonly U Second;

        public RefPair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public override int GetHashCode()
        {
            // Uses the same 23/31 combination as Pair; part hashes 1 and 2 give 22136.
            // Reference-type parts must be non-null.
            int hash = 23;
            hash = hash * 31 + First.GetHashCode();
            hash = hash * 31 + Second.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj is RefPair<T, U>)
            {
                RefPair<T, U> otherPair = (RefPair<T, U>) obj;
                return First.Equals(otherPair.First) && Second.Equals(otherPair.Second);
            }
            else
            {
                // Anything that is not a RefPair falls back to object.Equals, which for a class is
                // reference equality.
                return base.Equals(obj);
            }
        }
    }


    public class RefPairEquality<T, U> : IEqualityComparer<RefPair<T, U>>
    {
        bool IEqualityComparer<RefPair<T, U>>.Equals(RefPair<T, U> x, RefPair<T,U> y)
        {
            return x.First.Equals(y.First) && x.Second.Equals(y.Second);
        }

        int IEqualityComparer<RefPair<T, U>>.GetHashCode(RefPair<T, U> obj)
        {
            int hash = 23;
            hash = hash * 31 + obj.First.GetHashCode();
            hash = hash * 31 + obj.Second.GetHashCode();

            return hash;
        }
    }
}

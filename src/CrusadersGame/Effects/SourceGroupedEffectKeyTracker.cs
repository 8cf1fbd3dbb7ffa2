/*
 * Groups effect keys by a source computed from each key with a caller-supplied function, and
 * raises OnSourceAdded and OnSourceRemoved when a source appears or disappears. Keys come from
 * registered EffectKeyCollections. When a collection is registered, its current keys, parents
 * included, are replayed. Later changes arrive through its EffectKeyAdded and EffectKeyRemoved
 * events. Sources can also be added directly with a reference count. A source counts as present
 * while it has at least one key or a nonzero extra count, and the events fire only when that
 * combined presence changes. Recheck ungroups keys whose source has become null, then replays
 * every registered collection.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

namespace CrusadersGame.Effects
{
    public class SourceGroupedEffectKeyTracker<T>
    {
        /// <summary>
        /// Fires when a source becomes present: either its first key arrives while it has no extra
        /// count, or its first extra count arrives while it has no keys.
        /// </summary>
        public Action<T> OnSourceAdded;
        /// <summary>
        /// Fires when a source stops being present: either its last key goes while it has no extra
        /// count, or its extra count drops to zero while it has no keys.
        /// </summary>
        public Action<T> OnSourceRemoved;

        /// <summary>
        /// A null result means the key is not grouped at all. When this function is null, Recheck
        /// returns at once.
        /// </summary>
        private Func<EffectKey, T> getSource;
        /// <summary>
        /// Holds the collections whose events are subscribed; the membership checks keep a
        /// collection from being subscribed twice.
        /// </summary>
        private HashSet<EffectKeyCollection> collections = new HashSet<EffectKeyCollection>();
        /// <summary>
        /// An entry exists only while its set is non-empty, because removing the last key deletes
        /// the entry.
        /// </summary>
        private Dictionary<T, HashSet<EffectKey>> keysBySource = new Dictionary<T, HashSet<EffectKey>>();
        /// <summary>
        /// Reference counts from AddExtraSource; an entry is deleted when its count reaches zero,
        /// so any entry present has a count of at least 1.
        /// </summary>
        private Dictionary<T, int> additionalSources = new Dictionary<T, int>();

        public SourceGroupedEffectKeyTracker(Func<EffectKey, T> getSource = null)
        {
            this.getSource = getSource;
        }

        /// <summary>
        /// Distinct keeps a source that is both keyed and extra from appearing twice.
        /// </summary>
        public IEnumerable<T> Sources { get { return keysBySource.Keys.Concat(additionalSources.Keys).Distinct(); } }


        /// <summary>
        /// Looks only at key-based grouping, so a source present only through AddExtraSource
        /// returns false here.
        /// </summary>
        public bool HasSource(T source)
        {
            return keysBySource.ContainsKey(source);
        }

        public IEnumerable<EffectKey> GetKeysBySource(T source)
        {
            // Returns the stored set itself rather than a snapshot; an unknown source yields an
            // empty sequence.
            return keysBySource.ContainsKey(source) ? keysBySource[source] : Enumerable.Empty<EffectKey>();
        }

        /// <summary>
        /// Example: the first call takes the count from 0 to 1 and fires OnSourceAdded if the
        /// source has no keys; a second call takes it to 2 and fires nothing.
        /// </summary>
        public void AddExtraSource(T source)
        {
            if (!additionalSources.ContainsKey(source))
            {
                additionalSources.Add(source, 0);
            }

            additionalSources[source]++;

            if (additionalSources[source] == 1 && !keysBySource.ContainsKey(source) && OnSourceAdded != null)
            {
                OnSourceAdded(source);
            }
        }

        /// <summary>
        /// Calls for a source with no count are ignored, so extra removals cannot push the count
        /// below zero.
        /// </summary>
        public void RemoveExtraSource(T source)
        {
            if (additionalSources.ContainsKey(source))
            {
                additionalSources[source]--;

                if (additionalSources[source] == 0)
                {
                    additionalSources.Remove(source);

                    if (!keysBySource.ContainsKey(source) && OnSourceRemoved != null)
                    {
                        OnSourceRemoved(source);
                    }
                }
            }
        }

        /// <summary>
        /// After subscribing, replays the existing keys with a null sender. A key already grouped
        /// under its source is ignored by EffectKeyAddedInternal, so overlapping collections do not
        /// double-count.
        /// </summary>
        public void AddEffectKeyCollection(EffectKeyCollection collection)
        {
            if (!collections.Contains(collection))
            {
                collections.Add(collection);
                collection.EffectKeyAdded += EffectKeyAdded;
                collection.EffectKeyRemoved += EffectKeyRemoved;

                foreach (var key in collection.GetAllEffectKeys(EffectKeyCollection.ParentMode.IncludeParents))
                {
                    EffectKeyAdded(null, key);
                }
            }
        }

        public void RemoveEffectKeyCollection(EffectKeyCollection collection)
        {
            // A collection that was never registered is ignored.
            if (collections.Contains(collection))
            {
                collections.Remove(collection);
                collection.EffectKeyAdded -= EffectKeyAdded;
                collection.EffectKeyRemoved -= EffectKeyRemoved;

                // Mirrors the replay in AddEffectKeyCollection so every counted key of this
                // collection is released, but for keys that a collection still registered holds.
                var stillHeld = new HashSet<EffectKey>(collections.SelectMany(other => other.GetAllEffectKeys(EffectKeyCollection.ParentMode.IncludeParents)));
                foreach (var key in collection.GetAllEffectKeys(EffectKeyCollection.ParentMode.IncludeParents))
                {
                    if (!stillHeld.Contains(key))
                    {
                        EffectKeyRemoved(null, key);
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes from every collection and drops all state without raising OnSourceRemoved
        /// for the sources that vanish.
        /// </summary>
        public void ClearSources()
        {
            foreach (var collection in collections)
            {
                collection.EffectKeyAdded -= EffectKeyAdded;
                collection.EffectKeyRemoved -= EffectKeyRemoved;
            }

            collections.Clear();
            keysBySource.Clear();
            additionalSources.Clear();
        }

        /// <summary>
        /// The sender is not used. A key whose source is null is left ungrouped.
        /// </summary>
        private void EffectKeyAdded(EffectKeyCollection notUsed, EffectKey effectKey)
        {
            T source = getSource(effectKey);

            if (source != null)
            {
                EffectKeyAddedInternal(effectKey, source);
            }
        }

        private void EffectKeyAddedInternal(EffectKey effectKey, T source)
        {
            // Checking set membership makes a repeated notification for the same key a no-op.
            if (!keysBySource.ContainsKey(source) || !keysBySource[source].Contains(effectKey))
            {
                if (!keysBySource.ContainsKey(source))
                {
                    keysBySource.Add(source, new HashSet<EffectKey>());
                }

                keysBySource[source].Add(effectKey);

                // A count of 1 means this key created the group; the event is skipped if an extra
                // count has already announced the source.
                if (keysBySource[source].Count == 1 && !additionalSources.ContainsKey(source) && OnSourceAdded != null)
                {
                    OnSourceAdded(source);
                }
            }
        }

        private void EffectKeyRemoved(EffectKeyCollection notUsed, EffectKey effectKey)
        {
            T source = getSource(effectKey);

            if (source != null)
            {
                EffectKeyRemovedInternal(effectKey, source);
            }
        }

        private void EffectKeyRemovedInternal(EffectKey effectKey, T source)
        {
            // A key that is not grouped under this source is ignored, so a removal notification
            // for a key that was never added changes nothing.
            if (keysBySource.ContainsKey(source) && keysBySource[source].Contains(effectKey))
            {
                keysBySource[source].Remove(effectKey);

                if (keysBySource[source].Count == 0)
                {
                    keysBySource.Remove(source);

                    if (!additionalSources.ContainsKey(source) && OnSourceRemoved != null)
                    {
                        OnSourceRemoved(source);
                    }
                }
            }
        }

        /// <summary>
        /// Recheck works in three steps. First, it collects the (source, key) pairs whose key now
        /// maps to null. Second, it ungroups those pairs. Third, it replays all keys from the
        /// registered collections, skipping the ones it just ungrouped, so keys that now map to a
        /// source are added.
        /// </summary>
        public void Recheck()
        {
            if (getSource == null)
            {
                return;
            }

            HashSet<EffectKey> toRecheck = new HashSet<EffectKey>();
            List<KeyValuePair<T, EffectKey>> toRemove = new List<KeyValuePair<T, EffectKey>>();

            // Removal is deferred to toRemove because changing keysBySource while enumerating it
            // would break the enumeration.
            foreach (var pair in keysBySource)
            {
                foreach (var key in pair.Value)
                {
                    T source = getSource(key);

                    if (source == null)
                    {
                        toRecheck.Add(key);
                        toRemove.Add(new KeyValuePair<T, EffectKey>(pair.Key, key));
                    }
                }
            }

            foreach (var pair in toRemove)
            {
                EffectKeyRemovedInternal(pair.Value, pair.Key);
            }

            foreach (var collection in collections)
            {
                foreach (var key in collection.GetAllEffectKeys(EffectKeyCollection.ParentMode.IncludeParents))
                {
                    if (!toRecheck.Contains(key))
                    {
                        EffectKeyAdded(null, key);
                    }
                }
            }
        }
    }
}

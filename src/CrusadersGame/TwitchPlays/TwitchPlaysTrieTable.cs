using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrusadersGame.TwitchPlays
{
    /// <summary>
    /// Node of a Trie data structure.
    /// </summary>
    /// <typeparam name="T">Value type for the tree</typeparam>
    public class TrieNode<T>
    {
        public char Char;
        public T Payload;
        public bool HasPayload = false;
        public bool IsKey = false;
        public Dictionary<char, TrieNode<T>> Children = new Dictionary<char, TrieNode<T>>();
    }

    /// <summary>
    /// Case-insensitive prefix lookup, used here to map hero names to IDs.
    /// </summary>
    public class TrieTable<T>
    {
        private TrieNode<T> root = new TrieNode<T>();

        /// <summary>
        /// Keys are lowercased. A node's payload is cleared once a later key passes through it,
        /// unless an earlier key ends there.
        /// </summary>
        public TrieTable(string[] keys, T[] values)
        {
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                key = key.ToLower();
                var value = values[i];

                var node = root;
                int len = key.Length;
                for (int j = 0; j < len; j++)
                {
                    if (!node.Children.ContainsKey(key[j]))
                    {
                        node.Children[key[j]] = new TrieNode<T>();
                    }

                    node = node.Children[key[j]];
                    // each child now has payload only if a key ends at it or no other key passes through it.
                    // this determines strictness
                    if (j == len - 1)
                    {
                        node.Payload = value;
                        node.HasPayload = true;
                        node.IsKey = true;
                    }
                    else if (node.IsKey)
                    {
                        // an earlier key ends here; keep its payload
                    }
                    else if (node.Children.Count > 0)
                    {
                        node.Payload = default(T);
                        node.HasPayload = false;
                    }
                    else
                    {
                        node.Payload = value;
                        node.HasPayload = true;
                    }
                }
            }
        }

        /// <summary>
        /// In strict mode a payload counts only on the node for the key's last character. Otherwise
        /// the first payload on the path wins. With no match, default(T) is returned, which is 0
        /// for int.
        /// </summary>
        public T GetValue(string key, bool strict = true)
        {
            T value = default(T);
            var node = root;
            key = key.ToLower();
            
            // find the first matching payload
            int len = key.Length;
            for (int i = 0; i < len; i++)
            {
                // An unmatched character ends the search, so a key longer than any stored name
                // returns the default.
                if (!node.Children.ContainsKey(key[i]))
                {
                    // child not available..
                    break;
                }
                node = node.Children[key[i]];
                if (node.HasPayload)
                {
                    // This payload may be a strict mismatch
                    if (strict == false || (i == len-1))
                    {
                        value = node.Payload;
                        break;
                    }
                }
            }

            return value;
        }
    }
}

/*
 * Describes how a named group of effect keys combines: an internal mode, an output mode, and an
 * optional custom post-processing delegate. It also holds the group's keys, each split into a name
 * and an optional parenthesized amount tag. GetKeyAndTag turns "name(tag)" into ("name", "tag")
 * and a plain key into (key, null). The static regex is built once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class EffectKeyApplicationGroup
    {
        public readonly EffectKeyCombineMode InternalCombineMode;
        public readonly EffectKeyCombineMode OutputCombineMode;
        public readonly CustomProcessingFunction CustomProcessing;
        public string OutputType;
        public readonly List<Pair<string, string>> EffectKeysWithAmountTags = new List<Pair<string, string>>();
        private static Regex tagFinder;

        public delegate double CustomProcessingFunction(CrusadersGame.GameScreen.ActiveCampaignData activeCampaign, double input);

        public EffectKeyApplicationGroup(EffectKeyCombineMode internalCombineMode, EffectKeyCombineMode outputCombineMode, CustomProcessingFunction customProcessing)
        {
            InternalCombineMode = internalCombineMode;
            OutputCombineMode = outputCombineMode;
            CustomProcessing = customProcessing;
            // The warning is only logged; the group is still built with that mode.
            if (outputCombineMode == EffectKeyCombineMode.MultiplicativeAddPools)
            {
                Debug.LogError("WARNING! Shouldn't use an effect output combine mode of MultiplicativeAddCounts! It doesn't make any sense!");
            }
        }

        public EffectKeyApplicationGroup(EffectKeyCombineMode internalCombineMode, EffectKeyCombineMode outputCombineMode, CustomProcessingFunction customProcessing, params string[] keys)
            : this(internalCombineMode, outputCombineMode, customProcessing)
        {
            // Each key is split by GetKeyAndTag, and the order given is kept.
            EffectKeysWithAmountTags.AddRange(keys.Select(GetKeyAndTag));
        }

        public static Pair<string, string> GetKeyAndTag(string key)
        {
            int parenIndex = key.IndexOf('(');
            // A tag is recognized only if the first '(' exists and the key ends in ')'. "a(b" and
            // "a(b)c" are kept whole with a null tag.
            if (parenIndex != -1 && key[key.Length - 1] == ')')
            {
                string first = key.Substring(0, parenIndex);
                // The length drops the '(' and the final ')'. For "a(b)", parenIndex is 1, so this is
                // Substring(2, 1) = "b".
                string second = key.Substring(parenIndex + 1, key.Length - parenIndex - 2);
                return new Pair<string, string>(first, second);
            }
            return new Pair<string, string>(key, null);
        }

        static EffectKeyApplicationGroup()
        {
            tagFinder = new Regex("^([a-zA-Z0-9_]+)(\\([a-zA-Z0-9_]+\\))?$");
        }
    }
}

/*
 * Describes a group of effect keys together with how their values combine inside the group, how
 * the group's output combines, and an optional custom function applied to a result. Each key may
 * carry a tag in trailing parentheses, and the params constructor stores every key as a
 * key-and-tag pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CrusadersGame.Effects
{
    public class EffectApplicationGroup
    {
        public readonly EffectCombineMode InternalCombineMode;
        public readonly EffectCombineMode OutputCombineMode;

        public string OutputType;

		public delegate double CustomProcessingFunction(ActiveCampaignData activeCampaign, double input);
        public readonly CustomProcessingFunction CustomProcessing;
		public readonly List<Pair<string, string>> EffectKeysWithAmountTags = new List<Pair<string, string>>();

		public EffectApplicationGroup(EffectCombineMode internalCombineMode, EffectCombineMode outputCombineMode, CustomProcessingFunction customProcessing)
        {
            InternalCombineMode = internalCombineMode;
            OutputCombineMode = outputCombineMode;
            CustomProcessing = customProcessing;

			// Only logs an error for this output mode; the object is still built with it.
			if (outputCombineMode == EffectCombineMode.MultiplicativeAddPools)
			{
				Debug.LogError("WARNING! Shouldn't use an effect output combine mode of MultiplicativeAddCounts! It doesn't make any sense!");
			}
        }

        public EffectApplicationGroup(EffectCombineMode internalCombineMode, EffectCombineMode outputCombineMode, CustomProcessingFunction customProcessing, params string[] keys) : this(internalCombineMode, outputCombineMode, customProcessing)
        {
			// Keys are converted in order and duplicates are kept.
			EffectKeysWithAmountTags.AddRange(keys.Select(GetKeyAndTag));
        }

		private static Regex tagFinder = new Regex(@"^([a-zA-Z0-9_]+)(\([a-zA-Z0-9_]+\))?$", RegexOptions.Compiled);

		/// <summary>
		/// Splits at the first '(' only when the string ends with ')': "dps(boss)" gives
		/// ("dps","boss"), "dps" gives ("dps", null), and "a(b(c))" gives ("a","b(c)").
		/// </summary>
		public static Pair<string, string> GetKeyAndTag(string key)
		{
			int open = key.IndexOf('(');
			// A '(' without a closing ')' at the very end leaves the whole string as the key.
			if (open != -1 && key[key.Length - 1] == ')')
			{
				// Extract any tags
				var newKey = key.Substring(0, open);

				// Subtracting open + 2 drops both brackets: for "dps(x)" the length is 6 and open
				// is 3, so Substring(4, 1) gives "x"; "a()" gives an empty tag.
				var tag = key.Substring(open + 1, key.Length - open - 2);

				return new Pair<string, string>(newKey, tag);
			}
			else
			{
				return new Pair<string, string>(key, null);
			}
		}
    }
}

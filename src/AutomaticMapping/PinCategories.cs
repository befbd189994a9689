/*
 * Classifies map pins into PinCategory values. TryClassify asks dynamic mapping first, then static
 * mapping's pin kind. For other saved pins it looks up the stored name in a label table built
 * lazily from the object registries, and recognises flora patch names through one regex per flora
 * label. The outcome for each saved name is memoized. TryGetFloraClusterLabel and
 * TryClassifyLocalizedName compare localized text instead of stored names. Cleanup empties every
 * table, so the next lookup rebuilds them from the current registries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Automatics.Valheim;

namespace Automatics.AutomaticMapping
{
    internal static class PinCategories
    {
        /// <summary>
        /// Parallel to RegistryCategories: the registry at index i is classified as the category at
        /// the same index, so both arrays must keep the same order and length.
        /// </summary>
        private static readonly ValheimObject[] Registries = {
            ValheimObject.Animal, ValheimObject.Monster, ValheimObject.Flora, ValheimObject.Mineral,
            ValheimObject.Spawner, ValheimObject.Dungeon, ValheimObject.Spot, ValheimObject.Vehicle,
            ValheimObject.Other
        };

        private static readonly PinCategory[] RegistryCategories = {
            PinCategory.Animal, PinCategory.Monster, PinCategory.Flora, PinCategory.Mineral,
            PinCategory.Spawner, PinCategory.Dungeon, PinCategory.Spot, PinCategory.Vehicle,
            PinCategory.Other
        };

        internal static readonly PinCategory[] Categories = (PinCategory[]) Enum.GetValues(typeof(PinCategory));

        // Null marks a label shared by registry objects of different categories, which no single
        // category can claim.
        private static readonly Dictionary<string, PinCategory?> Labels = new Dictionary<string, PinCategory?>(StringComparer.Ordinal);

        // Memoizes the saved-name classification; Cleanup clears this along with Labels.
        private static readonly Dictionary<string, PinCategory?> SavedNames = new Dictionary<string, PinCategory?>(StringComparer.Ordinal);

        /// <summary>
        /// One entry for each flora registry element whose patch name template contains the count.
        /// Each entry holds a regex that captures the count in group 1.
        /// </summary>
        private static readonly List<FloraLabel> FloraLabels = new List<FloraLabel>();

        private sealed class FloraLabel
        {
            internal string Label;
            internal Regex Pattern;
        }

        /// <summary>
        /// Set by BuildLabels and cleared by Cleanup; every lookup builds the tables on first use.
        /// </summary>
        private static bool _labelsBuilt;

        internal static bool TryClassify(Minimap.PinData pin, out PinCategory category)
        {
            if (DynamicObjectMapping.TryGetPinCategory(pin, out category))
            {
                return true;
            }

            if (StaticObjectMapping.TryGetPinKind(pin, out PinKind kind))
            {
                // Static pin kinds map to categories one to one; any other kind falls back to
                // Other.
                category = kind switch
                {
                    PinKind.Flora => PinCategory.Flora,
                    PinKind.Mineral => PinCategory.Mineral,
                    PinKind.Spawner => PinCategory.Spawner,
                    PinKind.Dungeon => PinCategory.Dungeon,
                    PinKind.Spot => PinCategory.Spot,
                    PinKind.Portal => PinCategory.Portal,
                    _ => PinCategory.Other,
                };
                return true;
            }

            // Animal is only the out value returned alongside false.
            category = PinCategory.Animal;
            if (!pin.m_save || string.IsNullOrEmpty(pin.m_name))
            {
                return false;
            }

            if (!_labelsBuilt)
            {
                BuildLabels();
            }

            if (!SavedNames.TryGetValue(pin.m_name, out PinCategory? savedCategory))
            {
                // ambiguous becomes true once any label or pattern has supplied a category. A
                // later flora match then keeps Flora only if the earlier category was Flora, and
                // otherwise clears the result to null.
                bool ambiguous = Labels.TryGetValue(pin.m_name, out savedCategory);

                // A flora patch names its pin "base x n", so the exact match above never finds it.
                foreach (FloraLabel floraLabel in FloraLabels)
                {
                    Match match = floraLabel.Pattern.Match(pin.m_name);
                    // A regex match alone is not enough. The count must exceed one, and rebuilding
                    // the stored name from the label and that count must reproduce the pin name
                    // exactly.
                    if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) && count > 1 &&
                        Map.StoredPinName(StaticObjectMapping.ComputeFloraPinName(floraLabel.Label, count)) == pin.m_name)
                    {
                        if (!ambiguous)
                        {
                            savedCategory = PinCategory.Flora;
                        }
                        else if (savedCategory is not PinCategory.Flora)
                        {
                            savedCategory = null;
                        }

                        ambiguous = true;
                    }
                }

                // Null results are cached too, so unclassifiable names are not scanned again until
                // Cleanup.
                SavedNames[pin.m_name] = savedCategory;
            }

            if (!savedCategory.HasValue)
            {
                return false;
            }

            category = savedCategory.Value;
            return true;
        }

        // Drops the registry caches and refreshes the pins while the module runs.
        internal static void OnRegistryChanged(ValheimObject registry)
        {
            Cleanup();
            if (Module.Running)
            {
                Map.RefreshPins();
            }
        }

        /// <summary>
        /// Works on localized text, so it also recognises pins stored with translated names. For
        /// each flora label it builds a pattern from the localized template, requires a count above
        /// one and an exact round trip, and returns the localized base label.
        /// </summary>
        internal static bool TryGetFloraClusterLabel(string pinName, out string baseLabel)
        {
            if (!_labelsBuilt)
            {
                BuildLabels();
            }

            string pin = Localization.instance.Localize(pinName);
            // int.MaxValue is rendered into the template as a marker that locates the count,
            // splitting the text before and after it. Templates in which the marker does not
            // appear are skipped.
            string sentinel = int.MaxValue.ToString(CultureInfo.InvariantCulture);
            foreach (FloraLabel floraLabel in FloraLabels)
            {
                string name = Localization.instance.Localize(Map.StoredPinName(StaticObjectMapping.ComputeFloraPinName(floraLabel.Label, int.MaxValue)));
                int position = name.IndexOf(sentinel, StringComparison.Ordinal);
                if (position < 0)
                {
                    continue;
                }

                Match match = Regex.Match(pin, "^" + Regex.Escape(name.Substring(0, position)) + "([0-9]+)" + Regex.Escape(name.Substring(position + sentinel.Length)) + "$");
                if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count <= 1)
                {
                    continue;
                }

                if (Localization.instance.Localize(Map.StoredPinName(StaticObjectMapping.ComputeFloraPinName(floraLabel.Label, count))) != pin)
                {
                    continue;
                }

                baseLabel = Localization.instance.Localize(Map.StoredPinName(floraLabel.Label));
                return true;
            }

            baseLabel = null;
            return false;
        }

        /// <summary>
        /// Scans every label and compares localized text. Matches that agree on one category yield
        /// it. Matches that disagree, a match whose label is already null, or no match at all yield
        /// false.
        /// </summary>
        internal static bool TryClassifyLocalizedName(string pinName, out PinCategory category)
        {
            category = PinCategory.Animal;
            if (string.IsNullOrEmpty(pinName))
            {
                return false;
            }

            if (!_labelsBuilt)
            {
                BuildLabels();
            }

            string localized = Localization.instance.Localize(pinName);
            bool ambiguous = false;
            PinCategory? matched = null;
            foreach (KeyValuePair<string, PinCategory?> label in Labels)
            {
                if (Localization.instance.Localize(label.Key) != localized)
                {
                    continue;
                }

                if (!ambiguous)
                {
                    matched = label.Value;
                }
                else if (matched != label.Value)
                {
                    matched = null;
                }

                ambiguous = true;
            }

            if (matched == null)
            {
                return false;
            }

            category = matched.Value;
            return true;
        }

        /// <summary>
        /// Keys are the stored pin names of every registry element. A name that appears under two
        /// different categories becomes null. Flora elements also get a count pattern built from
        /// the patch name template.
        /// </summary>
        private static void BuildLabels()
        {
            for (int i = 0; i < Registries.Length; i++)
            {
                foreach (ObjectElement element in Registries[i].GetAllElements())
                {
                    string label = Map.StoredPinName(element.label);
                    PinCategory category = RegistryCategories[i];
                    if (Labels.TryGetValue(label, out PinCategory? existing))
                    {
                        if (existing != category)
                        {
                            Labels[label] = null;
                        }
                    }
                    else
                    {
                        Labels.Add(label, category);
                    }

                    if (category == PinCategory.Flora)
                    {
                        string sentinel = int.MaxValue.ToString(CultureInfo.InvariantCulture);
                        string name = Map.StoredPinName(StaticObjectMapping.ComputeFloraPinName(element.label, int.MaxValue));
                        int position = name.IndexOf(sentinel, StringComparison.Ordinal);
                        if (position >= 0)
                        {
                            FloraLabels.Add(new FloraLabel
                            {
                                Label = element.label,
                                Pattern = new Regex("^" + Regex.Escape(name.Substring(0, position)) + "([0-9]+)" + Regex.Escape(name.Substring(position + sentinel.Length)) + "$"),
                            });
                        }
                    }
                }
            }

            _labelsBuilt = true;
        }

        /// <summary>
        /// Called when a registry changes, so stale labels, memoized names and flora patterns are
        /// all rebuilt on the next lookup.
        /// </summary>
        internal static void Cleanup()
        {
            Labels.Clear();
            SavedNames.Clear();
            FloraLabels.Clear();
            _labelsBuilt = false;
        }
    }
}

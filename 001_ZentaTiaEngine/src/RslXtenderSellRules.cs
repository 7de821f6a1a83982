/*
 * Loads a JSON sell setup, checks every field strictly, and turns it into read-only tables of sell
 * rules keyed first by set or faction id and then by gear slot; Evaluate then uses those tables to
 * decide each item. LoadFile checks the file size and hands the text to Parse. Parse checks the
 * header and calls ParseContainer, which walks group, slot and rule entries through ParseRule,
 * ParseStat and ParseSubGroup; any malformed value throws InvalidDataException. Evaluate applies
 * fixed protections first, picks one rule list, and returns the first rule that RuleMatches
 * accepts. The Format helpers turn numeric ids into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZentaTia.Engine
{
    /// <summary>
    /// A user sell file exported from the RSL-Xtender UI (kind=sell-setup, version=3) —
    /// declarative rules mirroring the game's existing "Sell gear" primary/secondary-stat filter.
    /// "protect gear = this setup flags no matching gear" applies to every item, including ones with
    /// no rules configured for its (set,slot)/(faction,slot). Pure data-driven matching, no voodoo.
    /// </summary>
    public sealed class RslXtenderSellRules
    {
        /// <summary>
        /// Parse rejects any file whose "version" is not exactly this value, so older or newer
        /// exports fail rather than being read with a different meaning.
        /// </summary>
        public const int SupportedVersion = 3;
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes; LoadFile checks this before reading the file.
        /// </summary>
        public const int MaxFileBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Every property name in a rule object must appear here, or ParseRule throws. The default
        /// string comparer is case-sensitive, so "Rarities" is rejected. id, name, label, note and
        /// description are accepted but never read.
        /// </summary>
        private static readonly HashSet<string> KnownRuleKeys = new()
        {
            "rarities", "min_rank", "max_rank", "min_level", "max_level", "level_op",
            "primary", "sub_groups", "enabled", "id", "name", "label", "note", "description",
        };

        /// <summary>One stat (primary or sub-group member): StatKind + whether its absolute (vs %) form.</summary>
        public sealed record StatSpec(int Kind, bool Absolute);

        /// <summary>
        /// Mode is either "lacks" or "has" once parsed, and MinCount is at least 1.
        /// </summary>
        public sealed record SubGroupSpec(string Mode, IReadOnlyList<StatSpec> Members, int MinCount);

        /// <summary>
        /// MaxRank 0 places no upper bound on rank. Null min or max values skip that bound. An
        /// empty Primary list accepts any primary stat. An empty Rarities list matches no item.
        /// </summary>
        public sealed record SellRule(
            IReadOnlyList<int> Rarities,
            int? MinRank,
            int MaxRank,
            int? MinLevel,
            int? MaxLevel,
            IReadOnlyList<StatSpec> Primary,
            IReadOnlyList<SubGroupSpec> SubGroups,
            bool Enabled = true);

        /// <summary>
        /// Always equals SupportedVersion, because Parse only builds an instance after that check
        /// passes.
        /// </summary>
        public int Version { get; }
        public string? ExportedAt { get; }
        /// <summary>
        /// Set id, then slot id 1..9, then rules in file order; the order matters because Evaluate
        /// stops at the first match.
        /// </summary>
        public IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>> Sets { get; }
        /// <summary>
        /// Same shape as Sets. Evaluate uses it only for items whose SetKindId is not positive.
        /// </summary>
        public IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>> Factions { get; }
        /// <summary>
        /// Counts every rule entry parsed from both containers, disabled rules included.
        /// </summary>
        public int TotalRuleCount { get; }

        /// <summary>
        /// Private, so an instance can only come from Parse or LoadFile after validation.
        /// </summary>
        private RslXtenderSellRules(
            int version,
            string? exportedAt,
            IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>> sets,
            IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>> factions,
            int totalRuleCount)
        {
            Version = version;
            ExportedAt = exportedAt;
            Sets = sets;
            Factions = factions;
            TotalRuleCount = totalRuleCount;
        }

        public static RslXtenderSellRules LoadFile(string path)
        {
            // Whitespace-only paths are rejected here, so FileInfo is never built from them.
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Sell file path is empty.");
            var info = new FileInfo(path);
            if (!info.Exists)
                throw new FileNotFoundException("RSL-Xtender sell file was not found.", path);
            // A zero-byte file is rejected here with a size message instead of reaching Parse's
            // empty-text message; the upper limit keeps oversized files from being read into
            // memory.
            if (info.Length <= 0 || info.Length > MaxFileBytes)
                throw new InvalidDataException($"RSL-Xtender sell file size ({info.Length} bytes) is outside the supported limit.");
            return Parse(File.ReadAllText(path));
        }

        public static RslXtenderSellRules Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("RSL-Xtender sell file is empty.");
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(
                    json,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Disallow });
            }
            catch (JsonException ex)
            {
                // The JsonException is wrapped so callers only need to handle InvalidDataException
                // for bad content.
                throw new InvalidDataException("RSL-Xtender sell file is not valid JSON: " + ex.Message, ex);
            }

            // JsonDocument rents pooled buffers; disposing it after parsing returns them. Every
            // parsed value is copied into plain records and lists first, so nothing returned
            // refers to the document.
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("RSL-Xtender sell file root must be a JSON object.");

                // The three header checks run in this order, so a file with the wrong app value
                // reports that before any kind or version problem.
                if (!root.TryGetProperty("app", out var app)
                    || app.ValueKind != JsonValueKind.String
                    || !string.Equals(app.GetString(), "RSL-Xtender", StringComparison.Ordinal))
                    throw new InvalidDataException("Sell file is not an RSL-Xtender export (expected app: \"RSL-Xtender\").");

                if (!root.TryGetProperty("kind", out var kind)
                    || kind.ValueKind != JsonValueKind.String
                    || !string.Equals(kind.GetString(), "sell-setup", StringComparison.Ordinal))
                    throw new InvalidDataException("Sell file is not an RSL-Xtender sell setup (expected kind: \"sell-setup\").");

                // TryGetInt32 fails for values such as 3.5 or numbers beyond int range, so those
                // report as unsupported versions.
                if (!root.TryGetProperty("version", out var version)
                    || version.ValueKind != JsonValueKind.Number
                    || !version.TryGetInt32(out var parsedVersion)
                    || parsedVersion != SupportedVersion)
                    throw new InvalidDataException($"Unsupported RSL-Xtender sell-setup version (expected {SupportedVersion}).");

                string? exportedAt = null;
                // exported_at is optional; both a missing property and an explicit null leave it
                // null, and any other non-string type throws.
                if (root.TryGetProperty("exported_at", out var exportedAtElement))
                {
                    if (exportedAtElement.ValueKind == JsonValueKind.String)
                        exportedAt = exportedAtElement.GetString();
                    else if (exportedAtElement.ValueKind != JsonValueKind.Null)
                        throw new InvalidDataException("exported_at must be a string.");
                }

                bool hasSets = root.TryGetProperty("sets", out var setsElement);
                bool hasFactions = root.TryGetProperty("factions", out var factionsElement);
                // A file may hold only one of the two containers; the missing one becomes an empty
                // dictionary, so Evaluate's lookups never see null.
                if (!hasSets && !hasFactions)
                    throw new InvalidDataException("RSL-Xtender sell file contains neither 'sets' nor 'factions'.");

                int totalRules = 0;
                // totalRules is passed by ref through both calls, so it sums rules from sets and
                // then factions.
                IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>> sets = hasSets
                        ? ParseContainer(setsElement, "sets", ref totalRules)
                        : new Dictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>>();
                IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>> factions = hasFactions
                        ? ParseContainer(factionsElement, "factions", ref totalRules)
                        : new Dictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>>();

                return new RslXtenderSellRules(parsedVersion, exportedAt, sets, factions, totalRules);
            }
        }

        private static IReadOnlyDictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>> ParseContainer(
            JsonElement container,
            string label,
            ref int totalRules)
        {
            if (container.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"'{label}' must be a JSON object.");

            var result = new Dictionary<int, IReadOnlyDictionary<int, IReadOnlyList<SellRule>>>();
            foreach (var groupProp in container.EnumerateObject())
            {
                // NumberStyles.None allows only digits, so "-1", "+1" and " 1" throw. "0" parses
                // but fails the positive check. "01" parses as 1, the same key as "1".
                if (!int.TryParse(groupProp.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var groupKey) || groupKey <= 0)
                    throw new InvalidDataException($"Invalid {label} key '{groupProp.Name}'.");
                if (groupProp.Value.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException($"{label}[{groupKey}] must be a JSON object.");

                var slots = new Dictionary<int, IReadOnlyList<SellRule>>();
                // If two slot names parse to the same number, for example "1" and "01", the
                // indexer below lets the later one replace the earlier, while totalRules still
                // counts the rules of both.
                foreach (var slotProp in groupProp.Value.EnumerateObject())
                {
                    // Slot keys 1..9 match the KindId range that Evaluate accepts and the names in
                    // FormatSlot.
                    if (!int.TryParse(slotProp.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var slotKey) || slotKey < 1 || slotKey > 9)
                        throw new InvalidDataException($"Invalid slot key '{slotProp.Name}' in {label}[{groupKey}].");
                    // Each slot is an object with a "rules" array. An empty array is allowed, and
                    // Evaluate then reports no rules for it.
                    if (slotProp.Value.ValueKind != JsonValueKind.Object
                        || !slotProp.Value.TryGetProperty("rules", out var rulesElement)
                        || rulesElement.ValueKind != JsonValueKind.Array)
                        throw new InvalidDataException($"{label}[{groupKey}][{slotKey}] must contain a 'rules' array.");

                    var rules = new List<SellRule>();
                    foreach (var ruleElement in rulesElement.EnumerateArray())
                    {
                        // The path text such as "sets[12][3]" is passed down only to make error
                        // messages point at the failing entry.
                        rules.Add(ParseRule(ruleElement, $"{label}[{groupKey}][{slotKey}]"));
                        totalRules++;
                    }
                    slots[slotKey] = rules;
                }
                result[groupKey] = slots;
            }
            return result;
        }

        private static SellRule ParseRule(JsonElement el, string path)
        {
            if (el.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"Rule in {path} must be a JSON object.");
            // Unknown keys are checked before any value is read, so a typo in a property name
            // fails the whole file rather than silently dropping a filter.
            foreach (var prop in el.EnumerateObject())
                if (!KnownRuleKeys.Contains(prop.Name))
                    throw new InvalidDataException($"Unsupported rule property '{prop.Name}' in {path}.");

            bool enabled = true;
            if (el.TryGetProperty("enabled", out var enElem))
            {
                // Only JSON true or false is accepted; strings such as "true" or a null throw.
                if (enElem.ValueKind != JsonValueKind.True && enElem.ValueKind != JsonValueKind.False)
                    throw new InvalidDataException($"Rule 'enabled' must be boolean in {path}.");
                enabled = enElem.GetBoolean();
            }

            if (!el.TryGetProperty("rarities", out var rarElem) || rarElem.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException($"Rule missing 'rarities' array in {path}.");
            var rarities = new List<int>();
            foreach (var r in rarElem.EnumerateArray())
            {
                // Rarity ids must be 1..6, the same range Evaluate requires of items and
                // FormatRarity names.
                if (r.ValueKind != JsonValueKind.Number || !r.TryGetInt32(out var rid) || rid < 1 || rid > 6)
                    throw new InvalidDataException($"Invalid rarity value in {path}.");
                rarities.Add(rid);
            }

            // max_rank is required, unlike min_rank. 0 is allowed here and means no upper rank
            // limit in RuleMatches.
            if (!el.TryGetProperty("max_rank", out var mrElem) || mrElem.ValueKind != JsonValueKind.Number
                || !mrElem.TryGetInt32(out var maxRank) || maxRank < 0 || maxRank > 6)
                throw new InvalidDataException($"Rule missing valid 'max_rank' (0..6) in {path}.");

            int? minRank = null;
            // An explicit null is treated the same as a missing min_rank. Unlike max_rank, 0 is
            // not allowed.
            if (el.TryGetProperty("min_rank", out var minRankElem) && minRankElem.ValueKind != JsonValueKind.Null)
            {
                if (minRankElem.ValueKind != JsonValueKind.Number || !minRankElem.TryGetInt32(out var mr)
                    || mr < 1 || mr > 6)
                    throw new InvalidDataException($"Rule has invalid 'min_rank' in {path}.");
                minRank = mr;
            }

            int? minLevel = null;
            // min_level and max_level accept 0..16. Nothing checks that min_level is not above
            // max_level; such a rule simply matches no item.
            if (el.TryGetProperty("min_level", out var minLevelElem) && minLevelElem.ValueKind != JsonValueKind.Null)
            {
                if (minLevelElem.ValueKind != JsonValueKind.Number || !minLevelElem.TryGetInt32(out var ml)
                    || ml < 0 || ml > 16)
                    throw new InvalidDataException($"Rule has invalid 'min_level' in {path}.");
                minLevel = ml;
            }

            int? maxLevel = null;
            if (el.TryGetProperty("max_level", out var maxLevelElem) && maxLevelElem.ValueKind != JsonValueKind.Null)
            {
                if (maxLevelElem.ValueKind != JsonValueKind.Number || !maxLevelElem.TryGetInt32(out var ml)
                    || ml < 0 || ml > 16)
                    throw new InvalidDataException($"Rule has invalid 'max_level' in {path}.");
                maxLevel = ml;
            }

            // level_op is read after both level bounds, so the order of properties in the JSON
            // does not matter. A null or non-string value, or a missing or null max_level, throws.
            if (el.TryGetProperty("level_op", out var lopElem))
            {
                var op = lopElem.ValueKind == JsonValueKind.String ? lopElem.GetString() : null;
                if (maxLevel is not { } ub || op is not ("le" or "eq" or "ge"))
                    throw new InvalidDataException($"Rule 'level_op' requires 'le', 'eq', or 'ge' and a valid 'max_level' in {path}.");
                // "eq" and "ge" raise the lower bound to at least max_level. Example: min_level 3,
                // max_level 8, op "ge" gives minLevel 8 and maxLevel null; op "eq" gives 8..8.
                // "le" leaves both bounds as parsed.
                if (op is "eq" or "ge")
                    minLevel = Math.Max(minLevel ?? ub, ub);
                if (op == "ge")
                    maxLevel = null;
            }

            // A missing "primary" property leaves the list empty, which RuleMatches treats as any
            // primary stat.
            var primary = new List<StatSpec>();
            if (el.TryGetProperty("primary", out var priElem))
            {
                if (priElem.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException($"Rule 'primary' must be an array in {path}.");
                foreach (var p in priElem.EnumerateArray())
                    primary.Add(ParseStat(p, path + ".primary"));
            }

            var subGroups = new List<SubGroupSpec>();
            if (el.TryGetProperty("sub_groups", out var subElem))
            {
                if (subElem.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException($"Rule 'sub_groups' must be an array in {path}.");
                foreach (var sg in subElem.EnumerateArray())
                    subGroups.Add(ParseSubGroup(sg, path + ".sub_groups"));
            }

            // Rarities keeps duplicates and file order; RuleMatches only tests membership.
            return new SellRule(rarities, minRank, maxRank, minLevel, maxLevel, primary, subGroups, enabled);
        }

        private static StatSpec ParseStat(JsonElement el, string path)
        {
            // Both kind (1..18) and absolute are required. A non-object entry or a missing field
            // throws the same generic message.
            if (el.ValueKind != JsonValueKind.Object
                || !el.TryGetProperty("kind", out var kindElem)
                || kindElem.ValueKind != JsonValueKind.Number
                || !kindElem.TryGetInt32(out var kind)
                || kind < 1 || kind > 18
                || !el.TryGetProperty("absolute", out var absElem)
                || (absElem.ValueKind != JsonValueKind.True && absElem.ValueKind != JsonValueKind.False))
                throw new InvalidDataException($"Invalid stat entry in {path}.");
            return new StatSpec(kind, absElem.GetBoolean());
        }

        private static SubGroupSpec ParseSubGroup(JsonElement el, string path)
        {
            if (el.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"Sub-group must be a JSON object in {path}.");
            if (!el.TryGetProperty("mode", out var modeElem) || modeElem.ValueKind != JsonValueKind.String)
                throw new InvalidDataException($"Sub-group missing 'mode' in {path}.");
            var mode = modeElem.GetString();
            // The mode string is compared exactly, so "Has" or "LACKS" throw.
            if (mode != "lacks" && mode != "has")
                throw new InvalidDataException($"Unsupported sub-group mode '{mode}' in {path}.");

            if (!el.TryGetProperty("members", out var memberElem) || memberElem.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException($"Sub-group missing 'members' array in {path}.");
            var members = new List<StatSpec>();
            // An empty members array is allowed. Its match count is always 0, so a "has" group
            // never passes (MinCount is at least 1) and a "lacks" group always passes.
            foreach (var m in memberElem.EnumerateArray())
                members.Add(ParseStat(m, path + ".members"));

            if (!el.TryGetProperty("min_count", out var mcElem) || mcElem.ValueKind != JsonValueKind.Number
                || !mcElem.TryGetInt32(out var minCount) || minCount < 1)
                throw new InvalidDataException($"Sub-group missing valid 'min_count' (>= 1) in {path}.");

            // mode cannot be null here, because the ValueKind check above ensured a JSON string.
            return new SubGroupSpec(mode!, members, minCount);
        }

        /// <summary>
        /// Decide whether the setup flags this item for sale. Only non-equipped, non-upgraded,
        /// non-ascended Common..Mythical items are even eligible; everything else stays kept.
        /// </summary>
        public Decision Evaluate(PostFightGearSell.GearItem item)
        {
            // The protection checks run in a fixed order, so an item that is both equipped and
            // upgraded reports "protected-equipped".
            if (item.IsActivated || item.IsEquipped)
                return new Decision(false, "protected-equipped", null);
            if (item.Level != 0)
                return new Decision(false, "protected-upgraded", null);
            // Only a negative AscendLevel gets past this check.
            if (item.AscendLevel >= 0)
                return new Decision(false, "protected-ascended", null);
            // Items with ids or stats outside the ranges the rules can describe are kept rather
            // than matched against partial data.
            if (item.Id <= 0
                || item.KindId is < 1 or > 9
                || item.RankId is < 1 or > 6
                || item.RarityId is < 1 or > 6
                || item.SellPrice <= 0
                || item.Primary.Kind <= 0)
                return new Decision(false, "protected-invalid", null);

            IReadOnlyDictionary<int, IReadOnlyList<SellRule>>? slots;
            string noRulesReason;
            // An item with a positive SetKindId is looked up only in Sets; Factions is consulted
            // only for items without a set, even when the item's set has no rules.
            if (item.SetKindId > 0)
            {
                Sets.TryGetValue(item.SetKindId, out slots);
                noRulesReason = "no-rules-for-set";
            }
            else
            {
                Factions.TryGetValue(item.RequiredFraction, out slots);
                noRulesReason = "no-rules-for-faction";
            }
            // A missing group, a missing slot and an empty rule list all give the same reason, for
            // example "no-rules-for-set".
            if (slots is null || !slots.TryGetValue(item.KindId, out var rules) || rules.Count == 0)
                return new Decision(false, noRulesReason, null);

            // Rules are tried in file order and the first match wins. The reason text is 1-based,
            // while MatchedRuleIndex is the 0-based list index; disabled rules still occupy their
            // positions.
            for (int i = 0; i < rules.Count; i++)
            {
                if (RuleMatches(rules[i], item))
                    return new Decision(true, $"matched-rule-{i + 1}", i);
            }
            return new Decision(false, "kept-by-rules", null);
        }

        /// <summary>
        /// All conditions must hold; each check returns false as soon as one fails.
        /// </summary>
        private static bool RuleMatches(SellRule rule, PostFightGearSell.GearItem item)
        {
            if (!rule.Enabled)
                return false;
            if (!rule.Rarities.Contains(item.RarityId))
                return false;
            // Example: MaxRank 5 rejects a rank 6 item, while MaxRank 0 skips this check.
            if (rule.MaxRank > 0 && item.RankId > rule.MaxRank)
                return false;
            if (rule.MinRank is { } mr && item.RankId < mr)
                return false;
            // Evaluate only calls this with Level 0, so a rule whose MinLevel is 1 or more cannot
            // match, and MaxLevel never rejects.
            if (rule.MaxLevel is { } ml && item.Level > ml)
                return false;
            if (rule.MinLevel is { } mlow && item.Level < mlow)
                return false;

            if (rule.Primary.Count > 0)
            {
                bool found = false;
                // The primary must match both kind and the absolute flag, so an ATK% primary does
                // not match a flat ATK entry.
                foreach (var p in rule.Primary)
                    if (p.Kind == item.Primary.Kind && p.Absolute == item.Primary.Absolute)
                    {
                        found = true;
                        break;
                    }
                if (!found)
                    return false;
            }

            foreach (var sub in rule.SubGroups)
            {
                int matchCount = 0;
                // Each secondary counts at most once, because the inner loop breaks on its first
                // matching member; duplicate members do not inflate the count.
                foreach (var sec in item.Secondaries)
                    foreach (var member in sub.Members)
                        if (sec.Kind == member.Kind && sec.Absolute == member.Absolute)
                        {
                            matchCount++;
                            break;
                        }
                // Example: members SPD and ACC with MinCount 2, and secondaries SPD, ACC, HP give
                // matchCount 2. "has" passes, and "lacks" fails because 2 is not below 2.
                bool satisfied = sub.Mode == "lacks" ? matchCount < sub.MinCount : matchCount >= sub.MinCount;
                if (!satisfied)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Ids outside 1..9 fall back to "Slot n" instead of throwing.
        /// </summary>
        public static string FormatSlot(int kindId) => kindId switch
        {
            1 => "Helmet",
            2 => "Chestplate",
            3 => "Gauntlets",
            4 => "Boots",
            5 => "Weapon",
            6 => "Shield",
            7 => "Ring",
            8 => "Amulet",
            9 => "Banner",
            _ => $"Slot {kindId}",
        };

        public static string FormatRarity(int rarityId) => rarityId switch
        {
            1 => "Common",
            2 => "Uncommon",
            3 => "Rare",
            4 => "Epic",
            5 => "Legendary",
            6 => "Mythical",
            _ => $"Rarity {rarityId}",
        };

        /// <summary>
        /// For kinds 4 to 8 the absolute flag is ignored. Kinds 9 to 18, which ParseStat accepts,
        /// use the "Stat n" fallback.
        /// </summary>
        public static string FormatStat(int kind, bool absolute) => (kind, absolute) switch
        {
            (1, true) => "HP",
            (1, false) => "HP%",
            (2, true) => "ATK",
            (2, false) => "ATK%",
            (3, true) => "DEF",
            (3, false) => "DEF%",
            (4, _) => "SPD",
            (5, _) => "RES",
            (6, _) => "ACC",
            (7, _) => "C.RATE",
            (8, _) => "C.DMG",
            _ => $"Stat{kind}",
        };

        /// <summary>
        /// MatchedRuleIndex is set only when Sell is true, and Reason then holds the 1-based rule
        /// number.
        /// </summary>
        public sealed record Decision(bool Sell, string Reason, int? MatchedRuleIndex);
    }
}

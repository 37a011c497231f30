/*
 * Builds a snapshot of every craft, building and town-building recipe the player can pick now,
 * indexes the snapshot by id and by output item, and groups it into sorted sections. BuildInternal
 * walks the game's three def lists. It drops each def that its Exclude*Reason check rejects, turns
 * the rest into Recipe objects through the Create*Recipe methods, and keeps only the first recipe
 * of each Signature group. GetOrCreate and BuildingWgoId map prefixed ids back to their defs, even
 * for recipes the checks excluded. Have returns counts only after RefreshInventory has taken an
 * inventory snapshot, and both count caches last until the next refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LazyBearTechnology;
using UnityEngine;

namespace CraftTodo
{
    /// <summary>
    /// An instance is never changed after Build, so a fresh catalog has to be built whenever
    /// unlocks or world state may have changed.
    /// </summary>
    internal sealed class RecipeCatalog
    {
        /// <summary>
        /// Holds the kept recipes in discovery order: crafts first, then buildings, then town
        /// buildings, with one recipe per signature.
        /// </summary>
        public readonly List<Recipe> Recipes = new List<Recipe>();
        /// <summary>
        /// Sorted by Order (the RecipeKind value of the section's first recipe), and by name when
        /// Order ties.
        /// </summary>
        public readonly List<RecipeSection> Sections = new List<RecipeSection>();

        /// <summary>
        /// Holds the kept recipes only; building and town ids carry their prefix here.
        /// </summary>
        private readonly Dictionary<string, Recipe> byId = new Dictionary<string, Recipe>();
        /// <summary>
        /// Maps an output item id, star-group members included, to the item-making recipes that can
        /// yield it. Buildings and constructions are never entered.
        /// </summary>
        private readonly Dictionary<string, List<Recipe>> byItem = new Dictionary<string, List<Recipe>>();

        private MultiInventory inventory;
        /// <summary>
        /// Unscaled time of the last snapshot. A snapshot younger than one second is reused.
        /// </summary>
        private float inventoryTime = -10f;
        /// <summary>
        /// Holds per-item totals from the snapshot and is cleared on each refresh.
        /// </summary>
        private readonly Dictionary<string, int> haveCache = new Dictionary<string, int>();
        /// <summary>
        /// Holds per-item counts from the player's own inventory and is cleared only by
        /// RefreshInventory.
        /// </summary>
        private readonly Dictionary<string, int> carriedCache = new Dictionary<string, int>();

        /// <summary>
        /// Static, so it outlives every catalog and the diagnostics are logged for the first build
        /// only.
        /// </summary>
        private static bool duplicatesLogged;

        /// <summary>
        /// Keeps building ids from clashing with craft ids in byId and in the stored to-do.
        /// GetOrCreate and BuildingWgoId strip it again.
        /// </summary>
        public const string BuildingPrefix = "building:";
        /// <summary>
        /// ExcludeReason rejects craft defs whose id starts with this prefix, so those crafts are
        /// listed only once, as town buildings.
        /// </summary>
        public const string TownBuildingPrefix = "town_building_craft:";
        private const string TestBuilder = "test_playground_builder";

        /// <summary>
        /// Matches any text between angle brackets, such as rich-text tags in localized strings.
        /// </summary>
        private static readonly Regex TagRegex = new Regex("<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// A craft whose id starts with any of these is excluded as a utility craft; the match is
        /// ordinal and case-sensitive.
        /// </summary>
        private static readonly string[] UtilityPrefixes =
        {
            "fake_", "rem_", "set_", "garden_", "test_",
        };

        /// <summary>
        /// Null becomes "" and empty stays empty; other text has its tags removed and is trimmed,
        /// so "&lt;b&gt;Iron&lt;/b&gt; " becomes "Iron".
        /// </summary>
        public static string Clean(string s)
        {
            return string.IsNullOrEmpty(s) ? s ?? "" : TagRegex.Replace(s, "").Trim();
        }

        /// <summary>
        /// Returns false for a null or empty id, and when the sprite lookup throws, so callers can
        /// use it as a plain filter.
        /// </summary>
        public static bool HasSprite(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            try
            {
                return EasySpritesCollection.Instance.HasSprite(id);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// BuildInternal reads GameBalance.Me without a null check, so call this only once the
        /// balance data is loaded.
        /// </summary>
        public static RecipeCatalog Build()
        {
            var c = new RecipeCatalog();
            c.BuildInternal();
            return c;
        }

        /// <summary>
        /// A null id, or an id that was excluded or collapsed, gives null.
        /// </summary>
        public Recipe Get(string id)
        {
            Recipe r;
            return id != null && byId.TryGetValue(id, out r) ? r : null;
        }

        /// <summary>
        /// Falls back to building a recipe straight from the def, which skips every exclusion
        /// check. This lets a tracked recipe that is now locked, done or hidden still be named. For
        /// example, "building:x" missing from byId becomes FindBuilding("x") and then
        /// CreateBuildingRecipe. The new recipe is not added to any index.
        /// </summary>
        public Recipe GetOrCreate(string id)
        {
            var r = Get(id);
            if (r != null || string.IsNullOrEmpty(id) || GameBalance.Me == null)
            {
                return r;
            }
            // Both prefixes are tested before the craft lookup, otherwise a prefixed id would be
            // searched for as a CraftDef id.
            if (id.StartsWith(BuildingPrefix, StringComparison.Ordinal))
            {
                var def = FindBuilding(id.Substring(BuildingPrefix.Length));
                return def == null ? null : CreateBuildingRecipe(def);
            }
            if (id.StartsWith(TownBuildingPrefix, StringComparison.Ordinal))
            {
                var def = FindTownBuilding(id.Substring(TownBuildingPrefix.Length));
                return def == null ? null : CreateTownRecipe(def);
            }
            var craft = GameBalance.Me.GetDataOrNull<CraftDef>(id);
            return craft == null ? null : CreateRecipe(craft);
        }

        /// <summary>
        /// Static and independent of any catalog. "building:x" gives def x's wgoId; a craft or town
        /// id gives null, so OnBuildingPlaced can match building recipes only.
        /// </summary>
        public static string BuildingWgoId(string recipeId)
        {
            return string.IsNullOrEmpty(recipeId) || !recipeId.StartsWith(BuildingPrefix, StringComparison.Ordinal)
                ? null
                : FindBuilding(recipeId.Substring(BuildingPrefix.Length))?.wgoId;
        }

        /// <summary>
        /// Linear search that returns the first def with a matching id, or null when the balance
        /// data is missing.
        /// </summary>
        private static BuildingDef FindBuilding(string id)
        {
            var gb = GameBalance.Me;
            return gb == null ? null : gb.buildingDefs.FirstOrDefault(d => d != null && d.id == id);
        }

        private static TownBuildingDef FindTownBuilding(string id)
        {
            var gb = GameBalance.Me;
            return gb == null ? null : gb.townBuildingDefs.FirstOrDefault(d => d != null && d.id == id);
        }

        private void BuildInternal()
        {
            // May be null. The unlock, blacklist and one-time checks are then skipped, while every
            // other filter still applies.
            var knowledge = MainGame.Instance?.GameSave?.knowledgeSystem;
            // Maps each exclusion reason to the ids it rejected, for the diagnostics log.
            var excluded = new Dictionary<string, List<string>>();
            // Maps a signature to every recipe that has it; the first entry is the one kept.
            var bySignature = new Dictionary<string, List<Recipe>>();
            var ordered = new List<Recipe>();

            // Both callbacks run inside one try, so a throw from either one excludes that def as
            // "error: TypeName" instead of aborting the whole build. A create that returns null is
            // excluded as "no name".
            void AddRecipe(string id, Func<string> excludeReason, Func<Recipe> create)
            {
                string why = null;
                Recipe r = null;
                try
                {
                    why = excludeReason();
                    if (why == null)
                    {
                        r = create();
                        if (r == null)
                        {
                            why = "no name";
                        }
                    }
                }
                catch (Exception e)
                {
                    why = "error: " + e.GetType().Name;
                }

                if (why != null)
                {
                    List<string> l;
                    if (!excluded.TryGetValue(why, out l))
                    {
                        excluded[why] = l = new List<string>();
                    }
                    l.Add(id ?? "<null>");
                    return;
                }

                var sig = Signature(r);
                List<Recipe> group;
                if (bySignature.TryGetValue(sig, out group))
                {
                    group.Add(r);
                }
                else
                {
                    bySignature[sig] = new List<Recipe> { r };
                    ordered.Add(r);
                }
            }

            // The order of these three loops fixes the order of Recipes and decides which
            // duplicate survives a signature group.
            foreach (var def in GameBalance.Me.craftDefs)
            {
                AddRecipe(def?.id, () => ExcludeReason(def, knowledge), () => CreateRecipe(def));
            }
            foreach (var def in GameBalance.Me.buildingDefs)
            {
                // A null def gives the id "building:" here; ExcludeBuildingReason then returns
                // "invalid".
                AddRecipe(BuildingPrefix + def?.id, () => ExcludeBuildingReason(def, knowledge),
                    () => CreateBuildingRecipe(def));
            }
            foreach (var def in GameBalance.Me.townBuildingDefs)
            {
                AddRecipe(TownBuildingPrefix + def?.id, () => ExcludeTownReason(def, knowledge),
                    () => CreateTownRecipe(def));
            }

            foreach (var r in ordered)
            {
                Recipes.Add(r);
                byId[r.Id] = r;
                // Only item-making recipes go into byItem, which is what RecipesFor searches.
                if (!r.MakesItem)
                {
                    continue;
                }
                foreach (var item in OutputItemIds(r.Def))
                {
                    List<Recipe> l;
                    if (!byItem.TryGetValue(item, out l))
                    {
                        byItem[item] = l = new List<Recipe>();
                    }
                    // An item can be reached twice, as a chance output and as a star-group member,
                    // so each recipe is listed once per item.
                    if (!l.Contains(r))
                    {
                        l.Add(r);
                    }
                }
            }

            // Sections are keyed by display name and created in Recipes order. The first recipe of
            // a section supplies its icon object and its Order.
            var sectionMap = new Dictionary<string, RecipeSection>();
            foreach (var r in Recipes)
            {
                RecipeSection s;
                if (!sectionMap.TryGetValue(r.SectionName, out s))
                {
                    s = new RecipeSection { Name = r.SectionName, IconWgoId = r.WorkbenchId, Order = (int)r.Kind };
                    sectionMap[r.SectionName] = s;
                    Sections.Add(s);
                }
                s.Recipes.Add(r);
            }
            // A lower kind value comes first; ties are broken by name using the current culture,
            // ignoring case.
            Sections.Sort((a, b) =>
                a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

            // Each signature group of n recipes counts n-1 toward the collapsed duplicates.
            Plugin.Log.LogInfo($"Recipe catalog: {Recipes.Count} recipes in {Sections.Count} sections " +
                $"({Recipes.Count(r => r.Kind == RecipeKind.Building)} buildings, " +
                $"{Recipes.Count(r => r.Kind == RecipeKind.TownBuilding)} town buildings, " +
                $"{Recipes.Count(r => r.Kind == RecipeKind.Craft && !r.MakesItem)} repairs/constructions), " +
                $"{bySignature.Values.Sum(g => g.Count - 1)} identical duplicates collapsed, " +
                $"{excluded.Values.Sum(l => l.Count)} excluded");
            if (!duplicatesLogged)
            {
                duplicatesLogged = true;
                LogDiagnostics(excluded, bySignature);
            }
        }

        // null when the craft belongs in the list; otherwise a category key for the check log
        private static string ExcludeReason(CraftDef def, KnowledgeSystem knowledge)
        {
            if (def == null || string.IsNullOrEmpty(def.id))
            {
                return "invalid";
            }
            if (def.id.StartsWith(TownBuildingPrefix, StringComparison.Ordinal))
            {
                return "town building craft (listed as a town building)";
            }
            if (def.isHidden)
            {
                return "hidden";
            }
            if (def.craftsIn == null || def.craftsIn.Count == 0)
            {
                return "no workbench";
            }
            if (knowledge != null)
            {
                if (knowledge.blackListCrafts.Contains(def.id))
                {
                    return "blacklisted";
                }
                // Only crafts flagged as needing an unlock must appear in unlockedCrafts.
                if (def.isNeedsUnlock && !knowledge.unlockedCrafts.Contains(def.id))
                {
                    return "not unlocked yet";
                }
                if (knowledge.IsOneTimeCraftCompleted(def))
                {
                    return "one-time craft already done";
                }
            }
            if (def.id == "default_alchemy_craft")
            {
                return "utility craft (id)";
            }
            foreach (var p in UtilityPrefixes)
            {
                if (def.id.StartsWith(p, StringComparison.Ordinal))
                {
                    return "utility craft (" + p + "*)";
                }
            }
            if (def.isAutopsyCraft)
            {
                return "autopsy craft";
            }
            if (def.isPocketExtractCraft)
            {
                return "pocket extract craft";
            }
            if (def.isObjDestroyCraft)
            {
                return "object destroy craft";
            }
            if (def.isFuelCraft)
            {
                return "fuel refill craft";
            }
            bool makes = def.outputItems != null && def.outputItems.HasOutputItems;
            // A craft that makes nothing, replaces no object and takes no ingredients gives the
            // player nothing to gather.
            if (!makes && string.IsNullOrEmpty(def.replaceWgoId) && !HasNeeds(def.needItems))
            {
                return "no output and no ingredients";
            }
            // A craft without output is a construction or repair on a world object. When none of
            // its craftsIn objects still exist in the world data, it counts as already done.
            if (!makes && WorkSiteGone(def.craftsIn))
            {
                return "construction: its object is gone (done already)";
            }
            return null;
        }

        private static string ExcludeBuildingReason(BuildingDef def, KnowledgeSystem knowledge)
        {
            if (def == null || string.IsNullOrEmpty(def.id))
            {
                return "invalid";
            }
            // These two modes are taken to be the remove tool, not something to build.
            if (def.buildingMode == BuildingDef.BuildingMode.None ||
                def.buildingMode == BuildingDef.BuildingMode.Destroy)
            {
                return "building: remove tool";
            }
            if (def.id.StartsWith("test_", StringComparison.Ordinal))
            {
                return "building: test";
            }
            // Rejects buildings whose builders are all empty, test or storage-area ones.
            if (Builder(def) == null)
            {
                return "building: no builder desk";
            }
            if (knowledge != null)
            {
                if (knowledge.lockedBuildings.Contains(def.id))
                {
                    return "building: locked";
                }
                if (def.isNeedsUnlock && !knowledge.unlockedBuildings.Contains(def.id))
                {
                    return "building: not unlocked yet";
                }
            }
            // Hides buildings already at their placement limit.
            if (AtLimit(def))
            {
                return "building: limit reached (built already)";
            }
            if (!HasNeeds(def.needItems))
            {
                return "building: free (nothing to gather)";
            }
            return null;
        }

        private static string ExcludeTownReason(TownBuildingDef def, KnowledgeSystem knowledge)
        {
            if (def == null || string.IsNullOrEmpty(def.id))
            {
                return "invalid";
            }
            if (def.id.StartsWith("test_", StringComparison.Ordinal))
            {
                return "town building: test";
            }
            if (knowledge != null)
            {
                if (knowledge.lockedTownBuildings.Contains(def.id))
                {
                    return "town building: locked";
                }
                if (def.isNeedsUnlock && !knowledge.unlockedTownBuildings.Contains(def.id))
                {
                    return "town building: not unlocked yet";
                }
            }
            if (!HasNeeds(def.needItems))
            {
                return "town building: free (nothing to gather)";
            }
            // With world data loaded, a town building none of whose sites exist in the world is
            // treated as built or unplaceable.
            if (WorkSiteGone(def.craftsIn))
            {
                return "town building: built already or no site";
            }
            return null;
        }

        /// <summary>
        /// Returns false when no world data is loaded, so nothing is dropped before a save exists.
        /// A null site list counts as gone. For example, sites ["a","b"] with neither present gives
        /// true.
        /// </summary>
        private static bool WorkSiteGone(List<string> sites)
        {
            var world = MainGame.Instance?.GameSave?.worldData;
            return world != null && (sites == null || !sites.Any(id => world.GetWgoData(id) != null));
        }

        /// <summary>
        /// The limit is reached once the current count meets limitMax; limitMax 1 with the
        /// expression evaluating to 1 gives true.
        /// </summary>
        private static bool AtLimit(BuildingDef def)
        {
            if (!def.HasLimits)
            {
                return false;
            }
            try
            {
                return def.limitMax <= def.currentLimitExpression.EvaluateInt();
            }
            catch (Exception) // an unparsable limit expression must not hide the building
            {
                return false;
            }
        }

        /// <summary>
        /// True when at least one need is non-null and has an id.
        /// </summary>
        private static bool HasNeeds(List<NeedItemData> needs)
        {
            return needs != null && needs.Any(n => n != null && !string.IsNullOrEmpty(n.id));
        }

        /// <summary>
        /// Returns the first buildsIn entry that is not empty or a test builder, and whose WGODef
        /// is missing or not a storage area. For fight buildings any non-test entry is accepted,
        /// even a storage area.
        /// </summary>
        private static string Builder(BuildingDef def)
        {
            if (def.buildsIn == null)
            {
                return null;
            }
            foreach (var b in def.buildsIn)
            {
                if (!string.IsNullOrEmpty(b) && b != TestBuilder && !b.StartsWith("test_", StringComparison.Ordinal))
                {
                    var wb = GameBalance.Me.GetDataOrNull<WGODef>(b);
                    if (wb == null || wb.interactionType != WGODef.InteractionType.StorageArea || IsFightBuilding(def))
                    {
                        return b; // storage boxes are player furniture, not builders
                    }
                }
            }
            return null;
        }

        // Name from the game's localization files, or null when it has none
        private static string Localized(string id)
        {
            // HasL is checked first, so a missing key gives null rather than whatever L returns
            // for an unknown id.
            return string.IsNullOrEmpty(id) || !LLBase.HasL(id) ? null : Clean(LLBase.L(id));
        }

        private static bool IsFightBuilding(BuildingDef def)
        {
            return def.buildingMode == BuildingDef.BuildingMode.PreFightBld ||
                   def.buildingMode == BuildingDef.BuildingMode.PrepareFight;
        }

        /// <summary>
        /// Swaps every "_pre" in the wgoId for "_fight" and localizes the result, so wgoId "x_pre"
        /// is looked up as "x_fight". Buildings that are not fight buildings give null.
        /// </summary>
        private static string FightName(BuildingDef def)
        {
            return !IsFightBuilding(def) || def.wgoId == null
                ? null
                : Localized(def.wgoId.Replace("_pre", "_fight"));
        }

        private static Recipe CreateRecipe(CraftDef def)
        {
            // The first craftsIn entry is the workbench, and its display name becomes the section,
            // so crafts are grouped by their first workbench.
            var wb = def.craftsIn != null && def.craftsIn.Count > 0 ? def.craftsIn[0] : "";
            bool makes = def.outputItems != null && def.outputItems.HasOutputItems;
            string name = CraftName(def, wb, makes);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var where = string.Join("/", def.craftsIn ?? new List<string>());
            // "?" appears only on the GetOrCreate path, since ExcludeReason drops crafts that have
            // no workbench.
            var wbName = string.IsNullOrEmpty(wb) ? "?" : Clean(LLBase.L(wb));
            var r = new Recipe
            {
                Kind = RecipeKind.Craft,
                Def = def,
                Id = def.id,
                Name = name,
                WorkbenchId = wb,
                WorkbenchName = wbName,
                SectionName = wbName,
                MakesItem = makes,
                Where = where,
            };
            var preview = r.Preview();
            // OutCount stays 1 unless the craft makes an item and the preview reports a positive
            // count.
            if (makes && preview != null && preview.count > 0)
            {
                r.OutCount = preview.count;
            }
            // Icon order is the craft id, then the replaced object, then the workbench;
            // ResolveIcon falls back to i_b_null when none has a sprite.
            r.ResolveIcon(def.id, "i_b_" + def.replaceWgoId, "i_b_" + wb);
            AddNeeds(r, def.needItems);
            return r;
        }

        private static Recipe CreateBuildingRecipe(BuildingDef def)
        {
            // Uses the eligible builder, else the first buildsIn entry, which matters when
            // GetOrCreate bypasses the builder check.
            var wb = Builder(def) ?? def.buildsIn?.FirstOrDefault() ?? "";
            // Tries the building's own name, then its object's name, then the fight-variant name;
            // with no name the recipe is dropped.
            var name = Localized(def.id) ?? Localized(def.wgoId) ?? FightName(def);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var wbName = Localized(wb) ?? Loc.T(Str.BuilderFallback);
            var r = new Recipe
            {
                Kind = RecipeKind.Building,
                Id = BuildingPrefix + def.id,
                Name = name,
                WorkbenchId = wb,
                WorkbenchName = wbName,
                SectionName = Loc.T(Str.BuildingsOf, wbName),
                BuildWgoId = def.wgoId,
                Where = string.Join("/", def.buildsIn ?? new List<string>()),
            };
            // Icon order is the build result icon, then the object's icon, then a generic
            // blueprint placeholder.
            r.ResolveIcon(def.BuildResultIcon, "i_b_" + def.wgoId, "i_b_blueprint_placeholder");
            AddNeeds(r, def.needItems);
            return r;
        }

        private static Recipe CreateTownRecipe(TownBuildingDef def)
        {
            var name = Localized(def.id);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var wb = def.craftsIn?.FirstOrDefault() ?? "";
            var r = new Recipe
            {
                Kind = RecipeKind.TownBuilding,
                Id = TownBuildingPrefix + def.id,
                Name = name,
                WorkbenchId = wb,
                WorkbenchName = Localized(wb) ?? Loc.T(Str.TownSiteFallback),
                SectionName = Loc.T(Str.TownBuildings),
                Where = string.Join("/", def.craftsIn ?? new List<string>()),
            };
            r.ResolveIcon(def.iconId, "i_b_" + wb, "i_b_goc_tent");
            AddNeeds(r, def.needItems);
            return r;
        }

        /// <summary>
        /// Fills Needs and SearchText. The search text holds the recipe name, workbench, section
        /// and each ingredient name on separate lines, so typing an ingredient finds the recipes
        /// that use it.
        /// </summary>
        private static void AddNeeds(Recipe r, List<NeedItemData> needs)
        {
            var unique = new HashSet<string>();
            var label = new StringBuilder(r.Name).Append('\n').Append(r.WorkbenchName)
                .Append('\n').Append(r.SectionName);
            List<ItemDef> defs = null;
            foreach (var n in needs ?? new List<NeedItemData>())
            {
                if (n == null || string.IsNullOrEmpty(n.id))
                {
                    continue;
                }
                var spec = new NeedSpec { Data = n, PerCraft = 1 };
                try
                {
                    // A count that is zero or negative becomes 1, and if GetCount throws PerCraft
                    // keeps its default of 1.
                    spec.PerCraft = Mathf.Max(1, n.GetCount(null));
                }
                catch
                {
                }
                var key = n.id;
                // Gives each repeat of an item id its own key: needs "x", "x", "x" get the keys
                // "x", "x#2" and "x#3".
                for (int i = 2; !unique.Add(key); i++)
                {
                    key = n.id + "#" + i; // same item listed twice in a recipe stays two lines
                }
                spec.Key = key;
                if (n.IsGroup)
                {
                    if (n.TryGetGroupItemDefs(ref defs) && defs != null)
                    {
                        spec.Variants.AddRange(defs.Where(d => d != null));
                    }
                }
                else
                {
                    var concrete = GameBalance.Me.GetDataOrNull<ItemDef>(n.id);
                    if (concrete != null)
                    {
                        spec.Variants.Add(concrete);
                    }
                }

                // A group with a localized key uses the group name; otherwise the first variant's
                // header is used, else the raw id.
                spec.Name = n.IsGroup && LLBase.HasL(n.id)
                    ? Clean(LLBase.L(n.id))
                    : spec.Variants.Count > 0 ? Clean(spec.Variants[0].GetHeader()) : n.id;
                r.Needs.Add(spec);
                label.Append('\n').Append(spec.Name);
            }
            r.SearchText = label.ToString();
        }

        // Name of the item it creates; else its own name; else the name of its object or workbench
        private static string CraftName(CraftDef def, string wbId, bool makesItem)
        {
            ItemDef made = null;
            try
            {
                made = def.TryGetResultingItemDef(false);
            }
            catch
            {
            }
            if (made != null && !string.IsNullOrEmpty(made.id))
            {
                var name = Clean(made.GetHeader());
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            var own = Localized(def.id);
            if (own != null || makesItem)
            {
                return own; // an item we can't name is not a recipe worth listing
            }
            // Reached only by crafts that make no item: the replaced object's name is tried, then
            // the workbench's.
            return Localized(def.replaceWgoId) ?? Localized(wbId);
        }

        // Identical recipes get the same signature and collapse into one
        private static string Signature(Recipe r)
        {
            var s = new StringBuilder();
            // Kind and section are part of the signature, so identical recipes at different
            // workbenches stay separate.
            s.Append(r.Kind).Append('|').Append(r.SectionName).Append('|');
            if (r.Kind == RecipeKind.Craft)
            {
                var preview = r.Preview();
                // Item-making crafts compare by item, quality and count; others compare by name.
                // Both also include the replaced object.
                if (r.MakesItem && preview != null)
                {
                    s.Append(preview.itemId).Append(':').Append(preview.quality).Append('x').Append(preview.count);
                }
                else
                {
                    s.Append(r.Name);
                }
                s.Append('|').Append(r.Def.replaceWgoId);
            }
            else
            {
                s.Append(r.Name).Append('|').Append(r.BuildWgoId);
            }
            // Ingredient order doesn't matter
            foreach (var n in r.Needs.Select(n => n.Data.id + "/" + (int)n.Data.groupType + "x" + n.PerCraft)
                .OrderBy(key => key, StringComparer.Ordinal))
            {
                s.Append('|').Append(n);
            }
            return s.ToString();
        }

        // Every item a craft can yield: chance outputs, group picks and star-group members
        private static IEnumerable<string> OutputItemIds(CraftDef def)
        {
            var outputs = def?.outputItems;
            if (outputs == null)
            {
                yield break;
            }
            foreach (var c in outputs.chanceOutputItems)
            {
                foreach (var id in ChanceIds(c))
                {
                    yield return id;
                }
            }
            foreach (var g in outputs.groupChanceOutputItems)
            {
                foreach (var c in g.chanceItems)
                {
                    foreach (var id in ChanceIds(c))
                    {
                        yield return id;
                    }
                }
            }
        }

        private static IEnumerable<string> ChanceIds(ChanceOutputItem c)
        {
            if (c == null || string.IsNullOrEmpty(c.id))
            {
                yield break;
            }
            // The chance item's own id comes first, then the items listed for it in
            // starGroupItemsCache when it is a star group.
            yield return c.id;
            List<ItemDef> members;
            if (c.isStarGroup && GameBalance.Me.starGroupItemsCache.TryGetValue(c.id, out members))
            {
                foreach (var m in members)
                {
                    if (m != null)
                    {
                        yield return m.id;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the recipes that can produce the need, in byItem order, with each recipe listed
        /// once.
        /// </summary>
        public List<Recipe> RecipesFor(NeedSpec need)
        {
            var result = new List<Recipe>();
            void AddFrom(string itemId)
            {
                List<Recipe> l;
                if (itemId != null && byItem.TryGetValue(itemId, out l))
                {
                    foreach (var r in l)
                    {
                        if (!result.Contains(r))
                        {
                            result.Add(r);
                        }
                    }
                }
            }
            // A BASIC need is looked up by its own id. A need that is not a group is looked up by
            // that id again in the else branch, and the Contains check keeps the result free of
            // repeats.
            if (need.Data.groupType == ItemGroup.BASIC)
            {
                AddFrom(need.Data.id);
            }
            if (need.Data.IsGroup)
            {
                foreach (var v in need.Variants)
                {
                    AddFrom(v.id);
                }
            }
            else
            {
                AddFrom(need.Data.id);
            }
            return result;
        }

        /// <summary>
        /// Refreshes at most once per unscaled second unless forced or no snapshot exists. Unscaled
        /// time keeps it working while the game's time scale is zero.
        /// </summary>
        public void RefreshInventory(bool force = false)
        {
            if (!force && inventory != null && Time.unscaledTime - inventoryTime < 1f)
            {
                return;
            }
            inventoryTime = Time.unscaledTime;
            // Both caches are cleared before the new snapshot, so a failed snapshot leaves Have
            // returning 0 for every item.
            haveCache.Clear();
            carriedCache.Clear();
            inventory = null;
            try
            {
                if (MainGame.PlayerData != null)
                {
                    inventory = new MultiInventory(MainGame.PlayerData, true);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Inventory snapshot failed: " + e.Message);
            }
        }

        public int Have(string itemId)
        {
            if (string.IsNullOrEmpty(itemId) || inventory == null)
            {
                return 0;
            }
            int c;
            if (haveCache.TryGetValue(itemId, out c))
            {
                return c;
            }
            try
            {
                // A throw is cached as 0, so a failing item isn't queried again until the next
                // refresh.
                c = inventory.GetTotalCount(itemId);
            }
            catch
            {
                c = 0;
            }
            return haveCache[itemId] = c;
        }

        /// <summary>
        /// Reads the player's own inventory directly and needs no snapshot, but the count is reused
        /// until the next RefreshInventory.
        /// </summary>
        public int InInventory(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return 0;
            }
            int c;
            if (carriedCache.TryGetValue(itemId, out c))
            {
                return c;
            }
            try
            {
                c = MainGame.PlayerData?.inventory?.Data.GetTotalCountInInventory(itemId, null, false) ?? 0;
            }
            catch
            {
                c = 0;
            }
            return carriedCache[itemId] = c;
        }

        /// <summary>
        /// Supplies VariantChoice.Pick with per-variant counts and the preferred index, which is -1
        /// when preferredId is null or not among the variants. have is the picked variant's count,
        /// or 0 when Pick returns a negative index.
        /// </summary>
        public ItemDef BestVariant(NeedSpec need, out int have, string preferredId = null, int wanted = 0)
        {
            var haves = new int[need.Variants.Count];
            int preferred = -1;
            for (int i = 0; i < haves.Length; i++)
            {
                haves[i] = Have(need.Variants[i].id);
                if (preferredId != null && need.Variants[i].id == preferredId)
                {
                    preferred = i;
                }
            }
            int pick = VariantChoice.Pick(haves, preferred, wanted);
            have = pick < 0 ? 0 : haves[pick];
            return pick >= 0 ? need.Variants[pick] : null;
        }

        private static void LogDiagnostics(Dictionary<string, List<string>> excluded, Dictionary<string, List<Recipe>> bySignature)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Recipe list diagnostics (why v0.1 showed duplicates):");
            // Lists exclusion reasons from the most common down, each showing at most 12 ids
            // followed by ", ..." when there are more.
            foreach (var kv in excluded.OrderByDescending(k => k.Value.Count))
            {
                sb.Append($"  excluded [{kv.Key}] x{kv.Value.Count}: ");
                sb.AppendLine(string.Join(", ", kv.Value.Take(12)) + (kv.Value.Count > 12 ? ", ..." : ""));
            }
            foreach (var g in bySignature.Values.Where(g => g.Count > 1))
            {
                sb.AppendLine($"  identical recipes collapsed '{g[0].Name}' @ {g[0].WorkbenchName}: " +
                    string.Join(", ", g.Select(r => r.Id + " [" + r.Where + "]")));
            }
            // Finds kept recipes that share a name and workbench but differ in signature.
            foreach (var g in bySignature.Values.Select(g => g[0]).GroupBy(r => r.Name + " @ " + r.WorkbenchName)
                .Where(g => g.Count() > 1))
            {
                sb.AppendLine($"  same name, different recipe '{g.Key}': " + string.Join("; ", g.Select(Describe)));
            }
            // Lists every kept recipe that makes no item, with building limits appended.
            var structures = bySignature.Values.Select(g => g[0]).Where(r => !r.MakesItem).ToList();
            sb.AppendLine($"  buildings, repairs and constructions listed ({structures.Count}): " +
                string.Join(", ", structures.Select(r => r.Name + " (" + r.Id + ")" + LimitText(r))));
            Plugin.Log.LogInfo(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Only building recipes have limits; the prefix is stripped to find the def, and any
        /// failure gives "".
        /// </summary>
        private static string LimitText(Recipe r)
        {
            if (r.Kind != RecipeKind.Building)
            {
                return "";
            }
            try
            {
                var def = FindBuilding(r.Id.Substring(BuildingPrefix.Length));
                return def != null && def.HasLimits ? " [" + def.GetLimitsString() + "]" : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// For an item-making recipe, "creates" is the preview item and count; otherwise it is the
        /// built object, then the replaced object, then "-".
        /// </summary>
        private static string Describe(Recipe r)
        {
            var preview = r.MakesItem ? r.Preview() : null;
            var creates = preview != null ? preview.itemId + "x" + preview.count : r.BuildWgoId ?? r.Def?.replaceWgoId ?? "-";
            return r.Id + " [" + r.Where + "] -> " + creates + " needs " +
                string.Join("+", r.Needs.Select(n => n.Data.id + "x" + n.PerCraft));
        }
    }
}

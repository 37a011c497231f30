/*
 * Checks at startup, before anything is patched, that each patch class in this assembly still fits
 * the game, and installs the ones that do. Classes carrying a HarmonyPatch attribute are visited
 * in name order: InspectHook resolves the target and checks the field injections and parameter
 * names, then Harmony patches only the classes with no issues. A fixed table of private game
 * fields is then checked by name and type. Errors are logged first, then warnings, then one
 * summary line. The reported set ties InspectFields to MissingField, so a field already flagged
 * here is not logged again later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftTodo
{
    /// <summary>
    /// Checks the game methods the patches rewrite and the private fields the mod reads when it starts, so
    /// the log says exactly what no longer fits after a game update.
    /// <para>
    /// A patch class is skipped when its target, a field it injects or a parameter it names is gone. Each
    /// hook is tried on its own, so one that doesn't fit logs as an error and the rest go in.
    /// </para>
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// DeclaredOnly keeps patch methods inherited from a base class out of the inspection,
        /// while both static and instance methods of any visibility are covered.
        /// </summary>
        private const BindingFlags AnyMethod = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic
                                               | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Only methods with exactly these names are inspected for their parameters; other methods
        /// of a patch class are not checked.
        /// </summary>
        private static readonly string[] PatchMethodNames = { "Prefix", "Postfix", "Finalizer", "Transpiler" };
        /// <summary>
        /// Keys have the form "TypeName.fieldName" and are never removed, so each missing field is
        /// warned about at most once per process.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        /// <summary>
        /// A patch class without an entry here gets the generic effect text filled in by Run.
        /// </summary>
        private static readonly Dictionary<Type, string> HookEffects = new Dictionary<Type, string>
        {
            [typeof(HandleOutputPatch)] =
                "finished crafts and repairs won't be counted",
            [typeof(HandleOutputConveyorPatch)] =
                "crafts finished on conveyors won't be counted",
            [typeof(BuildBuildingPatch)] =
                "placed buildings won't be counted",
            [typeof(LazyInputUpdatePatch)] =
                "typing in the picker's search box may also move the player, and the gamepad can't be used on the panel and the picker"
        };

        // Private fields the mod reads by name.
        private static readonly GameField[] GameFields =
        {
            new GameField(typeof(GUIElements), "uiFitter", typeof(Component),
                "the windows are parented to the game's UI root directly"),
            new GameField(typeof(UIPrefabsPooler), "poolsCache", typeof(IDictionary),
                "the game's item cells and craft tabs can't be found, so cells and the picker's sections fall back to plain widgets"),
            new GameField(typeof(UICraftSelectionWindow), "closeButton", typeof(LazyButton), "the close button is a plain one"),
            new GameField(typeof(UICraftSelectionWindow), "startCraftButton", typeof(LazyButton), "the Add button is a plain one"),
            new GameField(typeof(UICraftSelectionWindow), "startCraftButtonText", typeof(TextMeshProUGUI), "the Add button's label may keep the game's text"),
            new GameField(typeof(UICraftSelectionWindow), "plusCraftButton", typeof(LazyButton), "the + button is a plain one"),
            new GameField(typeof(UICraftSelectionWindow), "minusCraftButton", typeof(LazyButton), "the - button is a plain one"),
            new GameField(typeof(UICraftSelectionWindow), "headerLabel", typeof(TextMeshProUGUI), "titles use a fallback font"),
            new GameField(typeof(UICraftWindow), "closeButton", typeof(LazyButton), "the close button is a plain one"),
            new GameField(typeof(UICraftWindow), "uiInfoWidget", typeof(UIInfoWidget), "body and small text use a fallback font"),
            new GameField(typeof(UICraftWindow), "craftScrollRect", typeof(ScrollRect), "lists have no game scrollbar and no list width to copy"),
            new GameField(typeof(UICraftWindow), "craftListContent", typeof(GameObject), "list layouts have no game template to copy"),
            new GameField(typeof(UIInfoWidget), "description", typeof(TextMeshProUGUI), "body and small text use a fallback font"),
            new GameField(typeof(UIInfoWidget), "descriptionTick", typeof(TextMeshProUGUI), "small text uses the body style"),
            new GameField(typeof(UICraftsTabWidget), "defaultTabBgIcon", typeof(Sprite), "workbench sections lose their tab background"),
            new GameField(typeof(UICraftsTabWidget), "craftsParent", typeof(Transform), "the picker draws plain recipe grids instead of the game's tab sections"),
            new GameField(typeof(UICraftPreviewItemCell), "tabButton", typeof(LazyButton), "recipe cells may show the game's tab button"),
            new GameField(typeof(UICraftPreviewItemCell), "uknownCraftBlocker", typeof(GameObject), "recipe cells may show a locked overlay"),
            new GameField(typeof(UICraftPreviewItemCell), "canNotStartCraftBlocker", typeof(GameObject), "recipe cells may show a can't-craft overlay"),
            new GameField(typeof(UICraftPreviewItemCell), "customImageNonInteractableBlocker", typeof(GameObject), "recipe cells may show a non-interactable overlay"),
            new GameField(typeof(GenericWindowLayout), "layoutGroupTopPaddingWithHeader", typeof(int), "the window's content starts at a default offset below the header"),
            new GameField(typeof(GenericWindowLayout), "header", typeof(GameObject), "the window header can't be copied, so a plain one is drawn"),
            new GameField(typeof(LazyWidget<UICraftPreviewItemCellData>), "data", typeof(UICraftPreviewItemCellData),
                "the picker draws plain recipe grids instead of the game's tab sections"),
            // The backing field rather than the AutoProperty DropData defines around it.
            new GameField(typeof(DropData), "<IsDroppedFromPlayer>k__BackingField", typeof(bool),
                "items taken out of the chests are scattered by the game's own kick and search, so they may land far from the player"),
        };

        /// <summary>
        /// One row of the field table. The field's actual type only has to be assignable to
        /// Expected, so a field of a derived type still passes.
        /// </summary>
        private readonly struct GameField
        {
            public readonly Type Owner;
            public readonly string Name;
            public readonly Type Expected;
            public readonly string Effect;

            public GameField(Type owner, string name, Type expected, string effect)
            {
                Owner = owner;
                Name = name;
                Expected = expected;
                Effect = effect;
            }
        }

        /// <summary>
        /// A failure in one hook is confined to that hook, and the outer catch turns any unexpected
        /// exception into a single error line so mod loading continues.
        /// </summary>
        public static void Run(Harmony harmony)
        {
            try
            {
                List<string> errors = new List<string>();
                int patchClasses = 0;
                int installed = 0;

                foreach (Type patch in HookClasses())
                {
                    patchClasses++;
                    // TryGetValue leaves effect null for a class with no table entry, which the
                    // next line replaces with the generic text.
                    HookEffects.TryGetValue(patch, out string effect);
                    effect ??= "part of the mod stops working";

                    List<string> issues = InspectHook(patch);
                    if (issues.Count == 0)
                    {
                        // Patching is attempted only when inspection found nothing. On success,
                        // continue skips the error step. A throw from Patch becomes a single
                        // issue, so that class counts as not installed.
                        try { harmony.CreateClassProcessor(patch).Patch(); installed++; continue; }
                        catch (Exception e) { issues.Add($"{Describe(patch)}: {FirstLine(e)}"); }
                    }
                    // Each issue becomes one error, e.g. "Hook CraftComponent.Foo: target method
                    // not found (finished crafts and repairs won't be counted)".
                    errors.AddRange(issues.Select(issue => $"Hook {issue} ({effect})"));
                }

                // fieldCount is the full table length, whatever the result.
                List<string> warnings = InspectFields(out int fieldCount);

                foreach (string message in errors) Plugin.Log.LogError(message);
                foreach (string message in warnings) Plugin.Log.LogWarning(message);

                // The module's version id, formatted as 32 hex digits with "N", is cut to its
                // first 8. This identifies the exact game assembly build alongside
                // Application.version.
                string fitting =
                    $"game {Application.version}, Assembly-CSharp {typeof(CraftComponent).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8)}";
                // Subtracting warnings works because InspectFields adds at most one warning per
                // field. With 24 fields and 1 warning this reads 23/24.
                string line =
                    $"Compatibility check: {installed}/{patchClasses} hooks installed, {fieldCount - warnings.Count}/{fieldCount} game fields found ({fitting})";
                // "all OK" only when no hook failed and no field was flagged.
                if (errors.Count + warnings.Count == 0)
                    Plugin.Log.LogInfo($"{line}, all OK");
                else
                    Plugin.Log.LogWarning($"{line}. The game has probably been updated; the mod still loads but is partly degraded, see above.");
            }
            catch (Exception e) { Plugin.Log.LogError($"Compatibility check failed: {e}"); }
        }

        /// <summary>
        /// Logs a game field the mod expected but didn't find, once per field.
        /// </summary>
        internal static void MissingField(Type type, string name)
        {
            // HashSet.Add returns false for a key already present, including keys added by
            // InspectFields. This keeps repeated lookups of the same missing field from flooding
            // the log.
            if (!reported.Add($"{type.Name}.{name}")) return;
            Plugin.Log.LogWarning($"Game field {type.Name}.{name} not found");
        }

        /// <summary>
        /// The classes carrying a patch, in a fixed order so the log lines stay put from one run to the next.
        /// </summary>
        internal static IEnumerable<Type> HookClasses()
        {
            // Only attributes declared on the type itself count (inherit is false). The ordinal
            // sort on FullName keeps the order independent of culture.
            return AccessTools.GetTypesFromAssembly(typeof(Compat).Assembly)
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns one message per problem, and an empty list means the class fits. When the target
        /// can't be resolved it returns right away, since the parameter checks need the target.
        /// </summary>
        internal static List<string> InspectHook(Type patch)
        {
            List<string> issues = new List<string>();
            string description = Describe(patch);

            MethodBase target;
            // GetMergedFromType combines the class's HarmonyPatch attributes into one target
            // description. Any exception while resolving becomes a single issue instead of ending
            // the whole check.
            try { target = ResolveTarget(patch.GetMergedFromType()); }
            catch (Exception e) { issues.Add($"{description}: {FirstLine(e)}"); return issues; }
            if (target == null) { issues.Add($"{description}: target method not found"); return issues; }

            // Read once here and compared by exact name against every non-special parameter of
            // each patch method below.
            ParameterInfo[] parameters = target.GetParameters();
            foreach (MethodInfo method in patch.GetMethods(AnyMethod).Where(m => PatchMethodNames.Contains(m.Name)))
            {
                foreach (ParameterInfo p in method.GetParameters())
                {
                    // This must be tested before the "__" case, because every "___" name also
                    // starts with "__".
                    if (p.Name.StartsWith("___", StringComparison.Ordinal))
                    {
                        // ___field injects a private (or protected) instance field of the target's type.
                        string fieldName = p.Name.Substring(3);
                        FieldInfo field = AccessTools.Field(target.DeclaringType, fieldName);
                        // A by-ref injection is checked against its element type.
                        Type expected = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                        if (field == null)
                            issues.Add($"{description}: field '{fieldName}' (injected as {p.Name}) not found");
                        else if (!expected.IsAssignableFrom(field.FieldType))
                            issues.Add($"{description}: field '{fieldName}' is now {field.FieldType.Name}, the patch expects {expected.Name}");
                    }
                    else if (!p.Name.StartsWith("__", StringComparison.Ordinal) && method.Name != "Transpiler"
                             && parameters.All(tp => tp.Name != p.Name))
                    {
                        // Everything else must line up with a target parameter (or the return/state slots starting with __).
                        // A transpiler's instructions, generator and original method are handed in by type, not by name.
                        issues.Add($"{description}: parameter '{p.Name}' no longer exists on the target");
                    }
                }
            }

            return issues;
        }

        internal static List<string> InspectFields(out int checkedCount)
        {
            // The count covers the whole table, so Run can derive the found count from it.
            checkedCount = GameFields.Length;
            List<string> warnings = new List<string>();
            foreach (GameField entry in GameFields)
            {
                string name = $"{entry.Owner.Name}.{entry.Name}";
                FieldInfo field = AccessTools.Field(entry.Owner, entry.Name);
                if (field == null)
                {
                    // Marking the field here silences any later MissingField call for it. Both use
                    // the same "Owner.Name" key.
                    reported.Add(name);
                    warnings.Add($"Game field {name} not found: {entry.Effect}");
                }
                else if (!entry.Expected.IsAssignableFrom(field.FieldType))
                {
                    reported.Add(name);
                    warnings.Add($"Game field {name} is now {field.FieldType.Name}, expected {entry.Expected.Name}: {entry.Effect}");
                }
            }
            // Type mismatches and missing fields both appear only as warnings. Unlike hooks,
            // nothing is skipped because of them.
            return warnings;
        }

        /// <summary>
        /// Resolves a HarmonyPatch target declared on the type itself, or null when the patch names none.
        /// </summary>
        private static MethodBase ResolveTarget(HarmonyMethod info)
        {
            // A patch class that names no declaring type or method returns null, which InspectHook
            // reports as "target method not found".
            if (info?.declaringType == null || info.methodName == null) return null;
            // The argument types from the attribute, when given, pick one overload among methods
            // declared on that type.
            return AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes);
        }

        /// <summary>
        /// Labels a hook as "DeclaringType.method" when the attributes name a target, otherwise as
        /// the patch class's own name.
        /// </summary>
        private static string Describe(Type patch)
        {
            HarmonyMethod info = patch.GetMergedFromType();
            return info?.declaringType != null && info.methodName != null
                ? $"{info.declaringType.Name}.{info.methodName}"
                : patch.Name;
        }

        private static string FirstLine(Exception e)
        {
            // The message is guarded against null and cut at the first newline. Trim removes a
            // trailing carriage return, giving e.g. "MissingMethodException: first line".
            string first = (e.Message ?? "").Split('\n')[0].Trim();
            return $"{e.GetType().Name}: {first}";
        }
    }
}

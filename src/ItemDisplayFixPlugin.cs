/*
 * Gathers item display model prefabs from the display rule sets of a fixed list of character
 * bodies and copies them into the static `itemDisplayPrefabs` dictionaries of types in other
 * loaded assemblies whose names contain "ItemDisplay". Scan finds those types, and PatchAll gives
 * each one that has a parameterless PopulateDisplays a Harmony prefix and postfix. The prefix
 * builds the shared prefab table and the postfix fills that type's dictionary. Start repeats the
 * scan and patch for assemblies loaded later, then fills every found template directly. Build runs
 * once and loads missing follower prefabs synchronously through Addressables, writing them back
 * into their rules.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ItemDisplayFix
{
    [BepInPlugin("eltalia.itemdisplayfix", "ItemDisplayFix", "1.0.1")]
    public class ItemDisplayFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Keyed by GameObject name, case-insensitive; the first prefab seen under a name is kept.
        /// Fill lowercases keys when copying out.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabs =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each name is loaded from "Prefabs/CharacterBodies/" plus the name; a body that fails to
        /// load or lacks any link in the model chain is skipped.
        /// </summary>
        static readonly string[] bodies =
        {
            "CommandoBody", "HuntressBody", "Bandit2Body", "ToolbotBody", "EngiBody",
            "MageBody", "MercBody", "TreebotBody", "LoaderBody", "CrocoBody",
            "CaptainBody", "RailgunnerBody", "VoidSurvivorBody", "SeekerBody",
            "ChefBody", "FalseSonBody", "HereticBody", "ScavBody"
        };

        static ManualLogSource log;
        /// <summary>
        /// Set at the start of Build, so Build runs at most once even when it returns early; later
        /// callers get whatever prefabs holds by then.
        /// </summary>
        static bool built;

        /// <summary>
        /// Shared by the Awake and Start passes so no type is patched twice and no assembly is
        /// scanned twice.
        /// </summary>
        static readonly HashSet<Type> patched = new HashSet<Type>();
        static readonly List<Type> templates = new List<Type>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        /// <summary>
        /// Matched with an ordinal, case-sensitive StartsWith against the assembly's simple name.
        /// </summary>
        static readonly string[] skipPrefixes =
        {
            "MMHOOK", "RoR2", "Assembly-CSharp", "Unity", "System", "mscorlib",
            "netstandard", "Mono.", "Microsoft", "BepInEx", "0Harmony", "Harmony",
            "MonoMod", "R2API", "Facepunch", "Rewired", "AK.", "Wwise",
            "KinematicCharacterController", "Zio", "Newtonsoft", "HGCSharpUtils",
            "HGUnityUtils", "LegacyResourcesAPI", "Decalicious", "Esotericsoftware",
            "Grumpy", "Unity.", "com.unity", "Sirenix", "Rain.", "SimpleJSON",
            "Mono.Cecil", "RiskOfOptions", "LookingGlass"
        };

        /// <summary>
        /// Created in Awake; PatchAll depends on these three being set, so Awake must run before
        /// any PatchAll call.
        /// </summary>
        static Harmony harmony;
        static HarmonyMethod prefixHM;
        static HarmonyMethod postfixHM;

        /// <summary>
        /// Resolves the private static prefix and postfix by name, then patches the templates that
        /// are already loadable.
        /// </summary>
        void Awake()
        {
            log = Logger;
            harmony = new Harmony("eltalia.itemdisplayfix");
            postfixHM = new HarmonyMethod(typeof(ItemDisplayFixPlugin).GetMethod("PopulatePostfix",
                BindingFlags.Static | BindingFlags.NonPublic));
            prefixHM = new HarmonyMethod(typeof(ItemDisplayFixPlugin).GetMethod("PopulatePrefix",
                BindingFlags.Static | BindingFlags.NonPublic));
            PatchAll();
        }

        /// <summary>
        /// Returns true when the name can't be read, the assembly is dynamic, or the name starts
        /// with any skip prefix.
        /// </summary>
        static bool Skip(Assembly a)
        {
            string n;
            try { n = a.GetName().Name; } catch { return true; }
            if (a.IsDynamic) return true;
            foreach (string p in skipPrefixes)
                if (n.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// A candidate needs "ItemDisplay" in its name (ordinal, case-sensitive) and a static
        /// IDictionary field `itemDisplayPrefabs`. Each assembly is scanned once, so each type is
        /// added at most once.
        /// </summary>
        static void Scan()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (scanned.Contains(a)) continue;
                scanned.Add(a);                 // tandai walau gagal agar tidak terus dicek

                if (Skip(a)) continue;

                Type[] types;
                // On a partial load failure the loadable types are used; the unloadable slots are
                // null, hence the check below.
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }

                foreach (Type t in types)
                {
                    if (t == null) continue;
                    string n = t.Name;
                    if (n == null || n.IndexOf("ItemDisplay", StringComparison.Ordinal) < 0) continue;
                    if (FindDictField(t) == null) continue;
                    templates.Add(t);
                }
            }
        }

        /// <summary>
        /// A type is marked patched before the method lookup, so one without PopulateDisplays, or
        /// whose patch fails, is never retried. Such types stay in templates and are still filled
        /// by Start.
        /// </summary>
        static void PatchAll()
        {
            try
            {
                Scan();
                foreach (Type t in templates)
                {
                    if (patched.Contains(t)) continue;
                    patched.Add(t);
                    // Only the overload with no parameters, static or instance, of any visibility.
                    MethodInfo target = t.GetMethod("PopulateDisplays",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
                    if (target == null) continue;
                    try
                    {
                        harmony.Patch(target, prefix: prefixHM, postfix: postfixHM);
                        log.LogInfo("Template ItemDisplays dipatch: " + t.FullName);
                    }
                    catch (Exception e)
                    {
                        log.LogWarning("Gagal patch " + t.FullName + ": " + e.Message);
                    }
                }
            }
            catch (Exception e) { log.LogError(e); }
        }

        /// <summary>
        /// Second pass for assemblies loaded after Awake, followed by a direct fill that also
        /// covers templates whose PopulateDisplays was absent or never called.
        /// </summary>
        void Start()
        {
            PatchAll();
            try
            {
                foreach (Type t in templates)
                {
                    FieldInfo f = FindDictField(t);
                    if (f == null) continue;
                    IDictionary d = null;
                    // Static field, so no instance is needed.
                    try { d = f.GetValue(null) as IDictionary; } catch { }
                    if (d != null) Fill(d, t.FullName);
                }
            }
            catch (Exception e) { Logger.LogError(e); }
        }

        /// <summary>
        /// Returns null unless a static field of that name exists and its type is assignable to the
        /// non-generic IDictionary; a Dictionary&lt;string, GameObject&gt; qualifies.
        /// </summary>
        static FieldInfo FindDictField(Type t)
        {
            FieldInfo f = null;
            try { f = t.GetField("itemDisplayPrefabs",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); } catch { }
            if (f == null || !typeof(IDictionary).IsAssignableFrom(f.FieldType)) return null;
            return f;
        }

        /// <summary>
        /// Runs before the original so the prefab table is ready. Errors are only logged, so the
        /// original still runs.
        /// </summary>
        static void PopulatePrefix()
        {
            try { Build(); } catch (Exception e) { if (log != null) log.LogWarning(e.Message); }
        }

        /// <summary>
        /// Harmony injects the patched method; its declaring type leads back to the dictionary,
        /// which is filled after the original has run.
        /// </summary>
        static void PopulatePostfix(MethodBase __originalMethod)
        {
            try
            {
                FieldInfo f = FindDictField(__originalMethod.DeclaringType);
                IDictionary d = f != null ? f.GetValue(null) as IDictionary : null;
                if (d != null) Fill(d, __originalMethod.DeclaringType.FullName);
            }
            catch (Exception e) { if (log != null) log.LogWarning(e.Message); }
        }

        /// <summary>
        /// Only adds keys that are missing, so entries set by the original stay. Example: prefab
        /// "DisplayFoo" is stored as "displayfoo" and skipped if that key already exists. An
        /// exception from the setter goes to the caller's catch.
        /// </summary>
        static void Fill(IDictionary d, string owner)
        {
            Build();
            int added = 0;
            foreach (KeyValuePair<string, GameObject> kv in prefabs)
            {
                string key = kv.Key.ToLowerInvariant();
                if (d.Contains(key)) continue;
                d[key] = kv.Value;
                added++;
            }
            if (added > 0 && log != null)
                log.LogInfo("Mengisi " + added + " model item untuk " + owner);
        }

        static void Build()
        {
            if (built) return;
            built = true;

            // Prefers the generic Load<T>(string): the loop breaks only on that one, and a
            // Load<T>(string, bool) found first is kept only if no one-parameter form follows.
            // nLoad records which arity was chosen.
            Type lra = AccessTools.TypeByName("RoR2.LegacyResourcesAPI");
            MethodInfo legacy = null;
            int nLoad = 0;
            if (lra != null)
            {
                foreach (MethodInfo m in lra.GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    if (m.Name != "Load" || !m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                    if (ps.Length != 1 && !(ps.Length == 2 && ps[1].ParameterType == typeof(bool))) continue;
                    legacy = m.MakeGenericMethod(typeof(GameObject));
                    nLoad = ps.Length;
                    if (ps.Length == 1) break;
                }
            }

            // Looks for LoadAssetAsync<T>(object key). When it is missing, rules with a null
            // prefab are left alone, but existing prefabs are still collected.
            Type addr = AccessTools.TypeByName("UnityEngine.AddressableAssets.Addressables");
            MethodInfo loadAsync = null;
            if (addr != null)
            {
                foreach (MethodInfo m in addr.GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    if (m.Name != "LoadAssetAsync" || !m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(object))
                    {
                        loadAsync = m.MakeGenericMethod(typeof(GameObject));
                        break;
                    }
                }
            }

            // Without Load nothing can be collected, and built stays true, so this is not retried.
            if (legacy == null) { log.LogError("LegacyResourcesAPI.Load tidak ditemukan."); return; }

            int repaired = 0;
            foreach (string name in bodies)
            {
                try
                {
                    object[] args = nLoad == 2
                        ? new object[] { "Prefabs/CharacterBodies/" + name, false }
                        : new object[] { "Prefabs/CharacterBodies/" + name };
                    GameObject body = legacy.Invoke(null, args) as GameObject;
                    if (body == null) continue;

                    // Follows body → ModelLocator.modelTransform →
                    // CharacterModel.itemDisplayRuleSet by name only. Each body has its own try,
                    // so one failure, logged at debug level, does not stop the rest.
                    Component ml = body.GetComponent("ModelLocator");
                    if (ml == null) continue;
                    Transform modelTransform = GetMember(ml, "modelTransform") as Transform;
                    if (modelTransform == null) continue;
                    Component cm = modelTransform.GetComponent("CharacterModel");
                    if (cm == null) continue;
                    UnityEngine.Object idrs = GetMember(cm, "itemDisplayRuleSet") as UnityEngine.Object;
                    if (idrs == null) continue;

                    repaired += ProcessIdrs(idrs, loadAsync);
                }
                catch (Exception e) { log.LogDebug(name + ": " + e.Message); }
            }

            log.LogInfo("ItemDisplayFix: " + prefabs.Count + " model item ditemukan, " + repaired + " aturan display diperbaiki.");
        }

        /// <summary>
        /// Walks keyAssetRuleGroups[i].displayRuleGroup.rules[j] and returns the count of rules
        /// whose prefab was loaded and written back.
        /// </summary>
        static int ProcessIdrs(UnityEngine.Object idrs, MethodInfo loadAsync)
        {
            int added = 0;
            Array groups = GetMember(idrs, "keyAssetRuleGroups") as Array;
            if (groups == null) return 0;

            for (int i = 0; i < groups.Length; i++)
            {
                object kar = groups.GetValue(i);
                object rg = GetMember(kar, "displayRuleGroup");
                if (rg == null) continue;
                Array rules = GetMember(rg, "rules") as Array;
                if (rules == null) continue;

                for (int j = 0; j < rules.Length; j++)
                {
                    // GetValue boxes a struct element, so the SetValue on the field changes only
                    // the box. It is then stored back into the rules array, which is the same
                    // array the rule set holds.
                    object rule = rules.GetValue(j);
                    FieldInfo f = rule.GetType().GetField("followerPrefab");
                    if (f == null) continue;
                    GameObject fol = f.GetValue(rule) as GameObject;

                    if (fol == null && loadAsync != null)
                    {
                        object ak = FindAddressKey(rule);
                        if (ak != null)
                        {
                            try
                            {
                                // LoadAssetAsync returns a handle; WaitForCompletion blocks until
                                // the asset is loaded. Any failure leaves fol null and the rule
                                // unchanged.
                                object loaded = loadAsync.Invoke(null, new object[] { ak });
                                MethodInfo wait = loaded.GetType().GetMethod("WaitForCompletion");
                                fol = wait.Invoke(loaded, null) as GameObject;
                            }
                            catch { fol = null; }
                            if (fol != null)
                            {
                                f.SetValue(rule, fol);
                                rules.SetValue(rule, j);
                                added++;
                            }
                        }
                    }

                    // Records both prefabs that were already set and freshly loaded ones.
                    if (fol != null && !prefabs.ContainsKey(fol.name))
                        prefabs[fol.name] = fol;
                }
            }
            return added;
        }

        /// <summary>
        /// Checks instance fields in reflection order and skips GameObject fields. The first hit
        /// wins: a value whose type or any base type is named AssetReference with a non-empty
        /// RuntimeKey that is valid (treated as valid if it has no RuntimeKeyIsValid method), or a
        /// non-empty string field with "address" in its name, in any case. Returns null if none
        /// match.
        /// </summary>
        static object FindAddressKey(object rule)
        {
            foreach (FieldInfo f in rule.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType == typeof(GameObject)) continue;
                object fv = f.GetValue(rule);
                if (fv == null) continue;

                Type ft = fv.GetType();
                bool isARef = false;
                for (Type bt = ft; bt != null; bt = bt.BaseType)
                {
                    if (bt.Name == "AssetReference") { isARef = true; break; }
                }
                if (isARef)
                {
                    PropertyInfo rk = ft.GetProperty("RuntimeKey");
                    object key = rk != null ? rk.GetValue(fv, null) : null;
                    MethodInfo valid = ft.GetMethod("RuntimeKeyIsValid", Type.EmptyTypes);
                    bool isValid = valid == null ? true : (bool)valid.Invoke(fv, null);
                    if (!isValid || key == null || key.ToString().Length == 0) continue;
                    return key;
                }

                if (f.FieldType == typeof(string) && f.Name.ToLowerInvariant().Contains("address"))
                {
                    string s = fv as string;
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Instance field first, then property, at any visibility. Returns null for a null object
        /// or a missing member.
        /// </summary>
        static object GetMember(object o, string name)
        {
            if (o == null) return null;
            Type t = o.GetType();
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(o);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            return p != null ? p.GetValue(o, null) : null;
        }
    }
}

/*
 * Adds missing item models to item display tables built by other modules. It Harmony-patches every
 * loaded type that has a static IDictionary field named itemDisplayPrefabs and a static
 * parameterless PopulateDisplays method, so after that method runs the dictionary gets extra
 * GameObject entries. Those entries come from one lazy Build pass: it loads a fixed list of body
 * prefabs, walks each one's display rule set by reflection, and collects follower prefabs by name,
 * loading empty ones through Addressables. Awake patches the types loaded at that point, and Start
 * patches again and fills tables that already exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ItemDisplayFix
{
    /// <summary>
    /// "Items appear missing on player models": templat ItemDisplays milik
    /// modul lain (map itemDisplayPrefabs, diisi lewat PopulateDisplays) bisa
    /// kekurangan model item. Patch ini mengisi ulang map itu dengan model dari
    /// aturan display IDRS body, memuat prefab yang kosong lewat AssetReference-nya.
    /// </summary>
    [BepInPlugin("eltalia.itemdisplayfix", "ItemDisplayFix", "1.0.0")]
    public class ItemDisplayFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static Harmony prefix and postfix can log; it is set in Awake before any
        /// patch is applied.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Maps prefab name to prefab, ignoring case; Fill lowercases these keys when copying them
        /// into a target table.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each name is appended to "Prefabs/CharacterBodies/" in Build; a body that fails to load
        /// or lacks any step of the chain is skipped.
        /// </summary>
        private static readonly string[] bodies =
        {
            "CommandoBody", "HuntressBody", "Bandit2Body", "ToolbotBody", "EngiBody", "MageBody",
            "MercBody", "TreebotBody", "LoaderBody", "CrocoBody", "CaptainBody", "RailgunnerBody",
            "VoidSurvivorBody", "SeekerBody", "ChefBody", "FalseSonBody", "HereticBody", "ScavBody"
        };
        /// <summary>
        /// Set before any work is done, so Build runs at most once per process, even when its first
        /// pass returns early or finds nothing.
        /// </summary>
        private static bool built;
        private static Harmony harmony;
        /// <summary>
        /// Lets the second PatchAll call from Start skip types patched in Awake; a type is added
        /// before its Patch call, so a failed patch is not retried.
        /// </summary>
        private static readonly HashSet<Type> patched = new HashSet<Type>();
        /// <summary>
        /// Created once in Awake and shared by every patched PopulateDisplays.
        /// </summary>
        private static HarmonyMethod prefixHM, postfixHM;

        private void Awake()
        {
            log = Logger;
            harmony = new Harmony("eltalia.itemdisplayfix");
            // The lookup matches the private static methods below by name, so renaming them would
            // leave these handlers null.
            postfixHM = new HarmonyMethod(typeof(ItemDisplayFixPlugin).GetMethod("PopulatePostfix", BindingFlags.Static | BindingFlags.NonPublic));
            prefixHM = new HarmonyMethod(typeof(ItemDisplayFixPlugin).GetMethod("PopulatePrefix", BindingFlags.Static | BindingFlags.NonPublic));
            PatchAll();
        }

        private static void PatchAll()
        {
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    // On a partial load, the returned array holds null for each type that failed,
                    // which is why the loop skips null types; any other failure skips the whole
                    // assembly.
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                    catch { continue; }
                    foreach (Type t in types)
                    {
                        if (t == null || patched.Contains(t)) continue;
                        FieldInfo df = FindDictField(t);
                        if (df == null) continue;
                        // Only the parameterless overload qualifies, because Type.EmptyTypes is
                        // passed as the signature.
                        MethodInfo pd = t.GetMethod("PopulateDisplays", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (pd == null) continue;
                        patched.Add(t);
                        try
                        {
                            // The prefix makes sure the prefab map is built before the original
                            // method runs, and the postfix merges the map into the table the
                            // original has just filled.
                            harmony.Patch(pd, prefix: prefixHM, postfix: postfixHM);
                            log.LogInfo("Template ItemDisplays dipatch: " + t.FullName);
                        }
                        catch (Exception e) { log.LogWarning("Gagal patch " + t.FullName + ": " + e.Message); }
                    }
                }
            }
            catch (Exception e) { log.LogError(e); }
        }

        /// <summary>Menyusul asembly yang tiba setelah kita (telat).</summary>
        private void Start()
        {
            // Catches types whose assemblies loaded after Awake.
            PatchAll();
            try
            {
                // Fills every matching table right away, which covers tables whose
                // PopulateDisplays ran before it was patched; Fill triggers Build if it has not
                // run yet.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                    catch { continue; }
                    foreach (Type t in types)
                    {
                        if (t == null) continue;
                        FieldInfo df = FindDictField(t);
                        if (df == null) continue;
                        IDictionary td = null;
                        // The field is static, so it is read with a null target; a read failure or
                        // a non-dictionary value leaves td null and the type is skipped.
                        try { td = df.GetValue(null) as IDictionary; } catch { }
                        if (td != null) Fill(td, t.FullName);
                    }
                }
            }
            catch (Exception e) { Logger.LogError(e); }
        }

        /// <summary>
        /// Returns the field only when it is static, named itemDisplayPrefabs and assignable to the
        /// non-generic IDictionary (a Dictionary&lt;string, GameObject&gt; qualifies); otherwise it
        /// returns null, and lookup exceptions are swallowed.
        /// </summary>
        private static FieldInfo FindDictField(Type t)
        {
            FieldInfo f = null;
            try { f = t.GetField("itemDisplayPrefabs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); } catch { }
            if (f == null || !typeof(IDictionary).IsAssignableFrom(f.FieldType)) return null;
            return f;
        }

        private static void PopulatePrefix()
        {
            // Errors are logged as warnings, so the original PopulateDisplays still runs.
            try { Build(); } catch (Exception e) { if (log != null) log.LogWarning(e.Message); }
        }

        /// <summary>
        /// One postfix serves every patched type; Harmony injects the patched method, and its
        /// declaring type is where the table field lives.
        /// </summary>
        private static void PopulatePostfix(MethodBase __originalMethod)
        {
            try
            {
                FieldInfo df = FindDictField(__originalMethod.DeclaringType);
                IDictionary d = df != null ? df.GetValue(null) as IDictionary : null;
                if (d != null) Fill(d, __originalMethod.DeclaringType.FullName);
            }
            catch (Exception e) { if (log != null) log.LogWarning(e.Message); }
        }

        /// <summary>
        /// Adds only keys the table lacks, so existing entries win. Example: a collected prefab
        /// named "DisplayFoo" is stored under "displayfoo", and it is skipped if that key is
        /// already present.
        /// </summary>
        private static void Fill(IDictionary d, string owner)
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
            if (added > 0 && log != null) log.LogInfo("Mengisi " + added + " model item untuk " + owner);
        }

        private static void Build()
        {
            if (built) return;
            built = true;

            // Resolusi Load (generik) dan LoadAssetAsync (AssetReference)
            Type legacy = AccessTools.TypeByName("RoR2.LegacyResourcesAPI");
            // Accepts Load<T>(string) or Load<T>(string, bool). It stops at the first
            // one-parameter match but keeps scanning after a two-parameter match, so the
            // one-parameter form is preferred. loadArgCount records which argument list to build.
            MethodInfo loadGen = null;
            int loadArgCount = 0;
            if (legacy != null)
            {
                foreach (MethodInfo m in legacy.GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    if (m.Name != "Load" || !m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                    if (ps.Length != 1 && !(ps.Length == 2 && ps[1].ParameterType == typeof(bool))) continue;
                    loadGen = m.MakeGenericMethod(typeof(GameObject));
                    loadArgCount = ps.Length;
                    if (ps.Length == 1) break;
                }
            }
            // Optional: when LoadAssetAsync<T>(object) is not found, loadAsync stays null and
            // empty follower prefabs are simply left empty.
            Type addrSys = AccessTools.TypeByName("UnityEngine.AddressableAssets.Addressables");
            MethodInfo loadAsync = null;
            if (addrSys != null)
                foreach (MethodInfo m in addrSys.GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    if (m.Name != "LoadAssetAsync" || !m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(object)) continue;
                    loadAsync = m.MakeGenericMethod(typeof(GameObject));
                    break;
                }
            // Returns with built already true, so a missing Load ends all collection for good.
            if (loadGen == null) { log.LogError("LegacyResourcesAPI.Load tidak ditemukan."); return; }

            // Ambil aturan display dari semua IDRS body (lazim)
            int added = 0;
            foreach (string name in bodies)
            {
                try
                {
                    // The two-parameter overload receives false as its second argument.
                    object[] args = loadArgCount == 2
                        ? new object[] { "Prefabs/CharacterBodies/" + name, false }
                        : new object[] { "Prefabs/CharacterBodies/" + name };
                    GameObject body = loadGen.Invoke(null, args) as GameObject;
                    if (body == null) continue;
                    // Components are fetched by type name, so no compile-time reference to the
                    // game types is needed.
                    Component ml = body.GetComponent("ModelLocator");
                    if (ml == null) continue;
                    Transform model = GetMember(ml, "modelTransform") as Transform;
                    if (model == null) continue;
                    Component cm = model.GetComponent("CharacterModel");
                    if (cm == null) continue;
                    UnityEngine.Object idrs = GetMember(cm, "itemDisplayRuleSet") as UnityEngine.Object;
                    if (idrs == null) continue;
                    // Counts only the rules whose empty prefab was loaded here, not the prefabs
                    // collected.
                    added += ProcessIdrs(idrs, loadAsync);
                }
                catch (Exception e) { log.LogDebug(name + ": " + e.Message); }
            }
            log.LogInfo("ItemDisplayFix: " + prefabs.Count + " model item ditemukan, " + added + " aturan display diperbaiki.");
        }

        /// <summary>
        /// Walks keyAssetRuleGroups[i].displayRuleGroup.rules[r].followerPrefab and returns how
        /// many empty follower prefabs it loaded and wrote back.
        /// </summary>
        private static int ProcessIdrs(UnityEngine.Object idrs, MethodInfo loadAsync)
        {
            int added = 0;
            Array groups = GetMember(idrs, "keyAssetRuleGroups") as Array;
            if (groups == null) return 0;
            for (int i = 0; i < groups.Length; i++)
            {
                object kag = groups.GetValue(i);
                object drg = GetMember(kag, "displayRuleGroup");
                if (drg == null) continue;
                Array rules = GetMember(drg, "rules") as Array;
                if (rules == null) continue;
                for (int r = 0; r < rules.Length; r++)
                {
                    object rule = rules.GetValue(r);
                    // This overload finds only a public followerPrefab field.
                    FieldInfo fp = rule.GetType().GetField("followerPrefab");
                    if (fp == null) continue;
                    GameObject prefab = fp.GetValue(rule) as GameObject;
                    if (prefab == null && loadAsync != null)
                    {
                        // Lazim: muat prefab lewat AssetReference-nya
                        object key = FindAddressKey(rule);
                        if (key != null)
                        {
                            try
                            {
                                // WaitForCompletion blocks until the asset has loaded; any
                                // exception in the call chain is treated as a failed load.
                                object op = loadAsync.Invoke(null, new object[] { key });
                                MethodInfo wait = op.GetType().GetMethod("WaitForCompletion");
                                prefab = wait.Invoke(op, null) as GameObject;
                            }
                            catch { prefab = null; }
                            if (prefab != null)
                            {
                                // If the rule type is a struct, GetValue returned a boxed copy, so
                                // the edited copy must be written back into the array for the set
                                // to keep the loaded prefab; for class types the write-back
                                // changes nothing.
                                fp.SetValue(rule, prefab);
                                rules.SetValue(rule, r);
                                added++;
                            }
                        }
                    }
                    // The first prefab seen with a given name is kept, so body order decides which
                    // prefab wins.
                    if (prefab != null && !prefabs.ContainsKey(prefab.name)) prefabs[prefab.name] = prefab;
                }
            }
            return added;
        }

        /// <summary>
        /// Returns the first usable key among the rule's instance fields. A value whose type has
        /// AssetReference somewhere in its base chain yields its RuntimeKey, unless
        /// RuntimeKeyIsValid returns false or the key's text is empty. Otherwise, a non-empty
        /// string field whose name contains "address" is used. Null means no key was found.
        /// </summary>
        private static object FindAddressKey(object rule)
        {
            // AssetReference* penyimpan "Address"/RuntimeKey
            foreach (FieldInfo f in rule.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.FieldType == typeof(GameObject)) continue;
                object v = f.GetValue(rule);
                if (v == null) continue;
                Type vt = v.GetType();
                bool isAR = false;
                for (Type bt = vt; bt != null; bt = bt.BaseType)
                    if (bt.Name == "AssetReference") { isAR = true; break; }
                if (isAR)
                {
                    PropertyInfo pk = vt.GetProperty("RuntimeKey");
                    object k = pk != null ? pk.GetValue(v, null) : null;
                    MethodInfo rv = vt.GetMethod("RuntimeKeyIsValid", Type.EmptyTypes);
                    // An invalid reference moves on to the next field instead of ending the
                    // search.
                    if (rv != null && !(bool)rv.Invoke(v, null)) continue;
                    if (k != null && k.ToString().Length > 0) return k;
                    continue;
                }
                if (f.FieldType == typeof(string) && f.Name.ToLowerInvariant().Contains("address"))
                {
                    string s = v as string;
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks an instance field first, then a property, public or not; it returns null for a
        /// null object or no match. A base class's private members are not found.
        /// </summary>
        private static object GetMember(object o, string name)
        {
            if (o == null) return null;
            Type t = o.GetType();
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null) return f.GetValue(o);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return p != null ? p.GetValue(o, null) : null;
        }
    }
}

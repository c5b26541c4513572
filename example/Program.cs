// Example host: does what the mod loader and the game do for the plug-in, and no more. It puts a few
// bodies into the game stand-ins, adds the plug-in to a GameObject as the loader does, sends Start as
// the engine does before the first frame, then runs another mod's template and prints its map.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ItemDisplayFix.Example
{
    /// <summary>Another mod's template, with one model of its own.</summary>
    public static class OtherModItemDisplays
    {
        public static Dictionary<string, GameObject> itemDisplayPrefabs = new Dictionary<string, GameObject>();

        public static void PopulateDisplays()
        {
            itemDisplayPrefabs["displaycommandohat"] = new GameObject("OtherModCommandoHat");
        }
    }

    public static class Host
    {
        /// <summary>
        /// Puts two of the listed bodies into the game: rules with a follower prefab, one whose prefab
        /// is only reachable by its address, and one whose address key is invalid.
        /// </summary>
        public static void Setup()
        {
            string address = Guid.NewGuid().ToString("N");
            Addressables.Catalog[address] = new GameObject("DisplayBackpack");
            AddBody("CommandoBody", Rule(new GameObject("DisplayCommandoHat"), null), Rule(null, address));
            AddBody("HuntressBody", Rule(new GameObject("DisplayHuntressBow"), null), Rule(null, "not-a-guid"));
        }

        static ItemDisplayRule Rule(GameObject prefab, string address)
        {
            return new ItemDisplayRule { followerPrefab = prefab, followerPrefabAddress = new AssetReferenceGameObject(address) };
        }

        static void AddBody(string name, params ItemDisplayRule[] rules)
        {
            GameObject model = new GameObject("mdl" + name);
            model.AddComponent<CharacterModel>().itemDisplayRuleSet = new ItemDisplayRuleSet
            {
                keyAssetRuleGroups = new[] { new KeyAssetRuleGroup { displayRuleGroup = new DisplayRuleGroup { rules = rules } } }
            };
            GameObject body = new GameObject(name);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            Addressables.Catalog["Prefabs/CharacterBodies/" + name] = body;
        }

        /// <summary>Adds the plug-in as the loader does (Awake runs at once), then sends Start.</summary>
        public static void StartPlugin()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<ItemDisplayFixPlugin>();
            manager.SendMessage("Start");
        }

        static void Main()
        {
            Setup();
            StartPlugin();
            OtherModItemDisplays.PopulateDisplays();
            foreach (KeyValuePair<string, GameObject> kv in OtherModItemDisplays.itemDisplayPrefabs)
                Console.WriteLine(kv.Key + " -> " + kv.Value.name);
        }
    }
}

// Stand-in for the game's own assembly: only the types and members that the plug-in reads by name.
// A legacy resource path is handed on to the Addressables stand-in's catalog as its key.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object
        {
            return Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    public class ItemDisplayRuleSet : Object
    {
        public KeyAssetRuleGroup[] keyAssetRuleGroups;
    }

    public struct KeyAssetRuleGroup
    {
        public DisplayRuleGroup displayRuleGroup;
    }

    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public struct ItemDisplayRule
    {
        public GameObject followerPrefab;
        public AssetReferenceGameObject followerPrefabAddress;
    }
}

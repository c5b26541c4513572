// Stand-in for Unity's Addressables package: assets sit in an in-memory catalog that the host fills,
// and every load completes at once. Nothing is read from disk or downloaded.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static Dictionary<object, Object> Catalog { get; } = new Dictionary<object, Object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) where TObject : class
        {
            Catalog.TryGetValue(key, out Object asset);
            return new AsyncOperationHandle<TObject>(asset as TObject);
        }
    }

    /// <summary>Refers to an asset by its GUID, which is its key in the catalog.</summary>
    public class AssetReference
    {
        public AssetReference(string guid)
        {
            RuntimeKey = guid;
        }

        public object RuntimeKey { get; }

        public bool RuntimeKeyIsValid()
        {
            return Guid.TryParse(RuntimeKey as string, out _);
        }
    }

    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;

        public AsyncOperationHandle(TObject result)
        {
            this.result = result;
        }

        public TObject WaitForCompletion()
        {
            return result;
        }
    }
}

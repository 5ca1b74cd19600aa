// Stand-in for Unity's Addressables: loads complete at once, their result is the host's content
// for the address (Host.GameContent.Load); asset references keep their key. Also the Playables
// director type, which the plug-in imports.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    public partial struct AsyncOperationHandle<TObject>
    {
        // Shared by every copy of the handle, so a release is seen by all of them.
        internal sealed class Operation
        {
            public TObject result;
            public AsyncOperationStatus status;
            public bool valid = true;
        }

        private readonly Operation op;

        internal AsyncOperationHandle(TObject result, bool found)
        {
            op = new Operation { result = result, status = found ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed };
        }

        /// <summary>
        /// After Release this stub still hands back Result, unlike Unity Addressables, which throws
        /// when an invalid handle is used.
        /// </summary>
        public TObject Result => op != null ? op.result : default;
        public AsyncOperationStatus Status => op != null ? op.status : AsyncOperationStatus.None;
        public bool IsDone => op != null;
        public bool IsValid() => op != null && op.valid;
        public TObject WaitForCompletion() => Result;

        internal void Release()
        {
            if (op != null) op.valid = false;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string address = key is AssetReference r ? r.RuntimeKey as string : key?.ToString();
            object asset = Host.GameContent.Load(address, typeof(TObject));
            return asset is TObject t ? new AsyncOperationHandle<TObject>(t, true) : new AsyncOperationHandle<TObject>(default, false);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { handle.Release(); }
    }

    [Serializable]
    public partial class AssetReference
    {
        [SerializeField] private string m_AssetGUID = "";

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }

        public virtual object RuntimeKey => m_AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    [Serializable]
    public partial class AssetReferenceScene : AssetReference
    {
        public AssetReferenceScene(string guid) : base(guid) { }
    }
}

namespace UnityEngine.Playables
{
    public partial class PlayableDirector : Behaviour
    {
    }
}

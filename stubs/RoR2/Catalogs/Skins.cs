// Stand-in for the game's skins: a SkinDef (with its SkinDefParams) lists renderers of a model
// with the material each gets and lights with their colour; applying it to a live model finds
// the same renderers and lights there (by their path under the skin's root object) and sets them,
// after its base skins. ModelSkinController holds a model's skins; SkinCatalog numbers the skins
// of every registered body once the content is loaded.
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum AsyncReferenceHandleUnloadType
    {
        Preload
    }

    public partial class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public CharacterModel.LightInfo[] lightReplacements = new CharacterModel.LightInfo[0];
    }

    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];

        // The skin's params: the ready ones, or the address to load them from.
        public (AssetReferenceT<SkinDefParams>, SkinDefParams) GetSkinParams() => (skinDefParamsAddress, skinDefParams);

        public IEnumerator ApplyAsync(GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials,
            List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType) =>
            global::On.RoR2.SkinDef.RunApplyAsync(this, modelObject, loadedMaterials, loadedMeshes, unloadType,
                (self, m, mats, meshes, u) => self.ApplyOwn(m, mats, meshes, u));

        /// <summary>
        /// Only renderer materials and light colours are set here, while the game's skins also
        /// replace meshes and turn child objects on or off, which this stub skips: nothing is ever
        /// added to loadedMeshes, and unloadType is only passed on.
        /// </summary>
        IEnumerator ApplyOwn(GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials,
            List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType)
        {
            if (!modelObject)
                yield break;
            foreach (var baseSkin in baseSkins ?? new SkinDef[0])
            {
                if (!baseSkin)
                    continue;
                var apply = baseSkin.ApplyAsync(modelObject, loadedMaterials, loadedMeshes, unloadType);
                while (apply.MoveNext())
                    yield return apply.Current;
            }

            var parameters = skinDefParams;
            if (!parameters && skinDefParamsAddress != null && skinDefParamsAddress.RuntimeKeyIsValid())
                parameters = Addressables.LoadAssetAsync<SkinDefParams>(skinDefParamsAddress.RuntimeKey).WaitForCompletion();
            var renderers = parameters ? parameters.rendererInfos : rendererInfos;
            var lights = parameters ? parameters.lightReplacements : null;
            var model = modelObject.GetComponent<CharacterModel>();

            foreach (var info in renderers ?? new CharacterModel.RendererInfo[0])
            {
                var renderer = Counterpart(info.renderer, modelObject);
                if (!renderer)
                    continue;
                var material = info.defaultMaterial;
                if (info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
                {
                    material = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey).WaitForCompletion();
                    loadedMaterials?.Add(info.defaultMaterialAddress);
                }
                renderer.sharedMaterial = material;
                if (!model)
                    continue;
                for (int i = 0; i < model.baseRendererInfos.Length; i++)
                {
                    if (model.baseRendererInfos[i].renderer == renderer)
                        model.baseRendererInfos[i].defaultMaterial = material;
                }
            }
            foreach (var info in lights ?? new CharacterModel.LightInfo[0])
            {
                var light = Counterpart(info.light, modelObject);
                if (light)
                    light.color = info.defaultColor;
            }
        }

        // The component on the live model at the same path under it as the skin's one is under the
        // skin's root object (the component itself when it is already on that model).
        T Counterpart<T>(T part, GameObject modelObject) where T : Component
        {
            if (!part)
                return null;
            if (part.transform.IsChildOf(modelObject.transform))
                return part;
            var root = rootObject ? rootObject.transform : null;
            if (!root || !part.transform.IsChildOf(root))
                return null;
            var path = new List<int>();
            for (var t = part.transform; t != root; t = t.parent)
                path.Add(t.GetSiblingIndex());
            var target = modelObject.transform;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] >= target.childCount)
                    return null;
                target = target.GetChild(path[i]);
            }
            return target.GetComponent<T>();
        }
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        [System.NonSerialized]
        public int currentSkinIndex = -1;

        readonly List<AssetReferenceT<Material>> loadedMaterials = new List<AssetReferenceT<Material>>();
        readonly List<AssetReferenceT<Mesh>> loadedMeshes = new List<AssetReferenceT<Mesh>>();

        public IEnumerator ApplySkinAsync(int skinIndex, AsyncReferenceHandleUnloadType unloadType)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex])
                yield break;
            currentSkinIndex = skinIndex;
            var apply = skins[skinIndex].ApplyAsync(gameObject, loadedMaterials, loadedMeshes, unloadType);
            while (apply.MoveNext())
                yield return apply.Current;
        }
    }

    public static partial class SkinCatalog
    {
        static readonly List<SkinDef> skins = new List<SkinDef>();

        // Hooked: the catalog's own part gathers the skins of every registered body's model.
        public static IEnumerator Init() => global::On.RoR2.SkinCatalog.RunInit(InitOwn);

        /// <summary>
        /// This builds only a flat list of distinct skins, whereas the game's skin catalog also
        /// gives each skin an index and groups skins by body, which this stub does not.
        /// </summary>
        static IEnumerator InitOwn()
        {
            skins.Clear();
            foreach (var bodyPrefab in ContentManager.bodyPrefabs)
            {
                var locator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
                var controller = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
                if (!controller || controller.skins == null)
                    continue;
                foreach (var skin in controller.skins)
                    if (skin && !skins.Contains(skin))
                        skins.Add(skin);
            }
            yield break;
        }
    }
}

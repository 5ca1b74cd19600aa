/*
 * Adds an Ender Dragon skin to each survivor whose body model carries a skin controller with a
 * default skin, and converts that skin's materials the first time it is applied. Init registers
 * the unlockable, its text and two hooks, so it has to run before the skin catalog initializes.
 * The catalog hook runs PrepareSkins before the original init: it builds one SkinDef per
 * controller whose renderers point at shared placeholder materials. The apply hook catches only
 * those SkinDefs, turns each placeholder into a converted copy of its source material, runs the
 * original apply and then attaches the aura. The Dev commands read and change the same static
 * state.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace TheEndMod.Skins
{
    // Ender Dragon skin for every stock survivor: an ender icon, purple paint, recolored lights
    // and a background aura. Materials are converted once per source material, from each target
    // body's own default look, and passed to every skin as ready materials.
    //
    // Runtime commands:
    //   DevStatus                  skin, unlockable and material conversion counts
    //   DevApply                   apply our skin to the local body now
    //   DevApplyDefault            apply the default skin now
    //   DevBecome <Body>           respawn the local player as <Body>
    //   DevJump [force]            ForceUnground then set the upward velocity
    //   DevDisplay <Body>[,idx]    drop a display copy in front of the player and apply a skin
    //   DevQuiet                   disable directors + kill living monsters
    //   DevTune / DevMatTune / DevMatTunes / DevReconvert
    //   DevApplySkin <n>           apply skin n of the local body
    //   DevRendererMats            what is actually on the body renderers right now
    //   DevSaveIcon / DevSkinIcons write icon pngs to devout/ for inspection
    //   DevSkins                   list the local ModelSkinController's skins with icons + unlockables
    //   DevSurvivors               list survivors: body prefab, model, whether our skin got added
    //   DevMaterials               dump the source materials and their textures
    //   DevRender <file>[,yaw,zoom,bg[,d]]  render the model to devout/<file>.png (d = skin display)
    //   DevAuraInfo                what the aura found on the local model
    public static class DragonSkins
    {
        /// <summary>
        /// Drives the cloud ramp texture; skin lights use the separate LightColor below.
        /// </summary>
        private static readonly Color Purple = new Color(0.72f, 0.25f, 1f);
        private static readonly Color LightColor = new Color(0.75f, 0.35f, 1f);
        /// <summary>
        /// The SkinDefs built here, used by the apply hook and the Dev commands to tell our skins
        /// from all others.
        /// </summary>
        private static readonly HashSet<SkinDef> ourSkins = new HashSet<SkinDef>();
        /// <summary>
        /// For each of our skins, the distinct placeholder entries its renderers use, so a skin
        /// converts only the materials it needs.
        /// </summary>
        private static readonly Dictionary<SkinDef, List<Pending>> pendingBySkin = new Dictionary<SkinDef, List<Pending>>();
        /// <summary>
        /// Keyed by an "address:" string for addressable materials or by the Material object
        /// itself, so bodies sharing a source share one entry.
        /// </summary>
        private static readonly Dictionary<object, Pending> pendingBySource = new Dictionary<object, Pending>();
        /// <summary>
        /// Handles of source materials loaded during conversion; they are kept so the sources stay
        /// loaded while converted copies exist.
        /// </summary>
        private static readonly List<AsyncOperationHandle<Material>> heldMaterials = new List<AsyncOperationHandle<Material>>();
        /// <summary>
        /// Default skin params handles from PrepareSkins, released once the catalog init has
        /// finished.
        /// </summary>
        private static readonly List<AsyncOperationHandle<SkinDefParams>> paramHandles = new List<AsyncOperationHandle<SkinDefParams>>();
        /// <summary>
        /// Survivor names that got no skin, reported in the setup log and by DevStatus.
        /// </summary>
        private static readonly List<string> skipped = new List<string>();

        /// <summary>
        /// One source material and the placeholder that will hold its converted copy. The
        /// placeholder object never changes, so skins can reference it before conversion runs. It
        /// is filled from either direct or address, whichever GetPending keyed it by.
        /// </summary>
        private sealed class Pending
        {
            public Material placeholder;
            public AssetReferenceT<Material> address;
            public Material direct;
            public Material source;
            /// <summary>
            /// prepared stops the load and Begin from running twice when two skins share an entry;
            /// done marks a finished or failed conversion.
            /// </summary>
            public bool done, prepared;
            public EnderLook.Job job;
            /// <summary>
            /// Textures EnderLook made for this placeholder; Complete destroys them before each
            /// rebuild.
            /// </summary>
            public readonly List<Texture2D> generated = new List<Texture2D>();
        }

        /// <summary>
        /// Per-survivor state between StartJob and BuildSkin; the params handle may still be
        /// loading in between.
        /// </summary>
        private sealed class Job
        {
            public SurvivorDef survivor;
            public GameObject model;
            public ModelSkinController controller;
            public SkinDef defaultSkin;
            public SkinDefParams defaultParams;
            public AsyncOperationHandle<SkinDefParams> paramsHandle;
        }

        public const string UnlockableName = "Skins.TheEnd.EnderDragon";
        public const string NameToken = "THEEND_SKIN_ENDERDRAGON_NAME";
        public const string UnlockNameToken = "THEEND_SKIN_ENDERDRAGON_UNLOCK_NAME";
        public const string UnlockDescToken = "THEEND_SKIN_ENDERDRAGON_UNLOCK_DESC";

        public static UnlockableDef unlockable;
        public static Sprite icon;

        private static bool initialized;
        private static bool prepared;
        private static int converted, failed;
        private static Texture2D fxRamp;
        private static GameObject display;

        /// <summary>
        /// Runs once; the flag makes repeated calls a no-op.
        /// </summary>
        public static void Init()
        {
            if (initialized) return;
            initialized = true;
            icon = EnderIcon.Create();
            // Starts EnderPaint's warm-up now so it overlaps with loading.
            EnderPaint.PrewarmAsync();

            unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockable.cachedName = UnlockableName;
            unlockable.nameToken = NameToken;
            unlockable.achievementIcon = icon;
            // The unlock strings are built when called, so they pick up the language active at
            // that time rather than at Init.
            unlockable.getHowToUnlockString = delegate () { return Language.GetStringFormatted("UNLOCK_VIA_ACHIEVEMENT_FORMAT", Language.GetString(UnlockNameToken), Language.GetString(UnlockDescToken)); };
            unlockable.getUnlockedString = delegate () { return Language.GetStringFormatted("UNLOCKED_FORMAT", Language.GetString(UnlockNameToken), Language.GetString(UnlockDescToken)); };
            ContentAddition.AddUnlockableDef(unlockable);

            // Display strings for the skin and its unlock.
            LanguageAPI.Add(NameToken, "Ender Dragon");
            LanguageAPI.Add(UnlockNameToken, "Free the End");
            LanguageAPI.Add(UnlockDescToken, "Defeat the Ender Dragon and leave The End through its exit portal.");

            // Both hooks go through MonoMod, so they only take effect if Init runs before
            // SkinCatalog.Init.
            On.RoR2.SkinCatalog.Init += SkinCatalog_Init;
            On.RoR2.SkinDef.ApplyAsync += SkinDef_ApplyAsync;
        }

        // Grants the skin to every participating player (server only).
        public static void GrantUnlock()
        {
            // Only the server grants; the call also needs a run in progress and a registered
            // unlockable.
            if (!NetworkServer.active || !Run.instance || !unlockable) return;
            Run.instance.GrantUnlockToAllParticipatingPlayers(unlockable);
        }

        // ---- setup
        private static IEnumerator SkinCatalog_Init(On.RoR2.SkinCatalog.orig_Init orig)
        {
            // Setup runs on the first catalog init only, and before the original, so the new
            // SkinDefs are already on the controllers when the original init runs.
            if (!prepared)
            {
                prepared = true;
                IEnumerator prep = null;
                // C# forbids yield return inside a try that has a catch, so each MoveNext is
                // wrapped on its own and a throw ends setup without breaking catalog init.
                try { prep = PrepareSkins(); }
                catch (Exception e) { Log("Ender Dragon skins: setup failed: " + e); }
                while (prep != null)
                {
                    bool next;
                    try { next = prep.MoveNext(); }
                    catch (Exception e) { Log("Ender Dragon skins: setup failed: " + e); break; }
                    if (!next) break;
                    yield return null;
                }
            }
            // The original init's enumerator is stepped by hand and each of its values is passed
            // through, so its waits still happen.
            var origInit = orig();
            while (origInit != null && origInit.MoveNext()) yield return origInit.Current;
            // Once the catalog is initialized the params loader handles are released
            // (the SkinDefs keep their materials).
            foreach (var handle in paramHandles)
                try { if (handle.IsValid() && handle.IsDone) Addressables.Release(handle); }
                catch { }
            paramHandles.Clear();
        }

        /// <summary>
        /// Skins not built here go straight to the original. For our skins the original call is
        /// wrapped in a lambda, so it starts only after the materials are converted.
        /// </summary>
        private static IEnumerator SkinDef_ApplyAsync(On.RoR2.SkinDef.orig_ApplyAsync orig, SkinDef self,
            GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials,
            List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType)
        {
            if (!self || !ourSkins.Contains(self))
                return orig(self, modelObject, loadedMaterials, loadedMeshes, unloadType);
            return ConvertApplyAura(self, () => orig(self, modelObject, loadedMaterials, loadedMeshes, unloadType), modelObject);
        }

        /// <summary>
        /// Three phases in order: convert this skin's pending materials, apply the skin, attach the
        /// aura. A failed conversion is logged and the skin is still applied with whatever the
        /// placeholders hold.
        /// </summary>
        private static IEnumerator ConvertApplyAura(SkinDef skin, Func<IEnumerator> applyFn, GameObject modelObject)
        {
            IEnumerator conv = null;
            // The same step-by-step guard as in setup: an exception while converting ends
            // conversion but not the apply.
            try { conv = EnsureMaterials(skin); }
            catch (Exception e) { Log("Ender Dragon skins: material conversion failed for " + skin.name + ": " + e); }
            while (conv != null)
            {
                bool next;
                try { next = conv.MoveNext(); }
                catch (Exception e) { Log("Ender Dragon skins: material conversion failed for " + skin.name + ": " + e); break; }
                if (!next) break;
                yield return null;
            }
            var apply = applyFn();
            while (apply.MoveNext()) yield return apply.Current;
            // Runs after the apply, so the aura sees the model wearing the new skin.
            try { EnderAura.Attach(modelObject); }
            catch (Exception e) { Log("Ender Dragon skins: aura failed on " + (modelObject ? modelObject.name : "null") + ": " + e); }
        }

        // ---- per-survivor setup (one-time). Runs over every survivor in the content catalog;
        //      default skin params are loaded first (up to 20 s), then BuildSkin runs per survivor.
        private static IEnumerator PrepareSkins()
        {
            // The seen set keeps two survivors that share one model controller from getting two
            // skins.
            var jobs = new List<Job>();
            var seen = new HashSet<ModelSkinController>();
            foreach (SurvivorDef sd in ContentManager.survivorDefs ?? Array.Empty<SurvivorDef>())
            {
                try
                {
                    Job job = StartJob(sd, seen);
                    if (job != null) jobs.Add(job);
                }
                catch (Exception e) { Skip(sd ? sd.cachedName : "null", e.ToString()); }
            }

            // Uses real time, so a paused or slowed game clock does not stretch the 20 s wait.
            float deadline = Time.realtimeSinceStartup + 20f;
            // The loop waits only on handles still loading; jobs that had params directly, or had
            // no valid address, count as ready.
            while (jobs.Any(j => j.paramsHandle.IsValid() && !j.paramsHandle.IsDone) && Time.realtimeSinceStartup < deadline)
                yield return null;

            int added = 0;
            foreach (Job job in jobs)
            {
                // Each survivor is wrapped on its own, so one failure skips only that survivor.
                try { if (BuildSkin(job)) added++; }
                catch (Exception e) { Skip(job.survivor.cachedName, e.ToString()); }
                // Each valid handle is kept for release after catalog init, whether or not its
                // skin was built.
                if (job.paramsHandle.IsValid()) paramHandles.Add(job.paramsHandle);
            }
            TheEndPlugin.log?.LogInfo("Ender Dragon skins: added to " + added + " survivors"
                + (skipped.Count > 0 ? ", skipped " + string.Join(", ", skipped) : ""));
        }

        private static Job StartJob(SurvivorDef sd, HashSet<ModelSkinController> seen)
        {
            // Survivors without a body prefab are dropped silently, without a skip entry.
            if (!sd || !sd.bodyPrefab) return null;
            string name = sd.cachedName;
            ModelLocator ml = sd.bodyPrefab.GetComponent<ModelLocator>();
            Transform model = ml ? ml.modelTransform : null;
            if (!model) { Skip(name, "no model"); return null; }
            ModelSkinController msc = model.GetComponent<ModelSkinController>();
            // Slot 0 is taken as the default skin, so it must exist and be non-null.
            if (!msc || msc.skins == null || msc.skins.Length == 0 || !msc.skins[0]) { Skip(name, "no ModelSkinController/default skin"); return null; }
            if (!seen.Add(msc)) return null;
            // If the controller already holds one of our skins, no second skin is built.
            if (msc.skins.Any(s => s && ourSkins.Contains(s))) return null;
            var job = new Job { survivor = sd, model = model.gameObject, controller = msc, defaultSkin = msc.skins[0] };
            // Returns the params address and the params already loaded; the loaded ones win, and
            // otherwise the address starts an async load that PrepareSkins waits on.
            var skinParams = job.defaultSkin.GetSkinParams();
            var paramAddr = skinParams.Item1;
            SkinDefParams dp = skinParams.Item2;
            if (dp) job.defaultParams = dp;
            else if (paramAddr != null && paramAddr.RuntimeKeyIsValid()) job.paramsHandle = Addressables.LoadAssetAsync<SkinDefParams>(paramAddr.RuntimeKey);
            return job;
        }

        // rendererInfos from the default skin's (params), our pending materials as defaults,
        // lightReplacements recolored. The root is the default skin's, so the body's child paths
        // still resolve. Returns false on any failure (logged).
        private static bool BuildSkin(Job job)
        {
            string name = job.survivor.cachedName;
            SkinDef d = job.defaultSkin;
            // Falls back to the model object when the default skin has no root, so the IsChildOf
            // checks below still have a root to test against.
            GameObject root = d.rootObject ? d.rootObject : job.model;

            SkinDefParams dp = job.defaultParams;
            // A params load that did not finish by the deadline skips the survivor. A failed load
            // falls through to the skin's own renderer infos.
            if (!dp && job.paramsHandle.IsValid())
            {
                if (!job.paramsHandle.IsDone) { Skip(name, "default skin params did not load in time"); return false; }
                if (job.paramsHandle.Status == AsyncOperationStatus.Succeeded) dp = job.paramsHandle.Result;
            }
            // Renderer source, in order: the loaded params, then the default skin's own
            // rendererInfos, then the CharacterModel's baseRendererInfos.
            CharacterModel.RendererInfo[] srcRenderers;
            CharacterModel.LightInfo[] lights = Array.Empty<CharacterModel.LightInfo>();
            if (dp)
            {
                srcRenderers = dp.rendererInfos;
                lights = dp.lightReplacements ?? lights;
            }
            else srcRenderers = d.rendererInfos;
            if (srcRenderers == null || srcRenderers.Length == 0)
            {
                CharacterModel cm0 = job.model.GetComponent<CharacterModel>();
                if (cm0) srcRenderers = cm0.baseRendererInfos;
            }
            if (srcRenderers == null || srcRenderers.Length == 0) { Skip(name, "no renderers"); return false; }

            var renderers = new List<CharacterModel.RendererInfo>();
            var used = new List<Pending>();
            foreach (CharacterModel.RendererInfo srcRI in srcRenderers)
            {
                // Renderers outside the skin root are dropped; if none are left, the survivor is
                // skipped below.
                if (!srcRI.renderer || !srcRI.renderer.transform.IsChildOf(root.transform)) continue;
                Pending pend = GetPending(srcRI);
                if (pend == null) continue;
                var ri = srcRI;
                // The renderer gets the shared placeholder as its material. The placeholder is
                // converted in place later, so this reference stays valid.
                ri.defaultMaterial = pend.placeholder;
                ri.defaultMaterialAddress = new AssetReferenceT<Material>("");
                renderers.Add(ri);
                // Several renderers can share one source material; used keeps each entry once for
                // EnsureMaterials.
                if (!used.Contains(pend)) used.Add(pend);
            }
            if (renderers.Count == 0) { Skip(name, "no renderer materials"); return false; }

            var lightList = new List<CharacterModel.LightInfo>();
            foreach (CharacterModel.LightInfo srcLI in lights)
            {
                // Lights keep their other settings and take only the purple LightColor.
                if (!srcLI.light || !srcLI.light.transform.IsChildOf(root.transform)) continue;
                var li = srcLI;
                li.defaultColor = LightColor;
                lightList.Add(li);
            }

            string bodyName = job.survivor.bodyPrefab.name;
            var parms = ScriptableObject.CreateInstance<SkinDefParams>();
            parms.name = "skin" + bodyName + "EnderDragon_params";
            parms.rendererInfos = renderers.ToArray();
            parms.lightReplacements = lightList.ToArray();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + bodyName + "EnderDragon";
            skin.nameToken = NameToken;
            skin.icon = icon;
            skin.unlockableDef = unlockable;
            skin.rootObject = root;
            skin.baseSkins = new SkinDef[] { d };
            // Ready params plus an empty address.
            skin.skinDefParams = parms;
            skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("");
            ourSkins.Add(skin);
            // Registers the distinct placeholders this skin needs; EnsureMaterials looks them up
            // on first apply.
            pendingBySkin[skin] = used;

            // cur is the array before the append, so the display length check compares against the
            // body's original skin count.
            SkinDef[] cur = job.controller.skins;
            job.controller.skins = Append(cur, skin);
            // Lobby/select preview: the display prefab's skin controllers get the skin too, but only
            // where their skin arrays match the body's in length.
            try
            {
                if (job.survivor.displayPrefab)
                    foreach (ModelSkinController dmsc in job.survivor.displayPrefab.GetComponentsInChildren<ModelSkinController>(true))
                    {
                        // Skips the body's own controller, a missing skin array and controllers
                        // that already have this skin.
                        if (dmsc == job.controller || dmsc.skins == null || dmsc.skins.Contains(skin)) continue;
                        if (dmsc.skins.Length == cur.Length) dmsc.skins = Append(dmsc.skins, skin);
                        else Log(string.Format("Ender Dragon skins: {0} display has {1} skins, body has {2}; lobby preview skipped",
                            name, dmsc.skins.Length, cur.Length));
                    }
            }
            catch (Exception e) { Log("Ender Dragon skins: " + name + " lobby display not patched: " + e); }
            return true;
        }

        /// <summary>
        /// Builds a new array one longer, so the caller's array is left unchanged. Example: a
        /// 3-skin array gives a 4-skin array with the new skin at index 3.
        /// </summary>
        private static SkinDef[] Append(SkinDef[] skins, SkinDef skin)
        {
            var arr = new SkinDef[skins.Length + 1];
            Array.Copy(skins, arr, skins.Length);
            arr[skins.Length] = skin;
            return arr;
        }

        // One placeholder per source material across all survivors: bodies sharing a base material
        // share it, and each material converts once.
        private static Pending GetPending(CharacterModel.RendererInfo ri)
        {
            object key;
            AssetReferenceT<Material> address = ri.defaultMaterialAddress;
            // An address wins over a direct material. The address is used even when the renderer
            // also has a loaded default material.
            if (address != null && address.RuntimeKeyIsValid()) key = "address:" + address.RuntimeKey;
            else if (ri.defaultMaterial) key = ri.defaultMaterial;
            else return null;
            Pending pend;
            if (pendingBySource.TryGetValue(key, out pend)) return pend;
            // Named after the loaded material if there is one, else after the address key.
            pend = new Pending { placeholder = NewPlaceholder(ri.defaultMaterial ? ri.defaultMaterial.name : address.RuntimeKey.ToString()) };
            pendingBySource[key] = pend;
            // Only an entry keyed by a Material gets direct; an address key makes EnsureMaterials
            // load the source by address instead.
            if (key is Material direct) pend.direct = direct;
            else pend.address = address;
            return pend;
        }

        /// <summary>
        /// A dark, dithered HGStandard material with the rim look, shown until conversion
        /// overwrites it. DontUnloadUnusedAsset stops an unused-asset sweep from unloading it while
        /// skins still reference it.
        /// </summary>
        private static Material NewPlaceholder(string sourceName)
        {
            var m = new Material(Assets.HGStandard);
            m.name = sourceName + "_EnderDragon";
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.SetColor("_Color", new Color(0.13f, 0.12f, 0.16f));
            m.SetColor("_EmColor", Color.black);
            m.EnableKeyword("DITHER");
            m.SetFloat("_DitherOn", 1f);
            EnderLook.ApplyRim(m);
            return m;
        }

        // ---- material conversion (prepared jobs, then main-thread assembly)
        private static IEnumerator EnsureMaterials(SkinDef skin)
        {
            List<Pending> mine;
            // Skins not built here have no entry, so the method ends at once.
            if (!pendingBySkin.TryGetValue(skin, out mine)) yield break;
            var sw = Stopwatch.StartNew();
            var list = new List<Pending>();
            // Works on a snapshot of the unfinished entries; entries already done by an earlier
            // apply or another skin are left alone.
            foreach (Pending p in mine) if (!p.done) list.Add(p);
            foreach (Pending p in list)
            {
                if (p.prepared) continue;
                p.prepared = true;
                try
                {
                    Material src = p.direct;
                    if (!src)
                    {
                        // The address load blocks with WaitForCompletion. A missing material marks
                        // the entry done and failed, and releases its handle.
                        AsyncOperationHandle<Material> h = Addressables.LoadAssetAsync<Material>(p.address.RuntimeKey);
                        src = h.WaitForCompletion();
                        if (!src) { failed++; p.done = true; Log("Ender Dragon skins: could not load material " + p.address.RuntimeKey + " for " + skin.name); if (h.IsValid()) Addressables.Release(h); continue; }
                        heldMaterials.Add(h); // the loaded source material stays referenced
                    }
                    p.source = src;
                    // Begins the EnderLook job; the job can run while this coroutine yields
                    // frames.
                    p.job = Prepare(p);
                }
                catch (Exception e) { failed++; p.done = true; Log("Ender Dragon skins: material " + (p.address != null ? p.address.RuntimeKey : p.direct) + " failed: " + e); }
            }
            if (list.Count == 0) yield break;
            long mainMs = sw.ElapsedMilliseconds;
            while (list.Exists(p => !p.done && p.job != null && !p.job.IsDone)) yield return null;
            // mainMs counts the time before and after the wait, not the wait itself, so the log
            // shows the main-thread cost apart from the total.
            long t0 = sw.ElapsedMilliseconds;
            int done = 0;
            foreach (Pending p in list)
            {
                if (p.done) continue;
                // Done is set before Complete, so a throwing conversion is not retried.
                p.done = true;
                EnderLook.Job job = p.job; p.job = null;
                try { Complete(p, job); done++; }
                catch (Exception e) { failed++; Log("Ender Dragon skins: material " + (p.source ? p.source.name : "?") + " failed: " + e); }
            }
            mainMs += sw.ElapsedMilliseconds - t0;
            if (done > 0) TheEndPlugin.log?.LogInfo(string.Format("Ender Dragon skins: built {0} materials for {1} in {2} ms ({3} ms on the main thread)", done, skin.name, sw.ElapsedMilliseconds, mainMs));
        }

        private static EnderLook.Job Prepare(Pending p)
        {
            Material src = p.source;
            // Only HGStandard sources get an EnderLook job; any other shader returns null, and
            // Complete copies it and may tint its cloud remap.
            if (!src.shader || src.shader.name != EnderLook.HGStandardName) return null; // handled in Complete
            return EnderLook.Begin(src);
        }

        // single-frame tools/toggle: prepare and assemble in one go
        private static void Convert(Pending p) { Complete(p, Prepare(p)); }

        /// <summary>
        /// Turns the placeholder into a copy of its source: shader, properties, keywords, render
        /// queue, GI flags and instancing. It then lets EnderLook finish the job on it, or tints a
        /// remap ramp. Because the placeholder is changed in place, every skin and renderer that
        /// holds it sees the result.
        /// </summary>
        private static void Complete(Pending p, EnderLook.Job job)
        {
            Material placeholder = p.placeholder, src = p.source;
            // Textures from an earlier conversion are destroyed first; only a reconvert has any.
            foreach (Texture2D t in p.generated) if (t) Object.Destroy(t);
            p.generated.Clear();
            if (src.shader) placeholder.shader = src.shader;
            placeholder.CopyPropertiesFromMaterial(src);
            placeholder.shaderKeywords = src.shaderKeywords;
            placeholder.renderQueue = src.renderQueue;
            placeholder.globalIlluminationFlags = src.globalIlluminationFlags;
            placeholder.enableInstancing = src.enableInstancing;
            placeholder.name = src.name + "_EnderDragon";
            if (job != null) EnderLook.Finish(job, placeholder, p.generated);
            else if (placeholder.HasProperty("_RemapTex")) TintCloudRemap(placeholder);
            converted++;
        }

        // ---- VFX: tinted cloud ramps
        private const bool TintFx = true;

        private static void TintCloudRemap(Material m)
        {
            // Swaps the source's ramp for the shared purple ramp, and lifts the tint toward pale
            // violet while keeping its alpha.
            m.SetTexture("_RemapTex", FxRamp);
            if (m.HasProperty("_TintColor"))
            {
                Color tc = m.GetColor("_TintColor");
                m.SetColor("_TintColor", new Color(1f, 0.9f, 1f, tc.a));
            }
        }

        /// <summary>
        /// Built on first use and cached; DontUnloadUnusedAsset keeps the single instance alive.
        /// </summary>
        private static Texture2D FxRamp
        {
            get
            {
                if (fxRamp) return fxRamp;
                var t = new Texture2D(256, 8, TextureFormat.RGBA32, false);
                t.name = "texEnderDragonFxRamp";
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var px = new Color[256 * 8];
                // The ramp runs from transparent black to half-strength purple over the first 40%,
                // to full purple by 80%, then to pale violet. Example: x = 51 gives v = 0.2, half
                // way to half purple, with alpha 0.3.
                for (int x = 0; x < 256; x++)
                {
                    float v = x / 255f;
                    Color c;
                    if (v < 0.4f) c = Color.Lerp(new Color(0, 0, 0, 0), Purple * 0.5f, v / 0.4f);
                    else if (v < 0.8f) c = Color.Lerp(Purple * 0.5f, Purple, (v - 0.4f) / 0.4f);
                    else c = Color.Lerp(Purple, new Color(1f, 0.9f, 1f), (v - 0.8f) / 0.2f);
                    // Alpha reaches 1 once v is about 0.67 (x = 170) and stays there.
                    c.a = Mathf.Clamp01(v * 1.5f);
                    // All 8 rows get the same color, so only the horizontal coordinate matters.
                    for (int row = 0; row < 8; row++) px[row * 256 + x] = c;
                }
                t.SetPixels(px);
                t.Apply(false, false);
                return fxRamp = t;
            }
        }

        // ---- misc
        private static void Skip(string survivor, string reason) { skipped.Add(survivor); Log("Ender Dragon skins: skipping " + survivor + ": " + reason); }
        /// <summary>
        /// Falls back to Unity's log when the plugin logger is not yet set.
        /// </summary>
        private static void Log(string msg) { if (TheEndPlugin.log != null) TheEndPlugin.log.LogWarning(msg); else UnityEngine.Debug.LogWarning(msg); }

        // ---- runtime commands (see class comment)
        private static CharacterBody LocalBody() { return LocalUserManager.GetFirstLocalUser()?.cachedBody; }

        /// <summary>
        /// Walks local user, body, model transform and skin controller; the first missing link sets
        /// error and returns null.
        /// </summary>
        private static ModelSkinController LocalSkinController(out string error)
        {
            error = null;
            CharacterBody body = LocalBody();
            if (!body) { error = "no local player body"; return null; }
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model) { error = "no model on " + body.name; return null; }
            ModelSkinController msc = model.GetComponent<ModelSkinController>();
            if (!msc || msc.skins == null) { error = "no ModelSkinController on " + model.name; return null; }
            return msc;
        }

        public static string DevStatus()
        {
            // pending counts entries not yet converted, across all skins.
            return string.Format("skins={0} unlockable={1} ", ourSkins.Count, unlockable ? unlockable.index.ToString() : "null")
                + string.Format("materials converted={0} failed={1} pending={2}", converted, failed, pendingBySource.Values.Count(p => !p.done))
                + (skipped.Count > 0 ? " skipped=[" + string.Join(", ", skipped) + "]" : "");
        }

        public static string DevApply()
        {
            try
            {
                string error;
                ModelSkinController msc = LocalSkinController(out error);
                if (!msc) return error;
                // Finds the first of our skins on the controller; returns -1 when none was added
                // to this body.
                int target = Array.FindIndex(msc.skins, s => s && ourSkins.Contains(s));
                if (target < 0) return "no Ender Dragon skin on " + msc.name + " (" + DevStatus() + ")";
                // If our skin is already the current one, the default skin is applied first.
                msc.StartCoroutine(Reapply(msc, target, msc.currentSkinIndex == target));
                return string.Format("applying {0} (skin {1} of {2}) to {3}", msc.skins[target].name, target, msc.skins.Length, msc.name);
            }
            catch (Exception e) { return "DevApply failed: " + e; }
        }

        public static string DevApplyDefault()
        {
            string error;
            ModelSkinController msc = LocalSkinController(out error);
            if (!msc) return error;
            // Applies slot 0 with the Preload unload type, like the other apply commands.
            msc.StartCoroutine(msc.ApplySkinAsync(0, AsyncReferenceHandleUnloadType.Preload));
            return "applying default skin to " + msc.name;
        }

        // skin 0 first when requested, then the given skin
        private static IEnumerator Reapply(ModelSkinController msc, int idx, bool viaDefault)
        {
            // Each apply is yielded in turn, so the chosen skin starts only after skin 0 has
            // finished.
            if (viaDefault) yield return msc.ApplySkinAsync(0, AsyncReferenceHandleUnloadType.Preload);
            yield return msc.ApplySkinAsync(idx, AsyncReferenceHandleUnloadType.Preload);
        }

        public static string DevBecome(string bodyName)
        {
            CharacterMaster master = LocalUserManager.GetFirstLocalUser()?.cachedMasterController?.master;
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!master || !prefab) return "no master or body prefab " + bodyName;
            CharacterBody body = master.GetBody();
            // Respawns at the old body's feet and facing; with no body, the world origin is used.
            Vector3 pos = body ? body.footPosition : Vector3.zero;
            Quaternion rot = body ? body.transform.rotation : Quaternion.identity;
            master.bodyPrefab = prefab;
            CharacterBody respawned = master.Respawn(pos, rot, false);
            return "respawned as " + (respawned ? respawned.name : "null");
        }

        public static string DevJump(string arg)
        {
            CharacterBody body = LocalBody();
            if (!body || !body.characterMotor) return "no motor";
            body.characterMotor.Motor.ForceUnground(0.1f);
            // FloatArg reads the argument at index 1 of this two-slot array; a missing or empty argument
            // gives 18.
            body.characterMotor.velocity = new Vector3(0f, FloatArg(new[] { "", arg ?? "" }, 1, 18f), 0f);
            return "jump";
        }

        public static string DevAuraInfo()
        {
            CharacterBody body = LocalBody();
            Transform m = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            string mine;
            // Shows the aura info for the local model if it has any, then every entry the aura
            // recorded.
            return (m && EnderAura.Info.TryGetValue(m.name, out mine) ? m.name + ": " + mine : "none for local model")
                + " | all: " + string.Join("; ", EnderAura.Info.Select(kv => kv.Key + " " + kv.Value));
        }

        public static string DevDisplay(string arg)
        {
            // Argument form is Body or Body,index; with no index, the first of our skins is
            // picked.
            string[] a = arg.Split(',');
            string bodyName = a[0].Trim();
            int idx = a.Length > 1 ? int.Parse(a[1].Trim()) : -1;
            // Only one display copy exists at a time; the previous one is destroyed first.
            if (display) Object.Destroy(display);
            CharacterBody body = LocalBody();
            SurvivorDef sd = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab(bodyName));
            if (!body || !sd || !sd.displayPrefab) return "no body or display prefab for " + bodyName;
            // Places the copy 4 units ahead on the horizontal plane, turned to face the player.
            Vector3 fwd = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
            display = Object.Instantiate(sd.displayPrefab, body.footPosition + fwd * 4f, Quaternion.LookRotation(-fwd));
            ModelSkinController msc = display.GetComponentInChildren<ModelSkinController>();
            if (!msc) return "display has no ModelSkinController";
            int target = idx >= 0 ? idx : Array.FindIndex(msc.skins, s => s && ourSkins.Contains(s));
            // An explicit index is checked against the display controller, whose skin count can
            // differ from the body's.
            if (target < 0 || target >= msc.skins.Length) return "display has no such skin (" + msc.skins.Length + " skins)";
            msc.StartCoroutine(msc.ApplySkinAsync(target, AsyncReferenceHandleUnloadType.Preload));
            return string.Format("display {0}: applying skin {1} of {2} on {3}", display.name, target, msc.skins.Length, msc.name);
        }

        public static string DevQuiet()
        {
            int directors = 0, killed = 0;
            // Loops over copies of the instance lists, so disabling and killing do not change the
            // list being looped over.
            foreach (CombatDirector cd in CombatDirector.instancesList.ToList()) { cd.enabled = false; directors++; }
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList.ToList())
                if (b && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent && b.healthComponent.alive)
                { b.healthComponent.Suicide(); killed++; }
            return string.Format("directors off={0} killed={1}", directors, killed);
        }

        // ---- live look tuning (see EnderLook.Tune for the grammar)
        public static string DevTune(string args)
        {
            return EnderLook.Tune(args, typeof(EnderPaint), typeof(EnderLook), typeof(EnderAura)) + "; " + DevReconvert();
        }

        public static string DevMatTune(string arg) // <surfaceMaterialName>:Field=v;Field=v
        {
            // The material name must come before a non-empty colon. Example: "matA:Foo=2;Bar=0.5"
            // sets two fields on matA's entry.
            int c = arg.IndexOf(':');
            if (c <= 0) return "usage: matName:Field=value;Field=value";
            string mat = arg.Substring(0, c);
            EnderPaint.MatTune t;
            // The entry is created the first time a material name is tuned.
            if (!EnderPaint.PerMaterial.TryGetValue(mat, out t)) EnderPaint.PerMaterial[mat] = t = new EnderPaint.MatTune();
            var done = new List<string>();
            foreach (string pair in arg.Substring(c + 1).Split(';'))
            {
                string[] kv = pair.Split('=');
                // Pairs without exactly one "=" are skipped without notice; unknown field names
                // are reported in the result.
                if (kv.Length != 2) continue;
                var f = typeof(EnderPaint.MatTune).GetField(kv[0].Trim());
                if (f == null) { done.Add("unknown " + kv[0]); continue; }
                // Int fields are parsed as ints; every other field is parsed as a float in the
                // invariant culture, so "0.5" works in every locale.
                if (f.FieldType == typeof(int)) f.SetValue(t, int.Parse(kv[1].Trim()));
                else f.SetValue(t, float.Parse(kv[1].Trim(), CultureInfo.InvariantCulture));
                done.Add(kv[0].Trim() + "=" + kv[1].Trim());
            }
            return mat + ": " + string.Join(", ", done) + " -> " + t + "; " + DevReconvert();
        }

        public static string DevMatTunes()
        {
            return string.Join(" | ", EnderPaint.PerMaterial.Select(kv => kv.Key + " " + kv.Value));
        }

        public static string DevApplySkin(string arg)
        {
            string error;
            ModelSkinController msc = LocalSkinController(out error);
            if (!msc) return error;
            int target = int.Parse(arg.Trim());
            if (target < 0 || target >= msc.skins.Length) return msc.name + " has " + msc.skins.Length + " skins";
            // Our skin is routed to DevApply, which also handles re-applying it over itself.
            if (msc.skins[target] && ourSkins.Contains(msc.skins[target])) return "that is the Ender Dragon skin: use DevApply";
            msc.StartCoroutine(msc.ApplySkinAsync(target, AsyncReferenceHandleUnloadType.Preload));
            return string.Format("applying skin {0} ({1}, {2}) of {3} to {4}", target, msc.skins[target] ? msc.skins[target].name : "null", Language.GetString(msc.skins[target] ? msc.skins[target].nameToken : ""), msc.skins.Length, msc.name);
        }

        public static string DevRendererMats()
        {
            CharacterBody body = LocalBody();
            Transform m = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            CharacterModel cm = m ? m.GetComponent<CharacterModel>() : null;
            if (!cm) return "no CharacterModel";
            // Shows the material on each renderer now next to its default material, to check
            // whether a conversion reached the body.
            return cm.name + ": " + string.Join(" | ", cm.baseRendererInfos.Select(ri =>
                ri.renderer ? ri.renderer.name + "=" + (ri.renderer.sharedMaterial ? ri.renderer.sharedMaterial.name : "null")
                    + " (default " + (ri.defaultMaterial ? ri.defaultMaterial.name : "null") + ")" : "null"));
        }

        // ---- tooling: dump the local skin icons to pngs (blitted, so unreadable textures work too)
        public static string DevSkinIcons()
        {
            ModelSkinController msc = LocalSkinController(out string error);
            if (!msc) return error;
            int n = 0;
            for (int i = 0; i < msc.skins.Length; i++)
            {
                Sprite sp = msc.skins[i] ? msc.skins[i].icon : null;
                if (!sp || !sp.texture) continue;
                Rect r = sp.textureRect;
                int w = Mathf.Max(1, (int)r.width), h = Mathf.Max(1, (int)r.height);
                // The whole texture is blitted into a readable target, then only the sprite's rect
                // is read, so atlas sprites and textures that can't be read directly both work.
                RenderTexture rt = RenderTexture.GetTemporary(sp.texture.width, sp.texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(sp.texture, rt);
                RenderTexture prev = RenderTexture.active; RenderTexture.active = rt;
                Texture2D cut = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // The rect size is at least 1 pixel, so an empty rect still gives a valid texture.
                cut.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
                // The file name holds the controller name and slot index, e.g.
                // skinicon_<name>_2.png.
                File.WriteAllBytes(DevOut(string.Format("skinicon_{0}_{1}.png", msc.name, i)), cut.EncodeToPNG());
                Object.Destroy(cut);
                n++;
            }
            return "saved " + n + " skin icons";
        }

        public static string DevSkins()
        {
            ModelSkinController msc = LocalSkinController(out string error);
            if (!msc) return error;
            // Each entry: slot, asset name, display name, icon name and unlockable name, with null
            // slots shown as such.
            return string.Join(" | ", msc.skins.Select((s, i) =>
                s ? string.Format("{0}:{1} '{2}' icon={3} unlock={4}", i, s.name, Language.GetString(s.nameToken),
                    s.icon ? s.icon.name : "none", s.unlockableDef ? s.unlockableDef.cachedName : "-")
                    : string.Format("{0}:null", i)));
        }

        /// <summary>
        /// Reconverts only entries already converted whose source is loaded, in one frame each,
        /// then lets the aura pick up the new materials.
        /// </summary>
        public static string DevReconvert()
        {
            int n = 0;
            foreach (Pending p in pendingBySource.Values)
                if (p.done && p.source)
                {
                    try { Convert(p); n++; }
                    catch (Exception e) { Log("reconvert failed: " + e); }
                }
            EnderAura.RefreshMaterials();
            return "reconverted " + n;
        }

        // Renders only the model (moved to layer 31) to a 720x900 FOV-30 png; `d` uses the live
        // skin display copy.
        public static string DevRender(string arg)
        {
            // Argument form is file,yaw,zoom,bg,d, for example "shot,90,1.5,0.2"; missing values
            // give yaw 0, zoom 1 and background 0.30.
            string[] a = arg.Split(',');
            Transform root;
            if (a.Length > 4 && a[4] == "d")
                root = display ? display.GetComponentInChildren<CharacterModel>()?.transform : null;
            else
            {
                CharacterBody body = LocalBody();
                root = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            }
            if (!root) return "no model";
            float yaw = FloatArg(a, 1, 0f), zoom = FloatArg(a, 2, 1f), bg = FloatArg(a, 3, 0.30f);
            var saved = new List<(GameObject go, int layer)>();
            // Every child's layer is saved before it moves to layer 31, so the finally block can
            // restore it.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) { saved.Add((t.gameObject, t.gameObject.layer)); t.gameObject.layer = 31; }
            int mask = int.MinValue; // layer 31 only
            Bounds b = new Bounds(); bool any = false;
            // The bounds cover only enabled, non-particle renderers, so effects don't stretch the
            // framing.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
                if (r is ParticleSystemRenderer || !r.enabled) continue; else if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            // With nothing to frame, the layers are restored before returning.
            if (!any) { foreach (var kv in saved) kv.go.layer = kv.layer; return "no renderers"; }
            // A floor of 1 keeps a small or flat model from putting the camera too close.
            float height = Mathf.Max(b.size.y, 1f);
            Vector3 target = root.position + Vector3.up * (height * 0.5f);
            Vector3 viewDir = Vector3.ProjectOnPlane(root.forward, Vector3.up).normalized;
            viewDir = Quaternion.Euler(0f, yaw, 0f) * viewDir;
            // The 15° is half the 30° field of view. Example: height 2 and zoom 1 give 1.24 /
            // 0.268 ≈ 4.6 units; zoom 2 halves that.
            float dist = height * 0.62f / Mathf.Tan(15f * Mathf.Deg2Rad) / zoom;
            var go = new GameObject("EnderSkinDevCam");
            try
            {
                var cam = go.AddComponent<Camera>();
                // Lifts the camera by 12% of the height, then aims it at the model's middle, for a
                // slight downward view.
                cam.transform.position = target + viewDir * dist + Vector3.up * (height * 0.12f);
                cam.transform.LookAt(target);
                cam.fieldOfView = 30f; cam.cullingMask = mask;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // The background is a gray tinted a little toward blue: the blue channel is 10%
                // higher.
                cam.backgroundColor = new Color(bg, bg * 1.02f, bg * 1.10f, 1f);
                cam.renderingPath = RenderingPath.DeferredShading;
                cam.allowHDR = true;
                var rt = new RenderTexture(720, 900, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                var shot = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
                RenderTexture.active = null;
                File.WriteAllBytes(DevOut(a[0] + ".png"), shot.EncodeToPNG());
                cam.targetTexture = null; Object.Destroy(rt); Object.Destroy(shot);
            }
            finally { Object.Destroy(go); foreach (var kv in saved) if (kv.go) kv.go.layer = kv.layer; }
            return string.Format("rendered {0} ({1}, h={2:F2})", a[0], root.name, height);
        }

        public static string DevSaveIcon()
        {
            // Exports the generated icon at 128x128 through a blit, so the texture need not be
            // readable.
            if (!EnderIcon.texture) return "no icon";
            RenderTexture rt = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(EnderIcon.texture, rt);
            RenderTexture prev = RenderTexture.active; RenderTexture.active = rt;
            Texture2D cut = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            cut.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(DevOut("skin_icon.png"), cut.EncodeToPNG());
            Object.Destroy(cut);
            return "saved skin_icon.png";
        }

        // ---- which survivors got the skin, and which models have a Chest child
        public static string DevSurvivors()
        {
            var sb = new StringBuilder();
            foreach (SurvivorDef sd in ContentManager.survivorDefs ?? Array.Empty<SurvivorDef>())
            {
                if (!sd || !sd.bodyPrefab) continue;
                Transform model = sd.bodyPrefab.GetComponent<ModelLocator>()?.modelTransform;
                ModelSkinController msc = model ? model.GetComponent<ModelSkinController>() : null;
                ChildLocator cl = model ? model.GetComponent<ChildLocator>() : null;
                bool ours = msc && msc.skins != null && msc.skins.Any(s => s && ourSkins.Contains(s));
                // Each entry: body prefab, model name, whether our skin was added, and whether the
                // model has a Chest child.
                sb.Append(sd.bodyPrefab.name).Append('(').Append(model ? model.name : "-").Append(ours ? ",skin" : ",NO SKIN")
                  .Append(cl && cl.FindChild("Chest") ? ",chest" : ",nochest").Append(") ");
            }
            return sb.ToString();
        }

        // ---- tooling: dump every source material and its textures to a file
        public static string DevMaterials()
        {
            var sb = new StringBuilder();
            // Only entries whose source was loaded are listed, so materials not yet converted are
            // left out.
            foreach (Pending p in pendingBySource.Values)
            {
                Material m = p.source;
                if (!m) continue;
                Texture main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                Texture em = m.HasProperty("_EmTex") ? m.GetTexture("_EmTex") : null;
                sb.Append(m.name).Append(" | ").Append(m.shader ? m.shader.name : "?")
                    .Append(" | kw=").Append(string.Join(" ", m.shaderKeywords))
                    .Append(" | main=").Append(main ? string.Format("{0} {1}x{2} {3} mips={4}", main.name, main.width, main.height, main.filterMode, main.mipmapCount) : "-")
                    .Append(" | em=").Append(em ? string.Format("{0} {1}x{2}", em.name, em.width, em.height) : "-")
                    .Append(m.HasProperty("_EmColor") ? string.Format(" emc={0} emp={1:F2}", m.GetColor("_EmColor"), m.GetFloat("_EmPower")) : "")
                    .Append(m.HasProperty("_Color") ? string.Format(" col={0}", m.GetColor("_Color")) : "")
                    .Append(" -> kw=").Append(string.Join(" ", p.placeholder.shaderKeywords))
                    .AppendLine();
            }
            File.WriteAllText(DevOut("skin_materials.txt"), sb.ToString());
            return "wrote skin_materials.txt (" + pendingBySource.Count + " materials)";
        }

        // The render and icon tools write their files to BepInEx/devout.
        private static string DevOut(string file)
        {
            // Called before each write; creating a folder that already exists does nothing.
            string dir = Path.Combine(Paths.BepInExRootPath, "devout");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, file);
        }

        /// <summary>
        /// Returns the default when the index is past the array or the entry is empty. Example:
        /// FloatArg(["shot","45"], 2, 1f) gives 1, and index 1 gives 45.
        /// </summary>
        private static float FloatArg(string[] a, int i, float def)
        {
            return a.Length > i && a[i].Length > 0 ? float.Parse(a[i], CultureInfo.InvariantCulture) : def;
        }
    }
}

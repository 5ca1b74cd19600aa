/*
 * Builds a cosmetic effect on a character model object and drives it every frame: a box of rising
 * pixel motes around the body and a pair of procedural wings fixed to the chest bone. Attach is
 * the entry point. It creates the shared materials and textures if needed, works out facing, body
 * height and a chest anchor, and records a placement profile in Info. It then creates an aura
 * child carrying an EnderAura component, adds particles, and adds wings when a chest is found.
 * Each instance's LateUpdate then switches emission on and off with the body's life and visibility
 * and swings the wings. The public static fields are tunables shared by all instances;
 * RefreshMaterials pushes the colour and glow ones onto the shared materials.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using EntityStates;

namespace TheEndMod.Skins
{
    /// <summary>
    /// One instance lives on each aura object made by Attach and holds only its own particle system
    /// and wing transforms; materials and textures are static and shared by every instance.
    /// </summary>
    internal sealed class EnderAura : MonoBehaviour
    {
        /// <summary>
        /// Wings and Particles are read only inside Attach, so changing them affects models
        /// attached afterwards, not auras that already exist.
        /// </summary>
        public static bool Wings = true;
        public static bool Particles = true;
        /// <summary>
        /// AddParticles multiplies ParticleRate by the square root of height/1.8, so a 3.6-high
        /// body emits about 16 × 1.41 ≈ 22.6 motes per second; ParticleRatePerMetre is applied
        /// unscaled.
        /// </summary>
        public static float ParticleRate = 16f;
        public static float ParticleRatePerMetre = 2.5f;
        /// <summary>
        /// Start size ranges from ParticleSize to 1.9 times it, both multiplied by height/1.8;
        /// ParticleBoost is written to the particle material's _Boost.
        /// </summary>
        public static float ParticleSize = 0.045f;
        public static float ParticleBoost = 1.6f;
        /// <summary>
        /// Default (back, up, scale) fit used by AddWings when no WingFit key matches, each
        /// multiplied by body height: at height 1.8 the wings sit 0.18 back and 0.072 up from the
        /// chest at scale 1.62.
        /// </summary>
        public static float WingBack = 0.10f;
        public static float WingUp = 0.04f;
        public static float WingScale = 0.90f;
        /// <summary>
        /// Sideways offset of each wing from the wings root, in wings-root units: positive for the
        /// right wing, negated for the left.
        /// </summary>
        public static float WingShoulder = 0.04f;
        /// <summary>
        /// Flap amplitudes in degrees that flapAmp moves toward: IdleFlap on the ground, AirFlap
        /// while airborne and alive.
        /// </summary>
        public static float IdleFlap = 4f;
        public static float AirFlap = 26f;
        // Wing tints and glow, pushed onto the wing materials by RefreshMaterials.
        public static Color WingBoneTint = new Color(0.32f, 0.30f, 0.36f);
        public static Color WingMembraneTint = new Color(0.85f, 0.50f, 0.68f);
        public static Color WingGlow = new Color(1f, 0.2f, 0.85f);
        /// <summary>
        /// The glow values go to each wing material's _EmPower; WingRimBoost multiplies
        /// EnderLook.RimBoost to give _FresnelBoost.
        /// </summary>
        public static float WingBoneGlow = 0.15f;
        public static float WingMembraneGlow = 0.55f;
        public static float WingRimBoost = 0.8f;
        // Per-model override to the default wing placement, keyed by the start of the model
        // object name: (back, up, scale) in units of body height. A zero scale means no wings.
        public static readonly System.Collections.Generic.Dictionary<string, Vector3> WingFit =
            new System.Collections.Generic.Dictionary<string, Vector3>
            {
                { "mdlToolbot",      new Vector3(0.22f, 0.12f, 1.40f) },
                { "mdlEngi",         new Vector3(0.27f, 0.12f, 1.25f) },
                { "mdlDrifter",      new Vector3(0.42f, 0.32f, 1.50f) },
                                     // TreeBot: no wings
                { "mdlTreebot",      Vector3.zero },
            };

        // Model name -> measured placement profile.
        public static readonly Dictionary<string, string> Info = new Dictionary<string, string>();

        /// <summary>
        /// ChildLocator names are tried in this order and the first one found wins.
        /// </summary>
        private static readonly string[] AnchorNames = { "Chest", "UpperChest", "Spine3", "Torso" };
        /// <summary>
        /// Fallback bone names, compared case-insensitively with every transform under the model;
        /// the outer loop runs over this list, so list order sets priority, not hierarchy order.
        /// </summary>
        private static readonly string[] BoneNames = { "chest", "upperchest", "spine_03", "spine3", "spine.003", "spine2", "torso" };

        // Wing outline points for the right wing (x is mirrored for the left one):
        // root (R), elbow (E), tip (T), finger ends (F1, F2) and base (B).
        public static Vector3 PR = new Vector3(0.00f, 0.00f, 0.00f);
        /// <summary>
        /// Coordinates are in the wings root's local space, whose +z is the body's forward, so
        /// negative z sweeps the wing backward; AddWings scales the whole set by fit.z × height.
        /// </summary>
        public static Vector3 PE = new Vector3(0.17f, 0.21f, -0.06f);
        public static Vector3 PT = new Vector3(0.31f, 0.07f, -0.20f);
        public static Vector3 PF1 = new Vector3(0.24f, -0.15f, -0.21f);
        public static Vector3 PF2 = new Vector3(0.12f, -0.26f, -0.14f);
        public static Vector3 PB = new Vector3(0.03f, -0.16f, -0.05f);

        /// <summary>
        /// Null when the object has no CharacterModel; LateUpdate then treats the body as alive and
        /// visible.
        /// </summary>
        private CharacterModel model;
        private ParticleSystem particles;
        private ParticleSystemRenderer particleRenderer;
        private Transform wingL;
        private Transform wingR;
        private Quaternion wingLBase;
        private Quaternion wingRBase;
        /// <summary>
        /// flapAmp is in degrees, flapPhase accumulates radians, and flapSpeed is radians per
        /// second, eased between 2 and 11.
        /// </summary>
        private float flapAmp;
        private float flapPhase;
        private float flapSpeed = 2f;
        /// <summary>
        /// Starts true because AddParticles leaves the system playing; LateUpdate writes
        /// emission.enabled only when the wanted state differs from this.
        /// </summary>
        private bool emitting = true;

        // ---- per frame: particles stop while the body is dead or hidden, wings flap

        private void LateUpdate()
        {
            CharacterBody body = model ? model.body : null;
            // Missing body or health component counts as alive, so the effect still runs on models
            // with no live body.
            bool alive = !body || !body.healthComponent || body.healthComponent.alive;
            // Visible needs full visibility and no active invisibility count; any cloaking hides
            // the effect.
            bool visible = !model || (model.visibility == VisibilityLevel.Visible
                                      && model.invisibilityCount <= 0);

            if (particles)
            {
                bool wantEmit = alive && visible;
                if (wantEmit != emitting)
                {
                    emitting = wantEmit;
                    ParticleSystem.EmissionModule em = particles.emission;
                    em.enabled = wantEmit;
                }
                // The renderer follows visibility alone: on death emission stops but motes already
                // in the air stay drawn and fade, while invisibility hides them at once.
                if (particleRenderer) particleRenderer.enabled = visible;
            }

            if (wingL || wingR)
            {
                CharacterMotor motor = body ? body.characterMotor : null;
                // Flying means off the ground and alive; without a body or motor the wings keep
                // the idle flap.
                bool flying = body && motor && motor.isGrounded == false && alive;
                float dt = Time.deltaTime;
                // Linear at 90 degrees per second, so going from idle 4 to airborne 26 takes about
                // 22/90 ≈ 0.24 s.
                flapAmp = Mathf.MoveTowards(flapAmp, flying ? AirFlap : IdleFlap, dt * 90f);
                // Frame-rate independent exponential ease at rate 5 per second: after 0.2 s the
                // speed is about 63% of the way to its target. 2 rad/s is roughly one flap every
                // 3.1 s; 11 rad/s is about 1.75 flaps per second.
                flapSpeed = Mathf.Lerp(flapSpeed, flying ? 11f : 2f, 1f - Mathf.Exp(-dt * 5f));
                flapPhase += dt * flapSpeed;
                // up swings between −flapAmp and +flapAmp. Each wing's rotation is rebuilt from
                // its base rotation every frame, so rotations never pile up between frames.
                float up = Mathf.Sin(flapPhase) * flapAmp;
                // mirrored: both wings swing together
                if (wingR) wingR.localRotation = wingRBase * Quaternion.Euler(0f, up * 0.25f, up);
                if (wingL) wingL.localRotation = wingLBase * Quaternion.Euler(0f, -up * 0.25f, -up);
            }
        }

        // Attach effect + wings to an in-game skin model object.
        public static void Attach(GameObject modelObject)
        {
            // A null or destroyed object returns before anything is created.
            if (!modelObject) return;
            // The materials must exist before AddParticles and Wing assign them to renderers.
            EnsureAssets();

            Transform root = modelObject.transform;
            CharacterModel cm = modelObject.GetComponent<CharacterModel>();

            // Takes the layer of the first listed renderer that exists, else the object's own, so
            // every created object renders on the body's layer.
            int layer = modelObject.layer;
            if (cm && cm.baseRendererInfos != null)
                foreach (var info in cm.baseRendererInfos)
                    if (info.renderer) { layer = info.renderer.gameObject.layer; break; }

            // facing: the model object's +Z, projected off the vertical
            Vector3 up = Vector3.up;
            // Falls back to the parent's forward, then to world forward, whenever the projected
            // vector is nearly vertical or zero.
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, up);
            if (fwd.sqrMagnitude < 0.01f && root.parent)
                fwd = Vector3.ProjectOnPlane(root.parent.forward, up);
            if (fwd.sqrMagnitude < 0.01f)
                fwd = Vector3.forward;
            fwd.Normalize();

            // The root's world y scale, floored so later divisions cannot hit zero; it converts
            // world lengths into root-local ones.
            float unit = Mathf.Max(0.0001f, root.lossyScale.y);

            Transform chest = FindAnchor(modelObject);
            Matrix4x4 chestInModel = default;
            float height;
            string profile;
            if (chest)
            {
                bool fromBindPose = RestPose(root, chest, out chestInModel);
                // restH and curH are the chest's height above the root along world up, taken from
                // the rest pose and from the live bone.
                float restH = Vector3.Dot(root.TransformPoint(chestInModel.GetColumn(3)) - root.position, up);
                float curH = Vector3.Dot(chest.position - root.position, up);
                // a bind pose that disagrees wildly with the live bone is a stale or
                // foreign skeleton - trust the live bone instead
                if (fromBindPose && Mathf.Abs(restH - curH) > 0.3f * Mathf.Max(curH, 0.3f))
                {
                    // With curH 1.0 the allowed gap is 0.3, so a restH of 1.5 fails the check; the
                    // live matrix replaces the bind pose and restH becomes 1.0. The 0.3 floor
                    // keeps the tolerance at 0.09 or more for very low chests.
                    chestInModel = root.worldToLocalMatrix * chest.localToWorldMatrix;
                    fromBindPose = false;
                    restH = curH;
                }
                // Treats the chest as 72% of body height: restH 1.3 gives 1.81, while restH 0.3
                // gives 0.42, which is clamped up to 0.8.
                height = Mathf.Clamp(restH / 0.72f, 0.8f, 4.5f);
                profile = "h=" + height.ToString("F2") + " chest=" + chest.name + " bind=" + fromBindPose
                    + " restH=" + restH.ToString("F2") + " curH=" + curH.ToString("F2")
                    + " scale=" + unit.ToString("F3");
            }
            else
            {
                // With no chest, height comes from renderer bounds, and the wing step below is
                // skipped.
                height = BoundsHeight(cm, root, up);
                profile = "h=" + height.ToString("F2") + " no chest";
            }
            // Keyed by object name, so attaching again to a same-named model overwrites the
            // earlier profile.
            Info[modelObject.name] = profile;

            GameObject aura = new GameObject("EnderDragonAura");
            aura.layer = layer;
            // Parented without keeping world position, so the aura sits at the root's origin; its
            // world rotation is then set to face fwd.
            aura.transform.SetParent(root, false);
            // model space +Z == forward; scale inverts the root's lossy scale
            aura.transform.rotation = Quaternion.LookRotation(fwd, up);
            // Dividing by the root's y scale makes one aura unit about one world unit when the
            // root is uniformly scaled, so particle sizes stay in world terms.
            aura.transform.localScale = Vector3.one / unit;

            EnderAura ea = aura.AddComponent<EnderAura>();
            // LateUpdate reads this model for body, health and visibility.
            ea.model = cm;
            // effect + wings appear and vanish with the model
            if (cm) cm.customGameObjectActivationTransforms.Add(aura.transform);

            if (Particles)
                ea.AddParticles(aura.transform, height, layer);

            // Wings need a chest bone to ride on; a failure inside AddWings is logged and the
            // particles already added stay.
            if (Wings && chest)
            {
                try { ea.AddWings(modelObject, root, chest, chestInModel, height, fwd, up, layer, cm); }
                catch (Exception ex) { TheEndPlugin.log?.LogWarning("Ender Dragon skin: wings failed on " + modelObject.name + ": " + ex); }
            }
        }

        // ---- anchor discovery ------------------------------------------------

        private static Transform FindAnchor(GameObject model)
        {
            // Looks first through ChildLocator names, then through every transform including
            // inactive ones; returns null when nothing matches.
            ChildLocator cl = model.GetComponent<ChildLocator>();
            if (cl)
                foreach (string name in AnchorNames)
                {
                    Transform t = cl.FindChild(name);
                    if (t) return t;
                }
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            foreach (string want in BoneNames)
                foreach (Transform t in all)
                    if (string.Equals(t.name, want, StringComparison.OrdinalIgnoreCase))
                        return t;
            return null;
        }

        // Rest-pose transform for a bone, so the wings keep their orientation while
        // the bone animates: taken from the bind pose of a skinned mesh that uses
        // the bone, else the live matrix.
        private static bool RestPose(Transform root, Transform bone, out Matrix4x4 boneInModel)
        {
            // Scans skinned renderers, including inactive ones, and uses the first one that lists
            // the bone. A bind pose maps mesh space into the bone's space at bind time, so its
            // inverse places the bone in mesh space. Multiplying by the renderer's transform
            // relative to the root gives the bone's rest transform in root space.
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = smr.sharedMesh;
                Transform[] bones = smr.bones;
                if (!mesh || bones == null) continue;
                int j = Array.IndexOf(bones, bone);
                if (j < 0) continue;
                Matrix4x4[] poses = mesh.bindposes;
                // Skips renderers whose bindposes array is too short to hold an entry for the
                // bone's index.
                if (j >= poses.Length) continue;
                Matrix4x4 smrInModel = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                boneInModel = smrInModel * poses[j].inverse;
                return true;
            }
            boneInModel = root.worldToLocalMatrix * bone.localToWorldMatrix;
            return false;
        }

        /// <summary>
        /// Returns the highest renderer bounds top above the root along up, skipping particle
        /// renderers. A top of 0.1 or less becomes 1.8, and the result is clamped to 0.8–4.5; for
        /// example, a tallest top of 2.2 gives 2.2.
        /// </summary>
        private static float BoundsHeight(CharacterModel cm, Transform root, Vector3 up)
        {
            float top = 0f;
            if (cm && cm.baseRendererInfos != null)
                foreach (CharacterModel.RendererInfo info in cm.baseRendererInfos)
                    if (info.renderer && !(info.renderer is ParticleSystemRenderer))
                        top = Mathf.Max(top, Vector3.Dot(info.renderer.bounds.max - root.position, up));
            return Mathf.Clamp(top > 0.1f ? top : 1.8f, 0.8f, 4.5f);
        }

        // ---- particles: motes rising in a box around the body -----------------

        private void AddParticles(Transform parent, float height, int layer)
        {
            GameObject go = new GameObject("EnderParticles");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first because a particle system does not accept a new duration
            // while playing; it is restarted with Play after setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // speeds and sizes scale with the body
            float s = height / 1.8f;

            ParticleSystem.MainModule main = ps.main;
            main.duration = 4f;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f * s, 0.30f * s);
            main.startSize = new ParticleSystem.MinMaxCurve(ParticleSize * s, ParticleSize * 1.9f * s);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 1f, 1f), new Color(0.75f, 0.6f, 1f, 1f));
            // World simulation leaves emitted motes where they spawned, so a moving body trails
            // them, and it is also what lets the rate over distance respond to movement.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.gravityModifier = -0.035f; // nearly weightless slow rise
            // At the default rate and lifetimes of up to 2 s, about 32 motes are alive at rest;
            // the cap limits the extra ones from movement.
            main.maxParticles = 48;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = ParticleRate * Mathf.Sqrt(s);
            // extra motes while the body moves
            emission.rateOverDistance = ParticleRatePerMetre;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box sits centred at half the body height. For height 1.8 it is 1.35 wide, 1.8
            // tall and 0.99 deep, centred 0.9 up.
            shape.position = new Vector3(0f, 0.5f * height, 0f);
            shape.scale = new Vector3(0.75f * height, 1f * height, 0.55f * height);

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.35f * s; // faint drift
            noise.frequency = 0.7f;
            noise.scrollSpeed = 0.35f;
            noise.quality = ParticleSystemNoiseQuality.Low;

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each mote shrinks linearly to 20% of its start size by the end of its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            // Alpha fades in over the first 12% of life, falls to 0.85 by 70%, and reaches zero at
            // death.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.85f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer rnd = go.GetComponent<ParticleSystemRenderer>();
            rnd.renderMode = ParticleSystemRenderMode.Billboard;
            rnd.sharedMaterial = particleMaterial;
            rnd.shadowCastingMode = ShadowCastingMode.Off;
            rnd.receiveShadows = false;
            rnd.sortingFudge = -10f;

            // Storing these lets LateUpdate switch emission and the renderer for this instance.
            ps.Play(true);
            particles = ps;
            particleRenderer = rnd;
        }

        // ---- wings: bones + membranes, parented to the chest bone ------------

        // (back, up, scale) in units of body height, from WingFit or the defaults.
        private void AddWings(GameObject modelObject, Transform root, Transform chest, Matrix4x4 chestInModel,
                              float height, Vector3 fwd, Vector3 up, int layer, CharacterModel cm)
        {
            // The first WingFit key that prefixes the object name replaces the defaults; keys are
            // compared ordinally, so case matters.
            Vector3 fit = new Vector3(WingBack, WingUp, WingScale);
            foreach (KeyValuePair<string, Vector3> kv in WingFit)
                if (modelObject.name.StartsWith(kv.Key, StringComparison.Ordinal))
                { fit = kv.Value; break; }
            // A zero or negative scale builds nothing, which leaves wingL and wingR null, so
            // LateUpdate skips the flap code.
            if (fit.z <= 0f) return;

            float unit = Mathf.Max(0.0001f, root.lossyScale.y);
            // World up and forward turned into directions in the root's local space.
            Vector3 upInRoot = Quaternion.Inverse(root.rotation) * up;   // unit vector in root space
            Vector3 dir = Quaternion.Inverse(root.rotation) * fwd;   // unit vector in root space

            // placement built in root space, then expressed relative to the chest bone
            Vector3 offset = upInRoot * (fit.y * height / unit) - dir * (fit.x * height / unit);
            // Placement in root space: the chest's rest position moved up and back, facing the
            // body, scaled uniformly by fit.z × height / unit. With the defaults, height 1.8 and
            // unit 1, that is 0.072 up, 0.18 back and scale 1.62.
            Matrix4x4 placement = Matrix4x4.TRS((Vector3)chestInModel.GetColumn(3) + offset, Quaternion.LookRotation(dir, upInRoot), Vector3.one * (fit.z * height / unit));
            // Expressing the placement relative to the rest chest lets the wings follow the bone
            // as it animates while keeping their rest offset.
            Matrix4x4 trsInChest = chestInModel.inverse * placement;

            GameObject wingsRoot = new GameObject("EnderDragonWings");
            wingsRoot.layer = layer;
            Transform wingsT = wingsRoot.transform;
            wingsT.SetParent(chest, false);
            // The local transform is read back from the matrix: position from column 3, rotation
            // from the z and y columns, and scale from the column lengths.
            wingsT.localPosition = trsInChest.GetColumn(3);
            wingsT.localRotation = Quaternion.LookRotation(trsInChest.GetColumn(2), trsInChest.GetColumn(1));
            wingsT.localScale = new Vector3(trsInChest.GetColumn(0).magnitude, trsInChest.GetColumn(1).magnitude, trsInChest.GetColumn(2).magnitude);

            // Registered like the aura so the wings appear and vanish with the model.
            if (cm) cm.customGameObjectActivationTransforms.Add(wingsT);

            List<Renderer> renderers = new List<Renderer>();
            wingR = Wing(wingsT, +1, layer, renderers);
            wingL = Wing(wingsT, -1, layer, renderers);
            // Base rotations are captured before any flap, so LateUpdate always rotates relative
            // to the built pose.
            wingRBase = wingR.localRotation;
            wingLBase = wingL.localRotation;

            if (cm)
            {
                // Appends the wing renderers to a copy of the model's renderer list, keeping the
                // existing entries. They take overlays and stay shown on death; the array is
                // replaced and forceUpdate is set on the model.
                List<CharacterModel.RendererInfo> infos =
                    new List<CharacterModel.RendererInfo>(cm.baseRendererInfos ?? Array.Empty<CharacterModel.RendererInfo>());
                foreach (Renderer r in renderers)
                    infos.Add(new CharacterModel.RendererInfo
                    {
                        renderer = r,
                        defaultMaterial = r.sharedMaterial,
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        hideOnDeath = false
                    });
                cm.baseRendererInfos = infos.ToArray();
                cm.forceUpdate = true;
            }
        }

        // S() mirrors the right-wing points onto the given side
        private static Transform Wing(Transform parent, int side, int layer, List<Renderer> renderers)
        {
            // Flipping x with side turns the right-wing points into the left wing when side is −1.
            System.Func<Vector3, Vector3> S = p => new Vector3(p.x * side, p.y, p.z);

            Transform wing = new GameObject(side > 0 ? "WingR" : "WingL") { layer = layer }.transform;
            wing.SetParent(parent, false);
            // Each wing object is pushed sideways from the wings root by WingShoulder; the flap
            // rotates each wing about its own origin.
            wing.localPosition = new Vector3(WingShoulder * side, 0f, 0f);

            // All bone pieces, the two claws included, go into one mesh, so each wing side has a
            // single bone renderer and a single membrane renderer.
            MeshUtil.BoxBuilder bones = new MeshUtil.BoxBuilder(10f);
            Bone(bones, S(PR), S(PE), 0.030f);  // upper arm
            Bone(bones, S(PE), S(PT), 0.022f);  // forearm
            Bone(bones, S(PE), S(PF1), 0.013f); // finger: elbow -> wing edge
            Bone(bones, S(PE), S(PF2), 0.013f); // finger: elbow -> lower edge
                                                // thumb claw, angled down-out
            bones.Box(S(PE) + new Vector3(0.006f * side, 0.025f, 0.006f),
                new Vector3(0.020f, 0.050f, 0.020f),
                Quaternion.Euler(-15f, 0f, -20f * side));
            // tip claw, pointing off the tip
            bones.Box(S(PT) + S(PT - PE).normalized * 0.020f,
                new Vector3(0.014f, 0.014f, 0.045f),
                Quaternion.LookRotation(S(PT - PE), Vector3.up));

            // Each quad spans four outline points, the inner one along the body side and the outer
            // one out to the tip.
            MeshUtil.BoxBuilder memb = new MeshUtil.BoxBuilder(6f);
            // inner membrane: root, elbow, lower finger, base
            memb.Quad(S(PR), S(PE), S(PF2), S(PB));
            // outer membrane: elbow, tip, wing edge, lower finger
            memb.Quad(S(PE), S(PT), S(PF1), S(PF2));

            // Each call builds new meshes for its side; the returned renderers are collected so
            // AddWings can register them with the model.
            renderers.Add(Part(wing, "Bones", bones.ToMesh("meshEnderWingBones"), boneMaterial, layer));
            renderers.Add(Part(wing, "Membrane", memb.ToMesh("meshEnderWingMembrane"), membraneMaterial, layer));
            return wing;
        }

        /// <summary>
        /// The box is centred midway and made one thickness longer than the span, so each end
        /// overruns its joint by half a thickness. The upper arm from PR to PE spans about 0.277,
        /// so its box is about 0.307 long.
        /// </summary>
        private static void Bone(MeshUtil.BoxBuilder b, Vector3 from, Vector3 to, float thickness)
        {
            Vector3 d = to - from;
            b.Box((from + to) * 0.5f, new Vector3(thickness, thickness, d.magnitude + thickness),
                  Quaternion.LookRotation(d.normalized, Vector3.up));
        }

        /// <summary>
        /// Makes a child object with the mesh and material and returns its renderer; shadows are
        /// cast.
        /// </summary>
        private static Renderer Part(Transform parent, string name, Mesh mesh, Material mat, int layer)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            return mr;
        }

        // ---- live material retune --------------------------------------------

        // pushes the public tunables onto the shared materials.
        public static void RefreshMaterials()
        {
            // Only touches materials that already exist; EnsureAssets calls this last, so new
            // materials pick up the current tunables.
            if (particleMaterial) particleMaterial.SetFloat("_Boost", ParticleBoost);
            if (boneMaterial) StyleWing(boneMaterial, WingBoneTint, WingBoneGlow);
            if (membraneMaterial) StyleWing(membraneMaterial, WingMembraneTint, WingMembraneGlow);
        }

        private static void StyleWing(Material m, Color tint, float glow)
        {
            m.SetColor("_Color", tint);
            m.SetColor("_EmColor", WingGlow);
            m.SetFloat("_EmPower", glow);
            // Dither is turned on for both wing materials every time they are styled.
            m.EnableKeyword("DITHER");
            m.SetFloat("_DitherOn", 1f);
            EnderLook.ApplyRim(m);
            m.SetFloat("_FresnelBoost", EnderLook.RimBoost * WingRimBoost);
        }

        // ---- materials: shared across every aura instance --------------------

        private static Material particleMaterial;
        private static Material boneMaterial;
        private static Material membraneMaterial;

        private static void EnsureAssets()
        {
            // Returns only when all three materials exist; if any is missing, all three are
            // rebuilt.
            if (particleMaterial && boneMaterial && membraneMaterial) return;

            Material soft = Assets.Load<Material>("RoR2/Base/Common/VFX/matGlow2Soft.mat");
            // Copies the game's soft glow material when it loads, else uses a built-in sprite
            // shader; the HasProperty checks below cover shaders that lack those properties.
            particleMaterial = soft
                ? new Material(soft)
                : new Material(Shader.Find("Sprites/Default"));
            particleMaterial.name = "matEnderDragonSkinParticle";
            // DontUnloadUnusedAsset keeps these generated assets alive through unused-asset
            // unloads between uses.
            particleMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // hard-edged pixel motes instead of the engine's round glow
            particleMaterial.mainTexture = ParticleTexture();
            if (particleMaterial.HasProperty("_RemapTex")) particleMaterial.SetTexture("_RemapTex", ParticleRamp());
            if (particleMaterial.HasProperty("_TintColor")) particleMaterial.SetColor("_TintColor", Color.white);
            if (particleMaterial.HasProperty("_Boost")) particleMaterial.SetFloat("_Boost", ParticleBoost);
            // alpha-blended motes
            if (particleMaterial.HasProperty("_SrcBlend"))
                particleMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (particleMaterial.HasProperty("_DstBlend"))
                particleMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (particleMaterial.HasProperty("_ZWrite")) particleMaterial.SetFloat("_ZWrite", 0f);

            // lit wing materials: scale texture on the bones, pixel membrane texture
            // on the sails, both tinted and glowing
            boneMaterial = Assets.Lit("matEnderDragonSkinWingBone",
                PixelTextures.DragonScales, WingBoneTint, 0.45f, PixelTextures.DragonScales, WingGlow, WingBoneGlow);
            membraneMaterial = Assets.Lit("matEnderDragonSkinWingMembrane",
                MembraneTexture(), WingMembraneTint, 0.15f, MembraneTexture(), WingGlow, WingMembraneGlow);
            boneMaterial.hideFlags = membraneMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;

            RefreshMaterials();
        }

        // 8x8 grey-alpha mote: clear corners, dim border, bright inner square with
        // a few full-bright pixels. White RGB + alpha shape so the remap tints it.
        private static Texture2D ParticleTexture()
        {
            // Built once and cached; later calls return the same texture.
            if (particleTex) return particleTex;
            Texture2D t = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            t.name = "texEnderParticle";
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Color[] px = new Color[64];
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    float f;
                    bool border = x == 0 || y == 0 || x == 7 || y == 7;
                    // The four corners are transparent, the rest of the border is 0.62, the
                    // interior is 0.86, and three interior pixels are 1, at (2,4), (2,5) and
                    // (3,5).
                    if (x == 0 && y == 0 || x == 0 && y == 7 || x == 7 && y == 0 || x == 7 && y == 7)
                        f = 0f;
                    else if (border) f = 0.62f;
                    else if (x >= 2 && x <= 3 && y == 5) f = 1f;
                    else if (x == 2 && y == 4) f = 1f;
                    else f = 0.86f;
                    // Row-major layout with y as the row, which is the order SetPixels expects;
                    // alpha equals brightness.
                    px[y * 8 + x] = new Color(f, f, f, f);
                }
            }
            t.SetPixels(px);
            // Applied without mipmaps, so the 8×8 pixels stay hard-edged with point filtering.
            t.Apply(false, false);
            particleTex = t;
            return t;
        }

        // 128x4 ramp: dark purple -> violet -> pink-violet -> near white,
        // alpha rising over the first 30%
        private static Texture2D ParticleRamp()
        {
            if (particleRamp) return particleRamp;
            Texture2D t = new Texture2D(128, 4, TextureFormat.RGBA32, false);
            t.name = "texEnderParticleRamp";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Color[] px = new Color[128 * 4];
            for (int x = 0; x < 128; x++)
            {
                // f runs from 0 to 1 across the ramp. At x = 64, f ≈ 0.504, which lands 0.135 of
                // the way through the middle colour segment.
                float f = x / 127f;
                Color c;
                if (f < 0.45f) c = Color.Lerp(new Color(0.20f, 0.03f, 0.30f), new Color(0.60f, 0.13f, 0.92f), f / 0.45f);
                else if (f < 0.85f) c = Color.Lerp(new Color(0.60f, 0.13f, 0.92f), new Color(0.85f, 0.32f, 1.00f), (f - 0.45f) / 0.4f);
                else c = Color.Lerp(new Color(0.85f, 0.32f, 1.00f), new Color(1f, 0.82f, 1f), (f - 0.85f) / 0.15f);
                // Alpha eases from 0 to 1 by f = 0.3: at x = 19, f ≈ 0.15 gives about 0.5, and
                // from x = 39 on alpha is 1.
                c.a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f / 0.3f));
                // All four rows are identical; only the horizontal position selects a colour.
                for (int y = 0; y < 4; y++) px[y * 128 + x] = c;
            }
            t.SetPixels(px);
            t.Apply(false, false);
            particleRamp = t;
            return t;
        }

        /// <summary>
        /// Lazily built caches, filled on first use by their builder methods.
        /// </summary>
        private static Texture2D membraneTex;
        private static Texture2D particleTex;
        private static Texture2D particleRamp;

        // 16x16 Point-filtered noise: dark violet fill with a sparse diagonal lattice.
        private static Texture2D MembraneTexture()
        {
            if (membraneTex) return membraneTex;
            Texture2D t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            t.name = "texEnderWingMembrane";
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Repeat;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Color32[] px = new Color32[16 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // A per-pixel value from EnderLook.Hash01 picks the fill shade; the +50 shifts
                    // which hash cells are sampled.
                    float n = EnderLook.Hash01(x + 50, y + 50);
                    // sparse lattice threads between the fill pixels
                    bool bone = ((x + (y / 2)) % 8 == 0);
                    px[y * 16 + x] = bone ? new Color32(0x46, 0x28, 0x5C, 0xFF)
                        : n < 0.25f ? new Color32(0x1E, 0x1A, 0x26, 0xFF)   // jet fill (~25%)
                        : n > 0.90f ? new Color32(0x34, 0x2E, 0x40, 0xFF)   // lit fill (~10%)
                        : new Color32(0x28, 0x23, 0x32, 0xFF);              // black-violet fill
                }
            // Filled with Color32 values, and the texture repeats, so the pattern tiles across the
            // membrane.
            t.SetPixels32(px);
            t.Apply(false, false);
            membraneTex = t;
            return t;
        }
    }
}

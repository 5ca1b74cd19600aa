/*
 * Builds and runs the destructible crystal that marks a summoning site. Init clones the explosive
 * pot body once, hides the pot's renderers and skins, attaches the runtime visual, swaps in a
 * single core hurtbox, pins the rigidbody, sets the shatter death state and registers everything;
 * Spawn needs it to have run first, since it instantiates bodyPrefab. On the server, Spawn places
 * a Neutral-team copy carrying the Immune buff. The visual reads that buff and EndAwakening's site
 * state each frame to pick its look, and the guard component drops damage from anyone not on the
 * player team.
 */
using EntityStates;
using R2API;
using RoR2;
using System.Collections.Generic;
using TheEndMod.Mobs;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace TheEndMod.Awakening
{
    // ==================================================================================
    //  THE SUMMONING CRYSTAL
    //  A stationary destructible body placed at each summoning site. Its geometry is built
    //  procedurally in SummoningCrystalVisual; this file wraps it in a body cloned from the
    //  explosive pot, with a single core hurtbox that only player-team attackers can damage.
    // ==================================================================================
    internal static class SummoningCrystal
    {
        /// <summary>
        /// Assigned by Init. Spawn instantiates this, so Init must run first.
        /// </summary>
        public static GameObject bodyPrefab;
        /// <summary>
        /// The core hurtbox, the visual's core and frame, and the shatter effect all use this
        /// height, so they line up.
        /// </summary>
        public const float CoreHeight = 3.4f;   // height of the floating core

        public static void Init()
        {
            // Cloned from RoR2's ExplosivePotDestructibleBody.
            bodyPrefab = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/ExplosivePotDestructible/ExplosivePotDestructibleBody.prefab"),
                "SummoningCrystalBody", true);

            var cb = bodyPrefab.GetComponent<CharacterBody>();
            cb.baseNameToken = "THEEND_SUMMONCRYSTAL_NAME";
            cb.subtitleNameToken = "";
            cb.baseMaxHealth = 1000f;
            cb.levelMaxHealth = 300f;
            cb.baseArmor = 0f;
            cb.autoCalculateLevelStats = false;
            // Adds ImmuneToExecutes and one more flag given by raw bit 29, on top of the pot's
            // existing flags.
            cb.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes | (CharacterBody.BodyFlags)(1u << 29);
            cb.bodyColor = new Color(0.3f, 1f, 0.8f);

            var locator = bodyPrefab.GetComponent<ModelLocator>();
            // A body without a model locator or model transform gets no visual and no core hurtbox
            // below.
            var model = locator ? locator.modelTransform : null;

            // This runs before the visual is added, and the visual creates its geometry later in
            // Start, so that geometry is not hidden by this pass.
            HidePot(bodyPrefab);

            if (model)
            {
                var vis = new GameObject("SummoningCrystalVisual");
                vis.transform.SetParent(model, false);
                vis.AddComponent<SummoningCrystalVisual>();

                // Drop the pot's renderer infos so the character model no longer drives them.
                var modelRenderer = model.GetComponent<CharacterModel>();
                // An empty array leaves the character model with no renderers to manage.
                if (modelRenderer) modelRenderer.baseRendererInfos = new CharacterModel.RendererInfo[0];

                // A 2.4-unit sphere centred 3.4 units above the body root covers the floating
                // core.
                AddCoreHurtBox(bodyPrefab, model, CoreHeight, 2.4f);
            }

            // Only player-team attackers can damage the crystal.
            bodyPrefab.AddComponent<SummoningCrystalGuard>();

            // Pin the crystal in place and replace the pot's death with the crystal's shatter.
            var rb = bodyPrefab.GetComponent<Rigidbody>();
            // Kinematic with every axis frozen, so hits and explosions cannot move or tip the
            // crystal.
            if (rb) { rb.isKinematic = true; rb.useGravity = false; rb.constraints = RigidbodyConstraints.FreezeAll; }
            var death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            // Without this, the body would run the pot's own death state.
            if (death) death.deathState = new SerializableEntityStateType(typeof(SummoningCrystalShatter));

            // Registers the shatter state next to the body, so the death state set above can be
            // resolved.
            ContentAddition.AddEntityState(typeof(SummoningCrystalShatter), out _);
            ContentAddition.AddBody(bodyPrefab);
            LanguageAPI.Add("THEEND_SUMMONCRYSTAL_NAME", "Summoning Crystal");
        }

        /// <summary>One bullseye sphere at the core, made the only hurtbox of the body's
        /// hurtbox group.</summary>
        public static void AddCoreHurtBox(GameObject prefab, Transform model, float height, float radius)
        {
            // The new hurtbox sends its damage to the body's existing health component.
            var health = prefab.GetComponent<HealthComponent>();
            var group = model.GetComponent<HurtBoxGroup>();

            var go = new GameObject("CoreHurtBox") { layer = LayerIndex.entityPrecise.intVal };
            // Parented to the prefab root, not the model, so the height is measured from the
            // body's own position.
            go.transform.SetParent(prefab.transform, false);
            go.transform.localPosition = Vector3.up * height;
            go.transform.localRotation = Quaternion.identity;

            var col = go.AddComponent<SphereCollider>();
            col.radius = radius;

            var hurtBox = go.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;

            // Disable every other hurtbox collider so only the core can be hit.
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
                if (c != col && c.GetComponent<HurtBox>())
                    c.enabled = false;

            // Without a group on the model, the hurtbox is created but not registered in any
            // group.
            if (group)
            {
                // Replacing the array drops the pot's old hurtboxes from the group, leaving
                // exactly one entry, which is also the main one and the only bullseye.
                group.hurtBoxes = new[] { hurtBox };
                group.mainHurtBox = hurtBox;
                group.bullseyeCount = 1;
                hurtBox.hurtBoxGroup = group;
                hurtBox.indexInGroup = 0;
            }
        }

        /// <summary>Hide the pot's renderers and strip its skin controllers.</summary>
        public static void HidePot(GameObject prefab)
        {
            // Includes inactive children, so renderers that are switched off now stay hidden if
            // their objects are enabled later.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var skin in prefab.GetComponentsInChildren<ModelSkinController>(true))
                Object.DestroyImmediate(skin);
        }

        public static CharacterBody Spawn(Vector3 ground)
        {
            // Spawning happens only on the server; clients get null.
            if (!NetworkServer.active) return null;
            // Lifted 0.1 above the ground point with a random yaw, which the visual's geometry
            // then follows.
            var go = Object.Instantiate(bodyPrefab, ground + Vector3.up * 0.1f,
                                        Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = TeamIndex.Neutral;
            NetworkServer.Spawn(go);
            var cb = go.GetComponent<CharacterBody>();
            // The visual treats this buff as the guarded state, showing the ward and guard tethers
            // while it lasts.
            if (cb) cb.SetBuffCount(RoR2Content.Buffs.Immune.buffIndex, 1);
            return cb;
        }
    }

    /// <summary>Rejects all damage whose attacker is not on the player team.</summary>
    internal class SummoningCrystalGuard : MonoBehaviour, IOnIncomingDamageServerReceiver
    {
        public void OnIncomingDamageServer(DamageInfo di)
        {
            // Damage with no attacker object, or an attacker without a TeamComponent, counts as
            // non-player and is rejected.
            var attacker = di.attacker ? di.attacker.GetComponent<TeamComponent>() : null;
            if (!attacker || attacker.teamIndex != TeamIndex.Player) di.rejected = true;
        }
    }

    /// <summary>Runtime visual for a SummoningCrystal body: a plinth, a floating frame and core
    /// whose glow tracks the site state (cyan -> magenta), an eight-rod ward while guarded, a beam
    /// to the sky and tethers to every living guard. The geometry follows the body's yaw.</summary>
    internal class SummoningCrystalVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared by every crystal; the first Start creates all of them, checking coreMat alone.
        /// </summary>
        private static Material coreMat, frameMat, plinthMat, cageMat, beamMat, tetherMat, exposedMat;

        private Transform root, core, frame, cage;
        private MeshRenderer coreRenderer;
        private readonly List<LineRenderer> tethers = new List<LineRenderer>();
        private LineRenderer skyBeam;
        private Light glow;
        private CharacterBody body;
        /// <summary>
        /// t is this visual's own running time. cageScale starts at 1, so the ward begins fully
        /// shown.
        /// </summary>
        private float t, cageScale = 1f;

        /// <summary>
        /// The geometry lives under the body, not under this object, so it has to be removed here;
        /// the shatter destroys the model, and that clears the geometry at once.
        /// </summary>
        private void OnDestroy() { if (root) Destroy(root.gameObject); }

        private void Start()
        {
            // Searches upward from the visual, which Init placed under the body's model.
            body = GetComponentInParent<CharacterBody>();
            if (!coreMat)
            {
                coreMat = Assets.Lit("matSummonCore", PixelTextures.Pearl, Color.white, 0.8f,
                                     PixelTextures.Pearl, new Color(0.4f, 1f, 0.8f), 3f);
                exposedMat = Assets.Lit("matSummonCoreExposed", PixelTextures.Crystal, Color.white, 0.8f,
                                        PixelTextures.Crystal, new Color(1f, 0.5f, 1f), 5f);
                frameMat = Assets.Lit("matSummonFrame", PixelTextures.Purpur, Color.white, 0.4f);
                plinthMat = Assets.Lit("matSummonPlinth", PixelTextures.Obsidian, Color.white, 0.6f);
                cageMat = Assets.Lit("matSummonCage", PixelTextures.White, new Color(0.6f, 0.2f, 0.9f),
                                     0f, PixelTextures.White, new Color(0.75f, 0.3f, 1f), 4f);
                beamMat = Assets.Lit("matSummonBeam", PixelTextures.White, Color.black, 0f,
                                     PixelTextures.White, new Color(0.4f, 1f, 0.85f), 5f);
                tetherMat = Assets.Lit("matSummonTether", PixelTextures.White, Color.black, 0f,
                                       PixelTextures.White, new Color(0.8f, 0.3f, 1f), 6f);
            }

            // Hide any renderer still left on the model.
            foreach (var r in transform.parent ? transform.parent.GetComponentsInChildren<Renderer>(true)
                                               : new Renderer[0])
                r.enabled = false;

            // Created after the hide pass above, so the new geometry keeps its renderers enabled.
            root = new GameObject("SummoningCrystalGeometry").transform;
            // Parented to the body rather than the model. LateUpdate then resets the position and
            // keeps only yaw.
            root.SetParent(body ? body.transform : transform, false);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;

            // Obsidian plinth.
            Mesh(root, "Plinth", plinthMat, b =>
            {
                // Box takes a centre and a size, so this slab spans y 0 to 1, and the next one
                // spans 1.0 to 1.4.
                b.Box(new Vector3(0f, 0.5f, 0f), new Vector3(3.2f, 1f, 3.2f));
                b.Box(new Vector3(0f, 1.2f, 0f), new Vector3(2.2f, 0.4f, 2.2f));
            });

            // A cube frame around the floating core.
            frame = Mesh(root, "Frame", frameMat, b => CubeFrame(b, 1.05f, 0.16f),
                         new Vector3(0f, SummoningCrystal.CoreHeight, 0f));

            // The core and frame share a start point; Update keeps them together as the core bobs.
            core = Mesh(root, "Core", coreMat, b => b.Box(Vector3.zero, Vector3.one * 1.3f),
                        new Vector3(0f, SummoningCrystal.CoreHeight, 0f));
            coreRenderer = core.GetComponent<MeshRenderer>();

            cage = Mesh(root, "Ward", cageMat, b =>
            {
                for (int s = 0; s < 8; s++)
                {
                    // Eight rods 45° apart on a 2.3 radius, each 4.6 tall, centred on the ward
                    // origin at y 3, so they span 0.7 to 5.3.
                    float a = s * Mathf.PI / 4f;
                    b.Box(new Vector3(Mathf.Cos(a) * 2.3f, 0f, Mathf.Sin(a) * 2.3f),
                          new Vector3(0.12f, 4.6f, 0.12f));
                }
                // Rings at local y −2.07, 0 and 2.07 (4.6 × 0.45), which puts them at about 0.93,
                // 3 and 5.07 above the body.
                for (int r = -1; r <= 1; r++) Ring8(b, 2.3f, r * 4.6f * 0.45f, 0.12f);
            }, new Vector3(0f, 3f, 0f));

            // The light sits on the core, so it bobs and spins with it.
            glow = core.gameObject.AddComponent<Light>();
            glow.color = new Color(0.35f, 1f, 0.8f);
            glow.range = 18f;
            glow.intensity = 2.5f;

            // World-space end points; Update sets both every frame from the core's position.
            skyBeam = core.gameObject.AddComponent<LineRenderer>();
            skyBeam.material = beamMat;
            skyBeam.startWidth = 0.7f;
            skyBeam.endWidth = 0.15f;
            skyBeam.positionCount = 2;
            skyBeam.useWorldSpace = true;
        }

        /// <summary>The twelve edges of a cube of half-extent r, built from bars of width w.</summary>
        private static void CubeFrame(MeshUtil.BoxBuilder b, float r, float w)
        {
            for (int i = 0; i < 4; i++)
            {
                // Bits 0 and 1 of i choose the signs of the two offset axes, giving the four
                // combinations; each pass adds one edge along each axis, making twelve.
                float a = ((i & 1) == 0 ? -r : r), c = ((i & 2) == 0 ? -r : r);
                // Each bar is 2r + w long so it overlaps the corners; with r 1.05 and w 0.16 that
                // is 2.26.
                b.Box(new Vector3(0f, a, c), new Vector3(2 * r + w, w, w));
                b.Box(new Vector3(a, 0f, c), new Vector3(w, 2 * r + w, w));
                b.Box(new Vector3(a, c, 0f), new Vector3(w, w, 2 * r + w));
            }
        }

        /// <summary>Eight bars around a circle at height y; each is its chord plus the bar width
        /// long so neighbours meet and the ring closes.</summary>
        private static void Ring8(MeshUtil.BoxBuilder b, float r, float y, float w)
        {
            // The chord of a 45° arc; for r 2.3 it is 2 × 2.3 × sin(22.5°) ≈ 1.76, plus 0.12 gives
            // about 1.88.
            float len = 2f * r * Mathf.Sin(Mathf.PI / 8f) + w;
            for (int s = 0; s < 8; s++)
            {
                // The mid-angle of each arc, so the bars sit between the rods, which are placed at
                // whole multiples of 45°.
                float a = (s + 0.5f) * Mathf.PI / 4f;
                // Turns the bar's long local x axis so it runs along the tangent at angle a.
                float yaw = -a * Mathf.Rad2Deg + 90f;
                // 0.924 is about cos(π/8), which pulls the centre in from the circle to the
                // chord's midpoint.
                b.Box(new Vector3(Mathf.Cos(a) * r * 0.924f, y, Mathf.Sin(a) * r * 0.924f),
                      new Vector3(len, w, w), Quaternion.Euler(0f, yaw, 0f));
            }
        }

        /// <summary>
        /// Builds one child mesh at pos, or at the parent's origin, from whatever boxes the
        /// callback adds, and returns its transform.
        /// </summary>
        private Transform Mesh(Transform parent, string name, Material mat,
                               System.Action<MeshUtil.BoxBuilder> build, Vector3? pos = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos ?? Vector3.zero;
            var b = new MeshUtil.BoxBuilder(1f);
            build(b);
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("mesh" + name);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        private void LateUpdate()
        {
            // Runs after the body has moved each frame and keeps only its yaw, so the geometry
            // stays upright even if the body tilts.
            if (root && body)
                root.SetPositionAndRotation(body.transform.position,
                                            Quaternion.Euler(0f, body.transform.eulerAngles.y, 0f));
        }

        private void Update()
        {
            // Skips until Start has built the core.
            if (!core) return;
            float dt = Time.deltaTime;
            t += dt;

            var aw = EndAwakening.instance;
            // With no EndAwakening instance, the site is treated as Dormant.
            var st = aw ? aw.SiteStateFor(body) : EndAwakening.SiteState.Dormant;
            bool guarded = body && body.HasBuff(RoR2Content.Buffs.Immune);
            // Exposed when the site state says so, or when the Immune buff is gone from a site
            // that is not Dormant.
            bool exposed = st == EndAwakening.SiteState.Exposed || (!guarded && st != EndAwakening.SiteState.Dormant);

            // Core floats and tumbles a little over the pedestal; spin quickens on exposure.
            float bob = Mathf.Sin(t * 1.6f) * 0.25f;
            core.localPosition = new Vector3(0f, SummoningCrystal.CoreHeight + bob, 0f);
            frame.localPosition = core.localPosition;

            // Exposure triples the core's x and y spin and the frame's x spin; the z and frame y
            // rates stay the same.
            float spin = exposed ? 3f : 1f;
            core.localRotation = Quaternion.Euler(t * 50f * spin, t * 70f * spin, t * 20f);
            frame.localRotation = Quaternion.Euler(-t * 30f * spin, t * 25f, 0f);
            coreRenderer.sharedMaterial = exposed ? exposedMat : coreMat;
            glow.color = exposed ? new Color(1f, 0.45f, 1f) : new Color(0.35f, 1f, 0.8f);
            // While exposed, the intensity pulses between 1.8 and 4.2.
            glow.intensity = exposed ? 3f + Mathf.Sin(t * 10f) * 1.2f : 2.5f;

            // The ward: visible while guarded, shrinking away once it is not.
            cageScale = Mathf.MoveTowards(cageScale, guarded ? 1f : 0f, dt * 2.5f);
            cage.gameObject.SetActive(cageScale > 0.01f);
            // The height never drops below 0.01, and below 0.01 the ward is switched off entirely.
            cage.localScale = new Vector3(cageScale, Mathf.Max(0.01f, cageScale), cageScale);
            cage.localRotation = Quaternion.Euler(0f, -t * 15f, 0f);

            // A beam to the sky, taller and pulsing once the site is no longer dormant,
            // and a tether to every living guard.
            Vector3 p = core.position;
            skyBeam.enabled = true;
            skyBeam.SetPosition(0, p);
            // The beam reaches 90 units above the core while Dormant and 140 in any other state.
            skyBeam.SetPosition(1, p + Vector3.up * (st == EndAwakening.SiteState.Dormant ? 90f : 140f));
            // Outside Dormant, the width pulses between 0.7 and 1.1.
            skyBeam.startWidth = st == EndAwakening.SiteState.Dormant ? 0.5f : 0.9f + Mathf.Sin(t * 6f) * 0.2f;

            // Counts the tethers placed this frame. The pool only grows, and entries past this
            // count are disabled below.
            int used = 0;
            if (aw && guarded)
                foreach (var g in aw.GuardsFor(body))
                {
                    // Null, health-less or dead guards get no tether.
                    if (!g || !g.healthComponent || !g.healthComponent.alive) continue;
                    if (tethers.Count <= used) tethers.Add(NewTether());
                    var lr = tethers[used++];
                    lr.enabled = true;
                    lr.SetPosition(0, p);
                    lr.SetPosition(1, g.corePosition);
                    // used has already been incremented, so each tether's pulse phase is offset by
                    // its position in the list, starting at 1.
                    lr.startWidth = 0.25f + Mathf.Sin(t * 8f + used) * 0.08f;
                }
            for (int i = used; i < tethers.Count; i++) tethers[i].enabled = false;
        }

        private LineRenderer NewTether()
        {
            var go = new GameObject("Tether");
            // Parented to this visual, so tethers are destroyed with it; their end points are in
            // world space.
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = tetherMat;
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.startWidth = 0.25f;
            lr.endWidth = 0.1f;
            return lr;
        }
    }

    /// <summary>Replaces the pot's death: no gibs or physics scatter, just the energy burst
    /// the dragon's own death uses, then the body is removed after a moment.</summary>
    internal class SummoningCrystalShatter : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Uses the same core height as the visual and the hurtbox.
            Vector3 pos = transform.position + Vector3.up * SummoningCrystal.CoreHeight;
            if (TheEndMod.Dragon.DragonAssets.DeathExplosionEffect)
                EffectManager.SpawnEffect(TheEndMod.Dragon.DragonAssets.DeathExplosionEffect,
                                          new EffectData { origin = pos, scale = 8f }, false);
            MobFx.Poof(pos, 6f);
            Util.PlaySound("Play_item_proc_armorReduction_shatter", gameObject);
            Util.PlaySound("Play_vagrant_attack2_explode", gameObject);
            // Destroying the model also destroys the visual, whose OnDestroy removes the geometry
            // under the body.
            if (modelLocator && modelLocator.modelTransform)
                Destroy(modelLocator.modelTransform.gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the server removes the body, 1.2 s after the shatter starts.
            if (NetworkServer.active && fixedAge > 1.2f) Destroy(gameObject);
        }

        /// <summary>
        /// Only an interrupt of Death priority or higher can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

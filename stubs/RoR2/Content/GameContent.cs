// Stand-in only (no game counterpart): the host's content that Addressables load by address.
// Load builds, once per address, a plain prefab or asset of the asked type named after the
// address's file name, holding what the plug-in reads from it or keeps of it: walking bodies
// (Imp, Golem), a flying body (Vagrant), a destructible body (the explosive pot), their masters,
// the Beetle Queen's projectiles, effects, the shop portal, item tier defs, a glow material, the
// standard shader, the moon stage's scene and the first stages' scene collection. Prefabs are
// kept under an inactive holder, so they never run; Object.Instantiate gives live copies.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Host
{
    public static partial class GameContent
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        private static GameObject holder;

        public static Object Load(string address, Type type)
        {
            if (string.IsNullOrEmpty(address)) return null;
            if (!loaded.TryGetValue(address, out Object asset))
            {
                // A null result from Build is cached too, so an address that Build does not handle
                // stays null for the rest of the session.
                asset = Build(address, FileName(address));
                loaded[address] = asset;
            }
            // The result comes back at once rather than through an async operation handle. An
            // unknown address, or an asset that is not of the asked type, gives null, whereas
            // Addressables would fail the load with an InvalidKeyException.
            return asset && (type == null || type.IsInstanceOfType(asset)) ? asset : null;
        }

        private static string FileName(string address)
        {
            string file = address.Substring(address.LastIndexOf('/') + 1);
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        private static Object Build(string address, string name)
        {
            switch (address)
            {
                case "RoR2/Base/Imp/ImpBody.prefab": return WalkingBody(name, "IMP_BODY_NAME", 140f, 12f, 13f, 0.5f, 1.8f, HullClassification.Human);
                case "RoR2/Base/Golem/GolemBody.prefab": return WalkingBody(name, "GOLEM_BODY_NAME", 480f, 20f, 7f, 1.2f, 4f, HullClassification.Golem);
                case "RoR2/Base/Vagrant/VagrantBody.prefab": return FlyingBody(name);
                case "RoR2/Base/ExplosivePotDestructible/ExplosivePotDestructibleBody.prefab": return PotBody(name);
                case "RoR2/Base/Imp/ImpMaster.prefab": return Master(name, "RoR2/Base/Imp/ImpBody.prefab", true);
                case "RoR2/Base/Golem/GolemMaster.prefab": return Master(name, "RoR2/Base/Golem/GolemBody.prefab", true);
                case "RoR2/Base/Vagrant/VagrantMaster.prefab": return Master(name, "RoR2/Base/Vagrant/VagrantBody.prefab", false);
                case "RoR2/Base/BeetleQueen/BeetleQueenSpit.prefab": return Spit(name);
                case "RoR2/Base/BeetleQueen/BeetleQueenAcid.prefab": return Acid(name);
                case "RoR2/Base/Imp/ImpBlinkEffect.prefab":
                case "RoR2/Base/Imp/ImpactImpSwipe.prefab":
                case "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab": return Effect(name, 0f);
                case "RoR2/Base/Lemurian/ChargeMegaFireball.prefab": return Effect(name, 3f, "SmokeBillboard", "FlameTrails, World", "Core");
                case "RoR2/Base/Golem/ChargeGolem.prefab": return Effect(name, 3f, "Core");
                case "RoR2/Base/Lemurian/FlamebreathEffect.prefab": return Effect(name, 3f, "Smoke", "Flames");
                case "RoR2/Base/BeetleQueen/MuzzleFlashBeetleSpit.prefab": return Effect(name, 0.5f, "Bugs");
                case "RoR2/Base/Mage/MageFlamethrowerEffect.prefab": return Effect(name, 3f, "Flames");
                case "RoR2/Base/PortalShop/PortalShop.prefab": return Portal(name);
                case "RoR2/Base/Common/Tier1Def.asset": return TierDef(name, ItemTier.Tier1);
                case "RoR2/Base/Common/Tier2Def.asset": return TierDef(name, ItemTier.Tier2);
                case "RoR2/Base/Common/Tier3Def.asset": return TierDef(name, ItemTier.Tier3);
                case "RoR2/Base/Common/LunarTierDef.asset": return TierDef(name, ItemTier.Lunar);
                case "RoR2/Base/Common/VFX/matGlow2Soft.mat": return GlowMaterial(name);
                case "RoR2/Base/Shaders/HGStandard.shader": return Shader.Find("Hopoo Games/Deferred/Standard");
                case "RoR2/Base/moon2/moon2.asset": return Moon(name);
                case "RoR2/Base/SceneGroups/loopSgStage1.asset": return FirstStages(name);
            }
            return null;
        }

        // ---- building blocks

        // An empty prefab root under the inactive holder, so nothing added to it ever runs.
        private static GameObject Prefab(string name)
        {
            if (!holder)
            {
                holder = new GameObject("GameContent");
                holder.SetActive(false);
                // Game assets are not tied to any scene. Without this call a scene change would
                // destroy every built prefab while the cache still held it, and Load would then
                // return null for that address.
                Object.DontDestroyOnLoad(holder);
            }
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            go.layer = parent.layer;
            return go;
        }

        private static Material Lit(string name, Color color)
        {
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name };
            material.SetColor("_Color", color);
            return material;
        }

        // Effect materials tint a remap texture.
        private static Material Glowing(string name, Color tint)
        {
            var material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = name };
            material.SetColor("_TintColor", tint);
            // The remap texture is left empty, so these materials show only their tint, unlike the
            // game's effect materials, which come with remap textures.
            material.SetTexture("_RemapTex", null);
            material.SetFloat("_Boost", 1f);
            return material;
        }

        private static MeshRenderer Mesh(GameObject parent, string name, Vector3 localPosition, Material material)
        {
            GameObject go = Child(parent, name, localPosition);
            // The MeshFilter gets no mesh, so the renderer has nothing to draw, while the game's
            // prefabs carry real meshes.
            go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        // ---- bodies

        // The parts every body prefab has: identity, body, health, team, machines and the death
        // and reward settings. Returns the Body machine.
        private static CharacterBody BodyCore(GameObject go, string nameToken, float health, float damage, float speed,
            HullClassification hull, out EntityStateMachine bodyMachine, out EntityStateMachine weaponMachine)
        {
            go.layer = LayerIndex.body.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<CharacterNetworkTransform>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = nameToken;
            body.baseMaxHealth = health;
            body.baseDamage = damage;
            body.baseMoveSpeed = speed;
            body.hullClassification = hull;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<InputBankTest>();

            bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };

            var skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>();
            go.AddComponent<CameraTargetParams>();
            go.AddComponent<SfxLocator>();
            go.AddComponent<DeathRewards>().expReward = 10;
            go.AddComponent<EquipmentSlot>();
            go.AddComponent<AkGameObj>();
            go.AddComponent<AssignTeamFilterToProjectile>();
            return body;
        }

        // ModelBase/mdl<Name>: a model with a renderer, a child locator, and one main hurtbox
        // (a box of the given size) on the precise-hit layer.
        private static void Model(GameObject go, CharacterBody body, string name, Vector3 hurtBoxSize, float baseHeight)
        {
            GameObject modelBase = Child(go, "ModelBase", new Vector3(0f, baseHeight, 0f));
            GameObject model = Child(modelBase, "mdl" + name, Vector3.zero);
            MeshRenderer renderer = Mesh(model, name + "Mesh", Vector3.zero, Lit("mat" + name, new Color(0.5f, 0.45f, 0.4f)));

            GameObject box = Child(model, "HurtBox", new Vector3(0f, hurtBoxSize.y * 0.5f, 0f));
            box.layer = LayerIndex.entityPrecise.intVal;
            box.AddComponent<BoxCollider>().size = hurtBoxSize;
            var hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;

            model.AddComponent<ChildLocator>().transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Chest", transform = box.transform }
            };
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial }
            };

            var locator = go.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
        }

        private static GameObject WalkingBody(string name, string nameToken, float health, float damage, float speed,
            float radius, float height, HullClassification hull)
        {
            GameObject go = Prefab(name);
            CharacterBody body = BodyCore(go, nameToken, health, damage, speed, hull, out EntityStateMachine bodyMachine, out EntityStateMachine weaponMachine);
            body.aimOriginTransform = Child(go, "AimOrigin", new Vector3(0f, height * 0.4f, 0f)).transform;
            var rigidbody = go.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            go.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            go.AddComponent<CharacterMotor>();
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };
            go.AddComponent<CharacterEmoteDefinitions>();
            go.AddComponent<Interactor>();
            Model(go, body, name.Replace("Body", ""), new Vector3(radius * 2f, height, radius * 2f), -height * 0.5f);
            go.AddComponent<CharacterDirection>().targetTransform = go.GetComponent<ModelLocator>().modelBaseTransform;
            return go;
        }

        // A floating body with no motor: it stays where it is put.
        private static GameObject FlyingBody(string name)
        {
            GameObject go = Prefab(name);
            CharacterBody body = BodyCore(go, "VAGRANT_BODY_NAME", 2100f, 15f, 6f, HullClassification.BeetleQueen, out _, out _);
            body.isChampion = true;
            var rigidbody = go.AddComponent<Rigidbody>();
            rigidbody.useGravity = false;
            go.AddComponent<SphereCollider>().radius = 2.5f;
            go.AddComponent<NetworkedBodyAttachment>();
            go.AddComponent<AimAnimator>();
            Model(go, body, "Vagrant", new Vector3(5f, 5f, 5f), -2.5f);
            return go;
        }

        // A still, breakable body on the neutral team.
        private static GameObject PotBody(string name)
        {
            GameObject go = Prefab(name);
            CharacterBody body = BodyCore(go, "EXPLOSIVEPOT_BODY_NAME", 60f, 0f, 0f, HullClassification.Human, out EntityStateMachine bodyMachine, out _);
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.GetComponent<TeamComponent>().teamIndex = TeamIndex.Neutral;
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>().radius = 0.8f;
            Model(go, body, "ExplosivePot", new Vector3(1.4f, 1.6f, 1.4f), 0f);
            return go;
        }

        // A master for the body at bodyAddress, with an AI (no skill drivers of its own).
        private static GameObject Master(string name, string bodyAddress, bool walker)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = (GameObject)Load(bodyAddress, typeof(GameObject));
            master.teamIndex = TeamIndex.Monster;
            go.AddComponent<Inventory>();
            go.AddComponent<EntityStateMachine>().customName = "AI";
            go.AddComponent<BaseAI>();
            var chase = go.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.movementType = walker ? AISkillDriver.MovementType.ChaseMoveTarget : AISkillDriver.MovementType.Stop;
            return go;
        }

        // ---- projectiles

        private static GameObject Projectile(string name, float radius, Color tint)
        {
            GameObject go = Prefab(name);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamFilter>();
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<SphereCollider>().radius = radius;

            GameObject ghost = Prefab(name + "Ghost");
            ghost.AddComponent<ProjectileGhostController>();
            Mesh(ghost, "Orb", Vector3.zero, Glowing("mat" + name, tint));
            go.AddComponent<ProjectileController>().ghostPrefab = ghost;
            return go;
        }

        // A lobbed glob that bursts where it lands and leaves an acid pool.
        private static GameObject Spit(string name)
        {
            GameObject go = Projectile(name, 0.5f, new Color(1f, 0.8f, 0.2f));
            go.AddComponent<Rigidbody>().drag = 0.5f;
            var simple = go.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 40f;
            simple.lifetime = 6f;
            var explosion = go.AddComponent<ProjectileImpactExplosion>();
            explosion.blastRadius = 4f;
            explosion.blastDamageCoefficient = 1f;
            explosion.lifetime = 5f;
            explosion.explosionEffect = (GameObject)Load("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab", typeof(GameObject));
            explosion.impactEffect = (GameObject)Load("RoR2/Base/BeetleQueen/MuzzleFlashBeetleSpit.prefab", typeof(GameObject));
            explosion.fireChildren = true;
            explosion.childrenCount = 1;
            explosion.childrenDamageCoefficient = 0.5f;
            explosion.childrenProjectilePrefab = (GameObject)Load("RoR2/Base/BeetleQueen/BeetleQueenAcid.prefab", typeof(GameObject));
            explosion.applyDot = true;
            return go;
        }

        // A puddle that hurts what stands in it.
        private static GameObject Acid(string name)
        {
            GameObject go = Projectile(name, 0.5f, new Color(0.6f, 1f, 0.2f));
            go.transform.localScale = new Vector3(4f, 1f, 4f);
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 1f);
            var zone = go.AddComponent<ProjectileDotZone>();
            zone.lifetime = 5f;
            zone.damageCoefficient = 0.25f;
            zone.fireFrequency = 4f;
            zone.resetFrequency = 2f;
            return go;
        }

        // ---- effects

        // An effect spawned through EffectManager (localDuration 0), or a local one (a charge, a
        // flame) that lasts localDuration seconds; parts are its named particle children.
        private static GameObject Effect(string name, float localDuration, params string[] parts)
        {
            GameObject go = Prefab(name);
            if (localDuration <= 0f)
            {
                go.AddComponent<EffectComponent>();
                go.AddComponent<VFXAttributes>();
            }
            else
            {
                go.AddComponent<ScaleParticleSystemDuration>().newDuration = localDuration;
            }
            Mesh(go, "Flash", Vector3.zero, Glowing("mat" + name, new Color(1f, 0.6f, 0.3f)));
            foreach (string part in parts)
            {
                GameObject child = Child(go, part, Vector3.zero);
                child.AddComponent<ParticleSystem>();
                var particles = child.GetComponent<ParticleSystemRenderer>();
                if (!particles) particles = child.AddComponent<ParticleSystemRenderer>();
                particles.sharedMaterial = Glowing("mat" + name + part.Replace(" ", ""), new Color(1f, 0.5f, 0.2f));
            }
            go.AddComponent<Light>().color = new Color(1f, 0.6f, 0.3f);
            return go;
        }

        // ---- the rest

        // A portal: usable (GenericInteraction), leading out of the stage (SceneExitController).
        private static GameObject Portal(string name)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<SphereCollider>().radius = 3f;
            go.AddComponent<GenericInteraction>().contextToken = "PORTAL_SHOP_CONTEXT";
            go.AddComponent<SceneExitController>().useRunNextStageScene = true;
            Mesh(go, "PortalSurface", new Vector3(0f, 3f, 0f), Glowing("matPortalShop", new Color(0.3f, 0.6f, 1f)));
            Child(go, "PortalLight", new Vector3(0f, 3f, 0f)).AddComponent<Light>().color = new Color(0.3f, 0.6f, 1f);
            return go;
        }

        private static ItemTierDef TierDef(string name, ItemTier tier)
        {
            // Only the tier is set; every other ItemTierDef setting the game's tier assets fill in
            // (colours, highlight, scrap and drop settings) stays at its default.
            var def = ScriptableObject.CreateInstance<ItemTierDef>();
            def.name = name;
            def.tier = tier;
            return def;
        }

        private static Material GlowMaterial(string name)
        {
            Material material = Glowing(name, Color.white);
            material.SetFloat("_AlphaBoost", 1f);
            material.SetFloat("_AlphaBias", 0f);
            material.SetFloat("_InvFade", 1f);
            return material;
        }

        // The moon stage, with its two music tracks and its portal look (the registered scene of
        // that name when there is one).
        private static SceneDef Moon(string name)
        {
            SceneDef registered = SceneCatalog.FindSceneDef(name);
            if (registered) return registered;
            var scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.name = name;
            scene.cachedName = name;
            scene.sceneType = SceneType.Stage;
            scene.validForRandomSelection = false;
            scene.mainTrack = Track("muMoonMain", "The moon, exploring");
            scene.bossTrack = Track("muMoonBoss", "The moon, boss fight");
            scene.portalMaterial = Glowing("matMoonPortal", new Color(0.4f, 0.8f, 1f));
            return scene;
        }

        private static MusicTrackDef Track(string name, string comment)
        {
            var track = ScriptableObject.CreateInstance<MusicTrackDef>();
            track.name = name;
            track.cachedName = name;
            track.comment = comment;
            return track;
        }

        // The stages a loop starts on: the registered scenes of stage order 1.
        private static SceneCollection FirstStages(string name)
        {
            // Load builds this only once, so it holds the stage-1 scenes registered by that
            // moment; stages registered later are never added, and every entry gets the same
            // weight of 1.
            var collection = ScriptableObject.CreateInstance<SceneCollection>();
            collection.name = name;
            var entries = new List<SceneCollection.SceneEntry>();
            foreach (SceneDef scene in SceneCatalog.allSceneDefs)
                if (scene && scene.stageOrder == 1 && scene.sceneType == SceneType.Stage)
                    entries.Add(new SceneCollection.SceneEntry { sceneDef = scene, weight = 1f });
            collection.sceneEntries = entries.ToArray();
            return collection;
        }
    }
}

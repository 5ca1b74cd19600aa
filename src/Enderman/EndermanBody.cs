/*
 * Builds the Enderman's body and master prefabs at load time by cloning Imp's prefabs and
 * stripping them down to the component names in keep. The stripped prefabs are then rewired with
 * new stats, a pixel model, two state machines, two skills and three AI drivers, and registered
 * through R2API's ContentAddition. Init fixes the order: the effects first, then BuildBody, then
 * BuildMaster, then EndermanWaves.Init. BuildMaster reads bodyPrefab, and MakeSkill adds
 * components to it, so both depend on BuildBody having run. The static prefab and effect fields
 * are shared with other code; EndermanFx.Poof reads blinkEffect.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TheEndMod.Dragon;
namespace TheEndMod.Enderman
{
    internal static class EndermanBody
    {
        public const string BodyName = "EndermanBody";

        /// <summary>
        /// All four stay null until Init runs, which is why EndermanFx.Poof checks blinkEffect
        /// before spawning it.
        /// </summary>
        public static GameObject bodyPrefab, masterPrefab, blinkEffect, hitEffect;

        // Only the real pipelines stay: what HealthComponent/CharacterBody/model locomotion/netcode read
        private static readonly HashSet<string> keep = new HashSet<string>
        {
            "Transform","NetworkIdentity","CharacterBody","HealthComponent","TeamComponent",
            "InputBankTest","CharacterNetworkTransform","Rigidbody","CapsuleCollider",
            "KinematicCharacterMotor","CharacterMotor","CharacterDirection",
            "ModelLocator","SkillLocator","GenericSkill","EntityStateMachine","NetworkStateMachine",
            "CameraTargetParams","SfxLocator","DeathRewards","CharacterDeathBehavior",
            "SetStateOnHurt","EquipmentSlot","AkGameObj","Interactor","InteractionDriver",
            "CharacterEmoteDefinitions","ExpansionRequirementComponent","AssignTeamFilterToProjectile"
        };

        public static void Init()
        {
            // The false argument skips network registration for the effect clones.
            blinkEffect = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/Imp/ImpBlinkEffect.prefab"), "EndermanBlinkEffect", false);
            DragonAssets.Recolor(blinkEffect, DragonAssets.Purple);
            ContentAddition.AddEffect(blinkEffect);

            hitEffect = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/Imp/ImpactImpSwipe.prefab"), "EndermanHitEffect", false);
            DragonAssets.Recolor(hitEffect, DragonAssets.Purple);
            ContentAddition.AddEffect(hitEffect);

            BuildBody();
            // Must follow BuildBody, because the master's CharacterMaster.bodyPrefab is set from
            // the field that BuildBody fills.
            BuildMaster();
            EndermanWaves.Init();

            LanguageAPI.Add("THEEND_ENDERMAN_NAME", "Enderman");
            // MakeSkill builds its token names by appending _NAME and _DESC to
            // "THEEND_ENDERMAN_PRIMARY" or "THEEND_ENDERMAN_UTILITY", which gives exactly these
            // keys.
            LanguageAPI.Add("THEEND_ENDERMAN_PRIMARY_NAME", "Void Slam");
            LanguageAPI.Add("THEEND_ENDERMAN_PRIMARY_DESC", "Raise both arms and slam whatever is in front.");
            LanguageAPI.Add("THEEND_ENDERMAN_UTILITY_NAME", "Ender Step");
            LanguageAPI.Add("THEEND_ENDERMAN_UTILITY_DESC", "Teleport behind the target.");
        }

        private static void BuildBody()
        {
            bodyPrefab = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/Imp/ImpBody.prefab"), BodyName);

            // pixel hitbox rides on the model (see EndermanModel), and the parent drops so the
            // boxes' feet reach the ground
            var oldCol = bodyPrefab.GetComponent<CapsuleCollider>();
            // This is the bottom of the capsule relative to the body root: a centre y of 0 and a
            // height of 2 give -1. Without a collider the value falls back to -1.
            float groundOffset = oldCol ? oldCol.center.y - oldCol.height * 0.5f : -1f;
            var ml = bodyPrefab.GetComponent<ModelLocator>();
            // Destroying the model base also takes the model under it, so the model itself is only
            // destroyed directly when no base is assigned.
            if (ml.modelBaseTransform) UnityEngine.Object.DestroyImmediate(ml.modelBaseTransform.gameObject);
            else if (ml.modelTransform) UnityEngine.Object.DestroyImmediate(ml.modelTransform.gameObject);

            // Purge Imp's gameplay components, repeated because removing one component can
            // leave others behind that were attached alongside it
            for (int pass = 0; pass < 4; pass++)
                foreach (var c in bodyPrefab.GetComponents<Component>())
                    if (c && !keep.Contains(c.GetType().Name))
                    {
                        TheEndPlugin.log.LogDebug("Enderman body: removing " + c.GetType().Name);
                        // DestroyImmediate removes the component right away, so the next pass's
                        // GetComponents no longer returns it. Matching uses the short type name
                        // only.
                        UnityEngine.Object.DestroyImmediate(c);
                    }

            // Both components are in keep, so they survive the purge.
            var body = bodyPrefab.GetComponent<CharacterBody>();
            var hc = bodyPrefab.GetComponent<HealthComponent>();

            body.baseNameToken = "THEEND_ENDERMAN_NAME";
            body.subtitleNameToken = "";
            body.baseMaxHealth = 190f;
            // The level values are fixed ratios of the base values: 57 is 30% of 190, and 2.8 is
            // 20% of 14.
            body.levelMaxHealth = 57f;
            body.baseRegen = 0.3f;
            body.levelRegen = 0.06f;
            body.baseDamage = 14f;
            body.levelDamage = 2.8f;
            body.baseArmor = 10f;
            body.levelArmor = 0f;
            // deliberately fast
            body.baseMoveSpeed = 10f;
            body.levelMoveSpeed = 0f;
            // The sprint speed works out to 10 × 1.45 = 14.5 units per second, which the sprinting
            // Chase driver uses. That is far below the 40 that EndermanAnimator discards as a
            // teleport.
            body.sprintingSpeedMultiplier = 1.45f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 0f;
            // Turned off so that the level values set above are used as written rather than
            // derived from the base values.
            body.autoCalculateLevelStats = false;
            body.isChampion = false;
            // human hull so he fits through doorways
            body.hullClassification = HullClassification.Human;
            body.bodyColor = DragonAssets.Purple;
            body.portraitIcon = MakePortrait();
            body.preferredInitialStateType = new SerializableEntityStateType(typeof(EndermanSpawn));

            body.aimOriginTransform = new GameObject("AimOrigin").transform;
            body.aimOriginTransform.SetParent(bodyPrefab.transform, false);
            // The aim point is 3.1 units above the ground, since groundOffset is the capsule's
            // bottom.
            body.aimOriginTransform.localPosition = new Vector3(0f, groundOffset + 3.1f, 0f);

            // a separate parent at ground height so the pixel boxes' feet reach the ground
            var modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(bodyPrefab.transform, false);
            // EndermanAnimator.Start sets this same height again on each spawned instance, from
            // the live collider.
            modelBase.localPosition = new Vector3(0f, groundOffset, 0f);
            // the body's core sits 1.8 above the model base
            var coreTarget = new GameObject("Core").transform;
            coreTarget.SetParent(modelBase, false);
            // The core is 1.8 units above the ground. With PixelScale 0.07, that is about pixel
            // 25.7, inside the torso box.
            coreTarget.localPosition = new Vector3(0f, 1.8f, 0f);
            body.coreTransform = coreTarget;
            // Build parents the model under modelBase and attaches hurtboxes that point at hc.
            var model = EndermanModel.Build(modelBase, body, hc);
            ml.modelTransform = model;

            ml.modelBaseTransform = modelBase;
            ml.autoUpdateModelTransform = true;
            ml.dontDetatchFromParent = true;
            ml.noCorpse = true;
            ml.normalizeToFloor = false;

            var dir = bodyPrefab.GetComponent<CharacterDirection>();
            if (dir)
            {
                // The direction component turns modelBase, and no Animator is involved;
                // EndermanAnimator poses the model's parts instead.
                dir.targetTransform = modelBase;
                dir.modelAnimator = null;
            }
            var rewards = bodyPrefab.GetComponent<DeathRewards>();
            // Drops the logbook unlock inherited from Imp.
            if (rewards) rewards.logUnlockableDef = null;

            // EndermanController looks up the "Weapon" machine by name to start its dodge
            // teleport, so that customName must not change.
            bodyPrefab.AddComponent<EndermanController>();

            // ----- state machines: body machine (spawn/death) + weapon machine (skills) -----
            var stateMachines = bodyPrefab.GetComponents<EntityStateMachine>();
            var deathMachine = stateMachines.FirstOrDefault(m => m.customName == "Body");
            var idleMachine = stateMachines.FirstOrDefault(m => m.customName == "Weapon");
            // The "Weapon" machine is added here only if Imp's clone lacks one.
            if (!idleMachine)
            {
                idleMachine = bodyPrefab.AddComponent<EntityStateMachine>();
                idleMachine.customName = "Weapon";
            }
            deathMachine.initialStateType = new SerializableEntityStateType(typeof(EndermanSpawn));
            deathMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            idleMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            idleMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            // stateMachines was captured before any AddComponent, so a freshly added Weapon
            // machine is not in the array. Every inherited machine other than the two kept ones is
            // destroyed.
            foreach (var m in stateMachines)
                if (m != deathMachine && m != idleMachine)
                    UnityEngine.Object.DestroyImmediate(m);
            // Only these two machines are synced over the network.
            bodyPrefab.GetComponent<NetworkStateMachine>().stateMachines = new[] { deathMachine, idleMachine };

            var death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            death.deathStateMachine = deathMachine;
            death.deathState = new SerializableEntityStateType(typeof(EndermanDeath));
            // On death the Body machine enters EndermanDeath, and the Weapon machine is the one
            // listed as the idle machine.
            death.idleStateMachine = new[] { idleMachine };

            // hurt states run on the body machine
            var hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                // Hurt states replace whatever is running on the Body machine, so a hit can
                // interrupt locomotion but the Weapon machine is only listed as the idle machine.
                hurt.targetStateMachine = deathMachine;
                hurt.idleStateMachine = new[] { idleMachine };
            }

            // ----- skills (fresh primary/utility on new defs) -----
            var skills = bodyPrefab.GetComponent<SkillLocator>();
            // Imp's skill components go, and MakeSkill adds one new GenericSkill for each slot
            // that gets filled.
            foreach (var gs in bodyPrefab.GetComponents<GenericSkill>())
                UnityEngine.Object.DestroyImmediate(gs);
            // The primary has a 0.8 s cooldown and the utility 7 s. Secondary and special are left
            // empty.
            skills.primary = MakeSkill("Primary", "THEEND_ENDERMAN_PRIMARY", typeof(EndermanSlam), 0.8f);
            skills.secondary = null;
            skills.utility = MakeSkill("Utility", "THEEND_ENDERMAN_UTILITY", typeof(EndermanTeleport), 7f);
            skills.special = null;

            // Registers the four custom states with the content system.
            foreach (var t in new[] { typeof(EndermanSpawn), typeof(EndermanDeath),
                                      typeof(EndermanSlam), typeof(EndermanTeleport) })
                ContentAddition.AddEntityState(t, out _);

            ContentAddition.AddBody(bodyPrefab);
        }

        /// <summary>
        /// Makes a one-charge skill that runs state on the Weapon machine. Because the cooldown
        /// starts when the skill ends, the time between uses is the state's length plus the
        /// cooldown.
        /// </summary>
        private static GenericSkill MakeSkill(string slot, string token, Type state, float cooldown)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "Enderman" + slot;
            def.name = def.skillName;
            def.skillNameToken = token + "_NAME";
            def.skillDescriptionToken = token + "_DESC";
            def.activationState = new SerializableEntityStateType(state);
            // This must match the customName given to the second machine in BuildBody.
            def.activationStateMachineName = "Weapon";
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.interruptPriority = InterruptPriority.Skill;
            def.isCombatSkill = true;
            def.beginSkillCooldownOnSkillEnd = true;
            // Only the primary stops sprinting, so the teleport can fire mid-sprint.
            def.cancelSprintingOnActivation = slot == "Primary";
            def.canceledFromSprinting = false;
            def.mustKeyPress = false;
            ContentAddition.AddSkillDef(def);

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Enderman" + slot + "Family";
            // The family holds a single variant, so the new skill is the only one the slot can
            // hold.
            family.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillName, false, null) }
            };
            ContentAddition.AddSkillFamily(family);

            var gs = bodyPrefab.AddComponent<GenericSkill>();
            // The family is set directly on the new component, and skillName links the component
            // to its SkillDef.
            gs._skillFamily = family;
            gs.skillName = def.skillName;
            return gs;
        }
        private static void BuildMaster()
        {
            masterPrefab = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/Imp/ImpMaster.prefab"), "EndermanMaster");
            // Imp's own drivers are removed so that only the three below remain.
            foreach (var sd in masterPrefab.GetComponents<AISkillDriver>())
                UnityEngine.Object.DestroyImmediate(sd);
            masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;

            // AI drivers are checked in component order, and the first one that fits is used. At 3
            // units the Slam driver wins. At 10 units the target is out of Slam's 5.5 range and
            // inside Teleport's 16 minimum, so the Enderman chases. At 40 units it teleports if
            // the utility is ready, and chases otherwise.
            Driver("Slam", SkillSlot.Primary, 0f, 5.5f, false);
            Driver("TeleportToTarget", SkillSlot.Utility, 16f, 150f, false);
            Driver("Chase", SkillSlot.None, 0f, float.PositiveInfinity, true);

            ContentAddition.AddMaster(masterPrefab);
        }

        private static void Driver(string name, SkillSlot slot, float minDistance, float maxDistance, bool sprint)
        {
            var d = masterPrefab.AddComponent<AISkillDriver>();
            d.customName = name;
            d.skillSlot = slot;
            // The Chase driver has no skill to wait on, so it always qualifies as the fallback.
            d.requireSkillReady = slot != SkillSlot.None;
            d.minDistance = minDistance;
            d.maxDistance = maxDistance;
            d.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            d.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            d.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            d.shouldSprint = sprint;
            // Only the slam needs line of sight, so a teleport can be chosen while the target is
            // hidden.
            d.selectionRequiresTargetLoS = slot == SkillSlot.Primary;
        }
        private static Texture2D MakePortrait()
        {
            // Point filtering keeps the 32×32 pixels hard-edged when the portrait is scaled up.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    Color c = new Color(0.12f, 0.08f, 0.18f);
                    // This is the dark face square, inset from the violet border.
                    if (x >= 4 && x < 28 && y >= 2 && y < 28) c = new Color(0.07f, 0.06f, 0.08f);
                    // The eye bands are rows 15–17, covering columns 6–13 and 18–25.
                    bool eyes = y >= 15 && y < 18 && (x >= 6 && x < 14 || x >= 18 && x < 26);
                    bool pupils = y >= 15 && y < 18 && (x == 9 || x == 10 || x == 21 || x == 22);
                    if (eyes) c = new Color(0.8f, 0.25f, 1f);
                    // Pupils come after the eye bands, so their two-pixel columns brighten them from
                    // inside.
                    if (pupils) c = new Color(1f, 0.75f, 1f);
                    // The array is laid out row by row. Unity's SetPixels reads the first row as
                    // the bottom of the texture, so y counts up from the bottom.
                    px[y * 32 + x] = c;
                }
            tex.SetPixels(px);
            // Apply uploads the pixel array to the GPU texture.
            tex.Apply();
            return tex;
        }
    }
}

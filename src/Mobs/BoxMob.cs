/*
 * Turns a cloned base body and master prefab into a new mob from a spec. BuildBody copies the
 * body, strips its model and every component whose type name isn't in the keep set, writes the
 * spec's stats, and adds aim and model-base transforms. It then passes the model base to the
 * spec's model builder and rewires death and hurt handling onto a Body/Weapon pair of state
 * machines, leaving the body with no skills. Callers then use AddSkill, BuildMaster (which clears
 * the cloned AI drivers so Driver can add new ones in priority order) and Register, in that order.
 * BoxMobFeet re-seats the model base on the capsule floor when the model starts.
 */
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TheEndMod.Mobs
{
    /// <summary>
    /// Shared machinery for the small pixel-art mobs in this mod: the body, the master, the skills and the AI
    /// drivers, so each mob file is mostly "here is the model and the numbers".
    /// </summary>
    internal static class BoxMob
    {
        /// <summary>
        /// Matched against each component's short type name, so a component survives stripping only
        /// if its class name appears here, whatever its namespace.
        /// </summary>
        private static readonly HashSet<string> keep = new HashSet<string>
        {
            "Transform", "NetworkIdentity", "CharacterBody", "HealthComponent", "TeamComponent", "InputBankTest",
            "CharacterNetworkTransform", "Rigidbody", "CapsuleCollider", "KinematicCharacterMotor", "CharacterMotor",
            "CharacterDirection", "ModelLocator", "SkillLocator", "GenericSkill", "EntityStateMachine",
            "NetworkStateMachine", "CameraTargetParams", "SfxLocator", "DeathRewards", "CharacterDeathBehavior",
            "SetStateOnHurt", "EquipmentSlot", "AkGameObj", "Interactor", "InteractionDriver",
            "CharacterEmoteDefinitions", "ExpansionRequirementComponent", "AssignTeamFilterToProjectile"
        };

        public static GameObject BuildBody(MobSpec s)
        {
            // The clone is named from the spec, e.g. "Endermite" becomes "EndermiteBody".
            var body = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(s.baseBody), s.name + "Body");
            var capsule = body.GetComponent<CapsuleCollider>();
            // Only resizes when the spec gives a size and the clone has a capsule; x is the radius
            // and y the height.
            if (s.capsule.HasValue && capsule) ResizeCapsule(body, capsule, s.capsule.Value.x, s.capsule.Value.y);
            // Bottom of the capsule in body-local space, read after any resize; falls back to -1
            // when there is no capsule. Example: center 0, height 1 gives -0.5.
            float footY = capsule ? capsule.center.y - capsule.height * 0.5f : -1f;

            // ----- strip the borrowed model
            var ml = body.GetComponent<ModelLocator>();
            // Prefers to remove the whole model base and falls back to the model transform alone,
            // so the borrowed visuals are gone before the new model is built.
            if (ml.modelBaseTransform) UnityEngine.Object.DestroyImmediate(ml.modelBaseTransform.gameObject);
            else if (ml.modelTransform) UnityEngine.Object.DestroyImmediate(ml.modelTransform.gameObject);

            // Unity refuses to destroy a component while another one still requires it, so a
            // single sweep can leave some behind; each extra pass removes those whose dependents
            // went in the pass before.
            for (int pass = 0; pass < 4; pass++)
                foreach (var c in body.GetComponents<Component>())
                    if (c && !keep.Contains(c.GetType().Name)) UnityEngine.Object.DestroyImmediate(c);

            // ----- body stats
            var cb = body.GetComponent<CharacterBody>();
            var hc = body.GetComponent<HealthComponent>();

            cb.baseNameToken = s.nameToken;
            cb.subtitleNameToken = s.subtitleToken;
            cb.baseMaxHealth = s.hp; cb.levelMaxHealth = s.hpPerLevel;
            // Regen gains 20% of its base value per level, e.g. regen 1 grows by 0.2 each level.
            cb.baseRegen = s.regen; cb.levelRegen = s.regen * 0.2f;
            cb.baseDamage = s.damage; cb.levelDamage = s.damagePerLevel;
            // Armor and move speed get no per-level growth, so only health, regen and damage scale
            // with level.
            cb.baseArmor = s.armor; cb.levelArmor = 0f;
            cb.baseMoveSpeed = s.moveSpeed; cb.levelMoveSpeed = 0f;
            // Acceleration is at least six times move speed, e.g. moveSpeed 12 gives at least 72,
            // while a base value that is already higher is kept.
            cb.baseAcceleration = Mathf.Max(cb.baseAcceleration, s.moveSpeed * 6f);
            cb.sprintingSpeedMultiplier = s.sprint;
            cb.baseAttackSpeed = 1f; cb.baseCrit = 0f;
            cb.baseMaxShield = 0f; cb.levelMaxShield = 0f;
            // Jump power is raised to 12 unless the base body already jumps harder.
            cb.baseJumpPower = Mathf.Max(cb.baseJumpPower, 12f);
            // Turned off so the hand-set level values above are used as written.
            cb.autoCalculateLevelStats = false;
            cb.rootMotionInMainState = false;
            cb.isChampion = s.champion;
            cb.hullClassification = s.hull;
            cb.bodyColor = s.color;
            // OR adds the spec's flags on top of the cloned body's own flags instead of replacing
            // them.
            cb.bodyFlags |= s.extraFlags;
            // Without a spec portrait the base body's icon stays.
            if (s.portrait) cb.portraitIcon = s.portrait;
            if (s.spawnState != null) cb.preferredInitialStateType = new SerializableEntityStateType(s.spawnState);

            // ----- aim transform and model base
            var aim = new GameObject("AimOrigin").transform;
            aim.SetParent(body.transform, false);
            // Aim height is measured from the feet, not the body origin; with feet at -0.5 and
            // aimHeight 0.4, aim sits at -0.1.
            aim.localPosition = new Vector3(0f, footY + s.aimHeight, 0f);
            cb.aimOriginTransform = aim;

            var basePivot = new GameObject("ModelBase").transform;
            basePivot.SetParent(body.transform, false);
            basePivot.localPosition = new Vector3(0f, footY, 0f);

            // The model is built under the feet-level pivot, and the builder must return the model
            // root, which gets BoxMobFeet so the pivot is re-seated at runtime.
            var model = s.buildModel(basePivot, cb, hc);
            model.gameObject.AddComponent<BoxMobFeet>();

            // The locator now points at the new model and pivot, with corpse handling and floor
            // normalisation turned off.
            ml.modelTransform = model;
            ml.modelBaseTransform = basePivot;
            ml.autoUpdateModelTransform = true;
            ml.dontDetatchFromParent = true;
            ml.noCorpse = true;
            ml.normalizeToFloor = false;

            var dir = body.GetComponent<CharacterDirection>();
            // Facing rotates the model pivot, with no animator driven.
            if (dir) { dir.targetTransform = basePivot; dir.modelAnimator = null; }
            var dr = body.GetComponent<DeathRewards>();
            if (dr) dr.logUnlockableDef = null;

            // ----- state machines
            var smArr = body.GetComponents<EntityStateMachine>();
            // Machines are found by the names the base body uses; the code goes on to use bodySM
            // without a null check, so the base body must have one named "Body".
            var bodySM = smArr.FirstOrDefault(m => m.customName == "Body");
            var weaponSM = smArr.FirstOrDefault(m => m.customName == "Weapon");
            // Skills created by AddSkill fire on a machine named "Weapon", so one is added when
            // the base body lacks it.
            if (!weaponSM) { weaponSM = body.AddComponent<EntityStateMachine>(); weaponSM.customName = "Weapon"; }

            // The body starts in the spawn state when one is given, else straight in the main
            // state.
            bodySM.initialStateType = new SerializableEntityStateType(s.spawnState ?? s.mainState);
            bodySM.mainStateType = new SerializableEntityStateType(s.mainState);
            weaponSM.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            weaponSM.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            // Any other machine from the clone is destroyed so only these two exist and are synced
            // on the next line.
            foreach (var extra in smArr)
                if (extra != bodySM && extra != weaponSM) UnityEngine.Object.DestroyImmediate(extra);
            body.GetComponent<NetworkStateMachine>().stateMachines = new[] { bodySM, weaponSM };

            var death = body.GetComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodySM;
            death.deathState = new SerializableEntityStateType(s.deathState ?? typeof(EntityStates.GenericCharacterDeath));
            // On death the body machine takes the death state and the weapon machine is idled.
            death.idleStateMachine = new[] { weaponSM };

            var hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                hurt.targetStateMachine = bodySM;
                hurt.idleStateMachine = new[] { weaponSM };
                // Hurt still targets the body machine, but the mob is never hit-stunned.
                hurt.canBeHitStunned = false;
            }

            // ----- skills: strip the clone's own
            var skills = body.GetComponent<SkillLocator>();
            // Every cloned skill is destroyed and the four slots cleared; AddSkill must be called
            // after BuildBody to give the mob any skills.
            foreach (var g in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(g);
            skills.primary = skills.secondary = skills.utility = skills.special = null;

            // Spawn and death states are registered with content here; null entries are skipped.
            foreach (var t in new[] { s.spawnState, s.deathState })
                if (t != null) ContentAddition.AddEntityState(t, out _);
            return body;
        }

        /// <summary>
        /// Keeps the capsule's bottom fixed while changing its size. Example: center 0 and height 2
        /// put the bottom at -1; a new height of 1 gives a center of -0.5. The kinematic motor gets
        /// the same dimensions, and a failure there is logged as a warning instead of aborting the
        /// build.
        /// </summary>
        private static void ResizeCapsule(GameObject body, CapsuleCollider capsule, float radius, float height)
        {
            // Keep the feet on the floor.
            float centerY = capsule.center.y - capsule.height * 0.5f + height * 0.5f;
            capsule.radius = radius;
            capsule.height = height;
            capsule.center = new Vector3(0f, centerY, 0f);
            try
            {
                var kcm = body.GetComponent<KinematicCharacterMotor>();
                if (kcm) kcm.SetCapsuleDimensions(radius, height, centerY);
            }
            catch (Exception ex) { TheEndPlugin.log.LogWarning("capsule resize: " + ex.Message); }
        }

        public static GenericSkill AddSkill(GameObject body, string prefix, string slot, string token,
                                            Type state, float cooldown, int stock = 1)
        {
            // Builds a one-variant skill family around a new SkillDef named prefix + slot, e.g.
            // "EndermitePrimary", which the GenericSkill then points at.
            var def = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
            def.skillName = prefix + slot;
            def.name = def.skillName;
            // Display text is looked up as token + "_NAME" and token + "_DESC", so the caller must
            // register both strings.
            def.skillNameToken = token + "_NAME";
            def.skillDescriptionToken = token + "_DESC";
            def.activationState = new SerializableEntityStateType(state);
            // Runs on the "Weapon" machine that BuildBody guarantees exists.
            def.activationStateMachineName = "Weapon";
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = stock;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.interruptPriority = InterruptPriority.Skill;
            def.isCombatSkill = true;
            // The cooldown starts when the state ends, not when it begins.
            def.beginSkillCooldownOnSkillEnd = true;
            def.cancelSprintingOnActivation = true;
            def.canceledFromSprinting = false;
            def.mustKeyPress = false;
            ContentAddition.AddSkillDef(def);

            // The activation state is registered with content alongside the skill.
            ContentAddition.AddEntityState(state, out _);

            var family = ScriptableObject.CreateInstance<RoR2.Skills.SkillFamily>();
            family.name = prefix + slot + "Family";
            family.variants = new[] { new RoR2.Skills.SkillFamily.Variant
            {
                skillDef = def,
                viewableNode = new ViewablesCatalog.Node(def.skillName, false, null)
            } };
            ContentAddition.AddSkillFamily(family);

            var gs = body.AddComponent<GenericSkill>();
            gs._skillFamily = family;
            gs.skillName = def.skillName;

            var loc = body.GetComponent<SkillLocator>();
            // The slot string must be one of these four exactly; any other value leaves the skill
            // on the body but bound to no slot.
            switch (slot)
            {
                case "Primary": loc.primary = gs; break;
                case "Secondary": loc.secondary = gs; break;
                case "Utility": loc.utility = gs; break;
                case "Special": loc.special = gs; break;
            }
            return gs;
        }

        public static GameObject BuildMaster(MobSpec s, GameObject body)
        {
            var master = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(s.baseMaster), s.name + "Master");
            // Every driver cloned from the base master is destroyed, so the AI has none until
            // Driver adds them.
            foreach (var d in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(d);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            // Every AI on the master is given full vision.
            foreach (var ai in master.GetComponents<BaseAI>()) ai.fullVision = true;
            return master;
        }

        /// <summary>Skill drivers list; the master AI walks them top to bottom, so order matters.</summary>
        public static AISkillDriver Driver(GameObject master, string name, SkillSlot slot, float minDistance,
                                           float maxDistance, AISkillDriver.MovementType move = AISkillDriver.MovementType.ChaseMoveTarget,
                                           bool sprint = false, bool los = true)
        {
            var d = master.AddComponent<AISkillDriver>();
            d.customName = name;
            d.skillSlot = slot;
            // A movement-only driver (slot None) never waits on a skill being ready.
            d.requireSkillReady = slot != SkillSlot.None;
            d.minDistance = minDistance;
            d.maxDistance = maxDistance;
            d.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            d.movementType = move;
            d.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            d.shouldSprint = sprint;
            // Line of sight is required only for drivers that use a skill; movement drivers are
            // chosen even without it.
            d.selectionRequiresTargetLoS = los && slot != SkillSlot.None;
            return d;
        }

        public static void Register(GameObject body, GameObject master)
        {
            // Both prefabs must be fully built, including skills and drivers, before they are
            // handed to content here.
            ContentAddition.AddBody(body);
            ContentAddition.AddMaster(master);
        }
    }

    /// <summary>
    /// Keeps the visual model's feet on the capsule's floor once the body is live.
    /// </summary>
    internal class BoxMobFeet : MonoBehaviour
    {
        private void Start()
        {
            var capsule = GetComponentInParent<CapsuleCollider>();
            var pivot = transform.parent;
            // Runs on the model root; its parent is the ModelBase pivot, and the pivot is moved
            // only when it sits directly under the capsule's object, back to the capsule's bottom.
            if (capsule && pivot && pivot.parent == capsule.transform)
                pivot.localPosition = new Vector3(0f, capsule.center.y - capsule.height * 0.5f, 0f);
        }
    }
}

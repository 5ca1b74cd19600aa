/*
 * Builds the Ender Dragon boss from the game's Vagrant prefabs and spawns it. Init runs the build
 * steps in order: assets, then the body, then a master that points at that body, then a networked
 * encounter object, then the language tokens. BuildBody clones the Vagrant body, strips it to the
 * `keep` component list, sets stats and rewards, and attaches the replacement model, controllers,
 * the two state machines and the skills. Spawn, on the server only, creates an encounter, summons
 * the master into its CombatSquad, and scales health and damage with the run, the living player
 * count and the players' items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using R2API;

namespace TheEndMod.Dragon
{
    /// <summary>
    /// Stripped-down Vagrant body + master. Build without "clone all components of a body"
    /// headaches: we clone Vagrant's body once, then destroy everything we don't want.
    /// </summary>
    internal static class DragonBody
    {
        /// <summary>
        /// Filled by Init; Spawn and MakeSkill read these, so both depend on Init having run first.
        /// </summary>
        public static GameObject bodyPrefab;
        public static GameObject masterPrefab;
        public static GameObject encounterPrefab;

        public const string BodyName = "EnderDragonBody";

        // Components cloned from Vagrant that the Dragon keeps; everything else is destroyed.
        private static readonly HashSet<string> keep = new HashSet<string>
        {
            "Transform", "NetworkIdentity", "CharacterBody", "HealthComponent", "TeamComponent",
            "InputBankTest", "CharacterNetworkTransform", "Rigidbody", "SphereCollider",
            "CapsuleCollider", "BoxCollider", "ModelLocator", "SkillLocator", "GenericSkill",
            "EntityStateMachine", "NetworkStateMachine", "CameraTargetParams", "SfxLocator",
            "DeathRewards", "CharacterDeathBehavior", "EquipmentSlot", "AkGameObj",
            "ExpansionRequirementComponent", "Interactor", "InteractionDriver",
            "NetworkedBodyAttachment", "AimAnimator", "AssignTeamFilterToProjectile",
        };

        public static void Init()
        {
            // Runs first because BuildBody reads `DragonAssets.Purple` for the body color.
            DragonAssets.Init();
            BuildBody();
            // Must follow BuildBody, since the master's `bodyPrefab` is set from the body built
            // there.
            BuildMaster();
            BuildEncounter();
            Tokens();
        }

        private static void BuildBody()
        {
            bodyPrefab = PrefabAPI.InstantiateClone(Assets.Load<GameObject>("RoR2/Base/Vagrant/VagrantBody.prefab"), BodyName);

            // -- Model: destroy Vagrant's mesh; DragonModel builds the replacement below.
            var loc = bodyPrefab.GetComponent<ModelLocator>();
            // Removes only one object: `modelBaseTransform` if it is set, otherwise
            // `modelTransform`.
            if (loc && loc.modelBaseTransform) GameObject.DestroyImmediate(loc.modelBaseTransform.gameObject);
            else if (loc && loc.modelTransform) GameObject.DestroyImmediate(loc.modelTransform.gameObject);

            // -- Components. Vagrant's are referenced by other components, so we make
            // several passes over the component list until nothing unwanted remains.
            for (int pass = 0; pass < 4; pass++)
            {
                // A component that another component still depends on can't be removed yet, so
                // four passes over a fresh component list give each dependency chain a chance to
                // come apart.
                foreach (var c in bodyPrefab.GetComponents<Component>())
                {
                    // The `c &&` test skips components already destroyed earlier in this same
                    // pass, which compare as false.
                    if (c && !keep.Contains(c.GetType().Name))
                    {
                        TheEndPlugin.log.LogDebug("Dragon body: removing " + c.GetType().Name);
                        GameObject.DestroyImmediate(c);
                    }
                }
            }

            // -- Rigidbody: make it float.
            var rb = bodyPrefab.GetComponent<Rigidbody>();
            // Kinematic with no gravity, so the body keeps its height and motion comes from code
            // rather than from physics.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            // -- Colliders: one big so players can't stand inside it.
            foreach (var col in bodyPrefab.GetComponents<Collider>())
            {
                col.isTrigger = false;
                // Only sphere colliders get the 3-unit radius; all colliders become solid.
                if (col is SphereCollider sc) sc.radius = 3.0f;
            }

            // -- CharacterBody
            var body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "THEEND_DRAGON_NAME";
            body.subtitleNameToken = "THEEND_DRAGON_SUBTITLE";
            body.bodyFlags = CharacterBody.BodyFlags.IgnoreFallDamage | CharacterBody.BodyFlags.ImmuneToGoo | CharacterBody.BodyFlags.ImmuneToExecutes |
                             CharacterBody.BodyFlags.ImmuneToVoidDeath | (CharacterBody.BodyFlags)0x1C000;
            body.isChampion = true;
            // With auto level stats off, health per level comes from `levelMaxHealth`; at level 3
            // the base is 4200 + 1260 × 2 = 6720 before BoostHp items.
            body.baseMaxHealth = 4200f;    // ×Run scaling; finalized in Spawn()
            body.levelMaxHealth = 1260f;
            body.baseRegen = 0f;
            body.levelRegen = 0f;
            body.baseArmor = 20f;
            body.levelArmor = 0f;
            body.baseDamage = 13.5f;
            body.levelDamage = 2.7f;
            body.baseMoveSpeed = 24f;
            body.levelMoveSpeed = 0f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 0f;
            body.baseMaxShield = 0f;
            body.autoCalculateLevelStats = false;
            body.hullClassification = HullClassification.BeetleQueen;
            body.bodyColor = DragonAssets.Purple;
            body.portraitIcon = MakePortrait();
            body.preferredInitialStateType = new SerializableEntityStateType(typeof(DragonSpawn));

            var hc = bodyPrefab.GetComponent<HealthComponent>();
            hc.dontShowHealthbar = false;

            // -- DeathRewards: the boss drop is always the Dragon Egg.
            var rewards = bodyPrefab.GetComponent<DeathRewards>();
            if (rewards)
            {
                rewards.logUnlockableDef = null;
                rewards.bossDropTable = null;
                // The boss drop is named by pickup name. `overrideBossDropRewards` is set together
                // with clearing the drop table, so the encounter drops this pickup.
                rewards.bossPickup = new SerializablePickupIndex { pickupName = Items.DragonEgg.PickupName };
                rewards.overrideBossDropRewards = true;
            }

            // -- Model as a child of the body's root so networking syncs visuals.
            var modelT = DragonModel.Build(bodyPrefab);
            // The model is created only after the old mesh and unwanted components are gone, so
            // the strip passes never see its components.
            loc.modelTransform = modelT;
            loc.modelBaseTransform = modelT.parent;
            // Auto-update and detaching are both off, so the model stays where DragonModel put it
            // under the body root.
            loc.autoUpdateModelTransform = false;
            loc.dontDetatchFromParent = true;
            loc.noCorpse = true;

            // -- DragonController.
            bodyPrefab.AddComponent<DragonController>();
            bodyPrefab.AddComponent<DragonMusic>();

            // -- Two state machines: a "Body" one driving the boss's behavior, and the weapon one.
            // Vagrant already has both; we reuse them so we don't have to worry about networking.
            var states = bodyPrefab.GetComponents<EntityStateMachine>();
            // Looked up by `customName`. If the Vagrant clone has no "Weapon" machine, one is
            // added below.
            var bodySM = states.FirstOrDefault(m => m.customName == "Body");
            var weaponSM = states.FirstOrDefault(m => m.customName == "Weapon");
            if (!weaponSM)
            {
                weaponSM = bodyPrefab.AddComponent<EntityStateMachine>();
                weaponSM.customName = "Weapon";
            }
            // `bodySM` starts in DragonSpawn and falls back to DragonMain; the weapon machine
            // idles until a skill puts a state on it.
            bodySM.initialStateType = new SerializableEntityStateType(typeof(DragonSpawn));
            bodySM.mainStateType = new SerializableEntityStateType(typeof(DragonMain));
            weaponSM.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponSM.mainStateType = new SerializableEntityStateType(typeof(Idle));

            // `states` was read before any weapon machine was added, so an added machine is not in
            // this loop. Every other cloned machine is destroyed.
            foreach (var sm in states)
            {
                if (sm != bodySM && sm != weaponSM) GameObject.DestroyImmediate(sm);
            }

            var net = bodyPrefab.GetComponent<NetworkStateMachine>();
            // Only these two machines are listed for network sync.
            net.stateMachines = new[] { bodySM, weaponSM };

            var deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            // On death the body machine enters DragonDeath while the weapon machine is forced
            // idle.
            deathBehavior.deathStateMachine = bodySM;
            deathBehavior.deathState = new SerializableEntityStateType(typeof(DragonDeath));
            deathBehavior.idleStateMachine = new[] { weaponSM };

            // Runs after the "Weapon" machine exists, because the skill defs activate on the
            // machine with that name.
            SetupSkills();

            // -- Register entity states with the content manager.
            foreach (var t in new[] { typeof(DragonMain), typeof(DragonSpawn), typeof(DragonDeath), typeof(FireEnderCharge), typeof(DragonBreath) })
            {
                // The Dragon's states are registered here, before the body itself is added.
                ContentAddition.AddEntityState(t, out _);
            }
            ContentAddition.AddBody(bodyPrefab);
        }

        private static void SetupSkills()
        {
            var loc = bodyPrefab.GetComponent<SkillLocator>();
            // All cloned GenericSkill components are removed first, so the locator only points at
            // the two created below.
            foreach (var g in bodyPrefab.GetComponents<GenericSkill>()) GameObject.DestroyImmediate(g);

            loc.primary = MakeSkill("Primary", "THEEND_DRAGON_PRIMARY", typeof(FireEnderCharge), 4.5f);
            loc.secondary = MakeSkill("Secondary", "THEEND_DRAGON_SECONDARY", typeof(DragonBreath), 9f);
            // Utility and special are cleared, so the body has only the primary and secondary
            // skills.
            loc.utility = null;
            loc.special = null;
        }

        /// <summary>
        /// Builds one SkillDef, a one-variant SkillFamily and a GenericSkill on the body. For slot
        /// "Primary" with token "THEEND_DRAGON_PRIMARY" the names become "EnderDragonPrimary" and
        /// "EnderDragonPrimaryFamily", and the tokens become THEEND_DRAGON_PRIMARY_NAME and _DESC,
        /// which Tokens registers.
        /// </summary>
        private static GenericSkill MakeSkill(string slot, string token, Type state, float cooldown)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "EnderDragon" + slot;
            def.name = def.skillName;
            def.skillNameToken = token + "_NAME";
            def.skillDescriptionToken = token + "_DESC";
            def.activationState = new SerializableEntityStateType(state);
            // Must match the `customName` "Weapon" set on the body's weapon state machine.
            def.activationStateMachineName = "Weapon";
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.interruptPriority = InterruptPriority.Skill;
            def.isCombatSkill = true;
            // The cooldown, for example 4.5 s for the primary, starts when the skill state ends,
            // not when it begins.
            def.beginSkillCooldownOnSkillEnd = true;
            def.cancelSprintingOnActivation = false;
            def.canceledFromSprinting = false;
            def.mustKeyPress = false;
            ContentAddition.AddSkillDef(def);

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "EnderDragon" + slot + "Family";
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillName, false, null) }
            };
            ContentAddition.AddSkillFamily(family);

            var skill = bodyPrefab.AddComponent<GenericSkill>();
            // The family is assigned directly, so this GenericSkill uses the family built above
            // rather than whatever the prefab carried.
            skill._skillFamily = family;
            skill.skillName = def.skillName;
            return skill;
        }

        private static void BuildMaster()
        {
            masterPrefab = PrefabAPI.InstantiateClone(Assets.Load<GameObject>("RoR2/Base/Vagrant/VagrantMaster.prefab"), "EnderDragonMaster");

            // The body's state machines drive behavior directly; leftover AI would
            // fight with DragonMain.
            foreach (var ai in masterPrefab.GetComponents<AISkillDriver>()) GameObject.DestroyImmediate(ai);
            // Both the skill drivers and the BaseAI are removed, so nothing on the master chooses
            // skills.
            foreach (var ai in masterPrefab.GetComponents<BaseAI>()) GameObject.DestroyImmediate(ai);

            foreach (var sm in masterPrefab.GetComponents<EntityStateMachine>())
            {
                // Any state machine left on the master just idles.
                sm.initialStateType = new SerializableEntityStateType(typeof(Idle));
                sm.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }
            masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            ContentAddition.AddMaster(masterPrefab);
        }

        /// <summary>
        /// Networked encounter object: a CombatSquad plus a BossGroup that shows the boss
        /// health bar on the HUD and drops the reward at its DropPosition child.
        /// </summary>
        private static void BuildEncounter()
        {
            // A plain GameObject is built up here, then cloned into a prefab. The temporary
            // original is destroyed afterwards; `Destroy` removes it at the end of the frame.
            var go = new GameObject("EnderDragonEncounter");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<CombatSquad>();
            var group = go.AddComponent<BossGroup>();
            group.shouldDisplayHealthBarOnHud = true;
            group.shouldCreateObjectiveEntry = false;
            // With a tier-3 reward forced, a drop chance of 1 and scaling by player count, each
            // defeat drops the reward once per player at DropPosition.
            group.forceTier3Reward = true;
            group.bossDropChance = 1f;
            group.scaleRewardsByPlayerCount = true;
            // The drop point is a child transform, so Spawn can move it separately from where the
            // encounter itself sits.
            var dropPos = new GameObject("DropPosition").transform;
            dropPos.SetParent(go.transform, false);
            group.dropPosition = dropPos;
            encounterPrefab = PrefabAPI.InstantiateClone(go, "EnderDragonEncounter");
            GameObject.Destroy(go);
        }

        /// <summary>
        /// Spawn it at the portal. Returns the master.
        /// </summary>
        public static CharacterMaster Spawn(Vector3 position, Quaternion rotation, Vector3 dropPosition, Action onDefeated = null)
        {
            // On clients this returns null without creating anything, so callers must handle a
            // null master.
            if (!NetworkServer.active) return null;

            var bossEncounter = UnityEngine.Object.Instantiate(encounterPrefab, position, Quaternion.identity);
            bossEncounter.GetComponent<BossGroup>().dropPosition.position = dropPosition;
            // The encounter is network-spawned before the summon, so the squad it carries already
            // exists on clients when the boss joins it.
            NetworkServer.Spawn(bossEncounter);
            var squad = bossEncounter.GetComponent<CombatSquad>();

            var summon = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = rotation,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
            };
            // `useAmbientLevel` gives the boss the run's current monster level;
            // `ignoreTeamMemberLimit` lets it spawn even when the monster team is full.
            var master = summon.Perform();
            if (!master)
            {
                TheEndPlugin.log.LogError("Dragon failed to spawn");
                return null;
            }

            // Scaling happens before the master joins the squad. The body's stats are recalculated
            // inside ScaleAsFinalBoss.
            ScaleAsFinalBoss(master);

            squad.AddMember(master);
            // The callback is attached to this encounter's squad only, and fires on the server
            // when every member is defeated.
            if (onDefeated != null) squad.onDefeatedServer += onDefeated;
            return master;
        }

        /// <summary>
        /// Health multiplier from run difficulty, the square root of the living player count,
        /// the players' average item score and the config multipliers, given as BoostHp items.
        /// Damage grows slightly with difficulty through BoostDamage items.
        /// </summary>
        private static void ScaleAsFinalBoss(CharacterMaster master)
        {
            var run = Run.instance;
            float averageScore = AverageItemScore();
            // For example, difficultyCoefficient 2.5, 4 living players, an average item score of
            // 10, an item scaling of 0.05 and a health multiplier of 1 give m = 2 × 2 × 1.5 × 1 =
            // 6. The `Max` calls keep the player factor at least 1 and the config health factor at
            // least 0.1.
            float m = (1f + run.difficultyCoefficient / 2.5f)
                      * Mathf.Sqrt(Mathf.Max(1, run.livingPlayerCount))
                      * (1f + averageScore * Mathf.Max(0f, TheEndPlugin.dragonItemScaling.Value))
                      * Mathf.Max(0.1f, TheEndPlugin.dragonHealthMultiplier.Value);
            float damageMult = 1f + run.difficultyCoefficient / 30f;

            // Each BoostHp item counts as +10% health, so m = 6 becomes round(50) = 50 items. An m
            // below 1, possible through the config multiplier, is clamped to 0 items.
            int healthItems = Mathf.Max(0, Mathf.RoundToInt((m - 1f) * 10f));
            master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, healthItems);
            // Same 10%-per-item conversion for damage, but growing slowly: difficultyCoefficient 6
            // gives damageMult 1.2 and 2 BoostDamage items.
            master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, Mathf.Max(0, Mathf.RoundToInt((damageMult - 1f) * 10f)));
            var body = master.GetBody();
            // Stats are recalculated here so the new items take effect at once; the body may be
            // missing, so it is checked.
            if (body) body.RecalculateStats();

            // Only an estimate for the log: it rebuilds level-scaled base health and applies 10%
            // per BoostHp item, ignoring any other modifiers.
            float maxHealth = body ? body.baseMaxHealth + body.levelMaxHealth * (body.level - 1f) : 0f;
            TheEndPlugin.log.LogInfo($"Ender Dragon: level {(body ? body.level : 0)}, item score {averageScore:F0}, x{m:F1} health -> about {maxHealth * (1f + 0.1f * healthItems):F0} HP");
        }

        /// <summary>
        /// Average weighted item count per connected player: white and void-white items
        /// count 1, green and void-green 2, boss and void-boss 3, red and void-red 4.
        /// </summary>
        internal static float AverageItemScore()
        {
            float totalScore = 0f;
            int players = 0;
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                // Entries that are missing, not connected, without a master or without an
                // inventory are skipped and not counted as players.
                var inventory = player && player.isConnected && player.master ? player.master.inventory : null;
                if (!inventory) continue;
                players++;
                // For example, 3 white, 2 green and 1 red item score 3 + 2×2 + 4 = 11.
                totalScore += inventory.GetTotalItemCountOfTier(ItemTier.Tier1)
                            + inventory.GetTotalItemCountOfTier(ItemTier.VoidTier1)
                            + 2f * (inventory.GetTotalItemCountOfTier(ItemTier.Tier2)
                                  + inventory.GetTotalItemCountOfTier(ItemTier.VoidTier2))
                            + 3f * (inventory.GetTotalItemCountOfTier(ItemTier.Boss)
                                  + inventory.GetTotalItemCountOfTier(ItemTier.VoidBoss))
                            + 4f * (inventory.GetTotalItemCountOfTier(ItemTier.Tier3)
                                  + inventory.GetTotalItemCountOfTier(ItemTier.VoidTier3));
            }
            // With no qualifying players this returns 0, so the item factor in ScaleAsFinalBoss
            // becomes 1.
            if (players <= 0) return 0f;
            return totalScore / players;
        }

        private static Texture2D MakePortrait()
        {
            // 32x32 dark head with glowing eyes so the boss HUD isn't blank.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            // Indexed as `y * 32 + x`. SetPixels fills rows from the bottom up, so the jaw at
            // small y sits at the bottom of the image.
            var c = new Color[1024];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    var color = new Color(0.12f, 0.08f, 0.18f);
                    bool head = x >= 6 && x < 26 && y >= 6 && y < 24;
                    bool jaw = x >= 9 && x < 23 && y >= 2 && y < 8;
                    // eye strip glow
                    bool eyes = y >= 15 && y < 18 && (x >= 8 && x < 13 || x >= 19 && x < 24);
                    bool teeth = y == 6 && (x == 12 || x == 19);
                    // Later assignments override earlier ones: eyes beat teeth, teeth beat head
                    // and jaw, and everything beats the background.
                    if (head | jaw) color = new Color(0.08f, 0.08f, 0.09f);
                    if (teeth) color = new Color(0.25f, 0.24f, 0.27f);
                    if (eyes) color = new Color(0.85f, 0.30f, 1f);
                    c[y * 32 + x] = color;
                }
            }
            t.SetPixels(c);
            // `Apply` uploads the pixel array to the GPU; without it the texture shows its initial
            // contents.
            t.Apply();
            return t;
        }

        private static void Tokens()
        {
            // These keys must match the tokens set on the body and those derived in MakeSkill,
            // which add "_NAME" and "_DESC".
            LanguageAPI.Add("THEEND_DRAGON_NAME", "Ender Dragon");
            LanguageAPI.Add("THEEND_DRAGON_SUBTITLE", "Sovereign of The End");
            LanguageAPI.Add("THEEND_DRAGON_PRIMARY_NAME", "Ender Charge");
            LanguageAPI.Add("THEEND_DRAGON_PRIMARY_DESC",
                "Spit a ball of void fire that bursts into a lingering pool of dragon's breath.");
            LanguageAPI.Add("THEEND_DRAGON_SECONDARY_NAME", "Dragon's Breath");
            LanguageAPI.Add("THEEND_DRAGON_SECONDARY_DESC", "Breathe a cone of purple flame.");
        }
    }
}

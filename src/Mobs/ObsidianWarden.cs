/*
 * Builds the Obsidian Warden boss: Init makes its materials, derives a body and master from the
 * golem prefabs through BoxMob, attaches three skills and four AI drivers, registers both,
 * prepares a networked encounter prefab and adds the display strings. SpawnBoss is the server-only
 * entry point: it spawns an encounter object whose BossGroup and CombatSquad own the health bar
 * and the loot, then spawns the master with a strength multiplier and enrolls it in the squad.
 * BuildModel assembles the box model and hands its transforms to WardenAnimator, which poses them
 * every frame from movement speed and from pose targets that the skill states write. Init must run
 * before SpawnBoss, which reads encounterPrefab and masterPrefab.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using TheEndMod.Dragon;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using R2Content = R2API.ContentAddition;

namespace TheEndMod.Mobs
{
    // ------------------------------------------------------------------ body/master

    internal static class Warden
    {
        public const string Name = "ObsidianWarden";

        /// <summary>
        /// Null until Init has run; SpawnBoss uses masterPrefab and encounterPrefab directly
        /// without checking them.
        /// </summary>
        public static GameObject bodyPrefab;
        public static GameObject masterPrefab;
        public static GameObject encounterPrefab;

        /// <summary>
        /// BoxModel receives this as the model's scale, and WardenAnimator multiplies its sink
        /// depth by it so the 40-unit rise is measured in the same units as the boxes.
        /// </summary>
        public const float PixelScale = 0.13f;
        /// <summary>
        /// BuildModel paints its parts with these, so Init creates them before anything is given
        /// BuildModel; a null here would leave those parts without their material.
        /// </summary>
        private static Material obsidian, purpur, core, eyes;

        public static void Init()
        {
            obsidian = Assets.Lit("matWardenObsidian", PixelTextures.Obsidian, Color.white, 0.65f,
                                  PixelTextures.Obsidian, new Color(0.30f, 0.10f, 0.45f), 0.3f);
            purpur = Assets.Lit("matWardenPurpur", PixelTextures.Purpur, Color.white, 0.3f);
            core = Assets.Lit("matWardenCore", PixelTextures.Crystal, Color.white, 0.8f,
                              PixelTextures.Crystal, new Color(1f, 0.55f, 1f), 4f);
            eyes = Assets.Lit("matWardenEyes", PixelTextures.White, new Color(0.85f, 0.30f, 1f), 0f,
                              PixelTextures.White, new Color(0.95f, 0.4f, 1f), 10f);

            // Health and damage scale per level. With champion set and executes disabled, the
            // levitation hook in the shulker code skips this body.
            var spec = new MobSpec
            {
                name = Name,
                baseBody = "RoR2/Base/Golem/GolemBody.prefab",
                baseMaster = "RoR2/Base/Golem/GolemMaster.prefab",
                nameToken = "THEEND_WARDEN_NAME",
                subtitleToken = "THEEND_WARDEN_SUBTITLE",
                hp = 2800f, hpPerLevel = 840f,
                regen = 0f,
                damage = 22f, damagePerLevel = 4.4f,
                armor = 30f,
                moveSpeed = 8f, sprint = 1.3f,
                hull = HullClassification.Human,
                champion = true,
                extraFlags = CharacterBody.BodyFlags.ImmuneToExecutes,
                color = new Color(0.55f, 0.25f, 0.8f),
                portrait = Portrait(),
                spawnState = typeof(WardenSpawn),
                deathState = typeof(WardenDeath),
                aimHeight = 3.8f,
                buildModel = BuildModel
            };

            bodyPrefab = BoxMob.BuildBody(spec);
            // The Primary, Secondary and Utility token prefixes must match the _NAME and _DESC
            // strings registered at the end of Init.
            BoxMob.AddSkill(bodyPrefab, "Warden", "Primary", "THEEND_WARDEN_PRIMARY", typeof(WardenSlam), 3.2f);
            BoxMob.AddSkill(bodyPrefab, "Warden", "Secondary", "THEEND_WARDEN_SECONDARY", typeof(WardenVolley), 6f);
            BoxMob.AddSkill(bodyPrefab, "Warden", "Utility", "THEEND_WARDEN_UTILITY", typeof(WardenLeap), 11f);

            var motor = bodyPrefab.GetComponent<CharacterMotor>();
            if (motor) motor.mass = 900f;   // immovable-ish
            var dr = bodyPrefab.GetComponent<DeathRewards>();
            if (dr) dr.bossDropTable = null;   // the encounter drops the loot, not the body

            masterPrefab = BoxMob.BuildMaster(spec, bodyPrefab);
            // RoR2's BaseAI tries drivers in the order their components were added and uses the
            // first one whose conditions pass. The Chase driver spans zero to infinity and uses
            // SkillSlot.None, so it must stay last; added earlier, it would shadow every attack.
            BoxMob.Driver(masterPrefab, "Slam", SkillSlot.Primary, 0f, 9f, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            BoxMob.Driver(masterPrefab, "Leap", SkillSlot.Utility, 24f, 75f, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            BoxMob.Driver(masterPrefab, "Volley", SkillSlot.Secondary, 10f, 90f, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            BoxMob.Driver(masterPrefab, "Chase", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget,
                          true, true);
            BoxMob.Register(bodyPrefab, masterPrefab);

            // Runs after the body and master exist, although the encounter prefab itself does not
            // reference them.
            BuildEncounter();

            LanguageAPI.Add("THEEND_WARDEN_NAME", "Obsidian Warden");
            LanguageAPI.Add("THEEND_WARDEN_SUBTITLE", "Keeper of the Last Crystal");
            LanguageAPI.Add("THEEND_WARDEN_PRIMARY_NAME", "Bedrock Slam");
            LanguageAPI.Add("THEEND_WARDEN_PRIMARY_DESC", "Raise both fists and slam the ground.");
            LanguageAPI.Add("THEEND_WARDEN_SECONDARY_NAME", "Ender Volley");
            LanguageAPI.Add("THEEND_WARDEN_SECONDARY_DESC", "Hurl three ender charges.");
            LanguageAPI.Add("THEEND_WARDEN_UTILITY_NAME", "Warden's Leap");
            LanguageAPI.Add("THEEND_WARDEN_UTILITY_DESC", "Leap at a distant target and crash down.");
        }

        private static void BuildEncounter()
        {
            // A live GameObject is assembled, cloned by PrefabAPI into a network-registered
            // prefab, and then destroyed so no stray instance remains in the scene.
            var enc = new GameObject("ObsidianWardenEncounter");
            enc.AddComponent<NetworkIdentity>();
            enc.AddComponent<CombatSquad>();
            var bg = enc.AddComponent<BossGroup>();
            // The HUD health bar comes from here, and no objective entry is created. With
            // bossDropChance at zero, rewards come from the dropTable that SpawnBoss assigns.
            bg.shouldDisplayHealthBarOnHud = true;
            bg.shouldCreateObjectiveEntry = false;
            bg.bossDropChance = 0f;
            bg.scaleRewardsByPlayerCount = true;
            // SpawnBoss moves this child to a point above each spawn location, so loot appears
            // relative to the boss's position and not the prefab's origin.
            var dropPos = new GameObject("DropPosition").transform;
            dropPos.SetParent(enc.transform, false);
            bg.dropPosition = dropPos;

            encounterPrefab = PrefabAPI.InstantiateClone(enc, "ObsidianWardenEncounter", true);
            UnityEngine.Object.Destroy(enc);
        }

        public static CharacterMaster SpawnBoss(Vector3 pos, Vector3 lookAt, Action onDefeated = null)
        {
            // Clients get null back; only the server creates the encounter and the master.
            if (!NetworkServer.active) return null;
            var go = UnityEngine.Object.Instantiate(encounterPrefab, pos, Quaternion.identity);
            var bg = go.GetComponent<BossGroup>();
            // Raises the loot point 4 units above the spawn point.
            bg.dropPosition.position = pos + Vector3.up * 4f;
            bg.dropTable = Items.EndItems.wardenDropTable;
            NetworkServer.Spawn(go);

            // For example, with difficultyCoefficient 2 and 4 players: (1 + 2/4) × √4 = 1.5 × 2 =
            // 3. With no Run the multiplier stays 1.
            float mult = Run.instance
                ? (1f + Run.instance.difficultyCoefficient / 4f) * Mathf.Sqrt(EndSpawner.Players)
                : 1f;
            var spawned = EndSpawner.Spawn(masterPrefab, pos, lookAt, null, mult);
            // If the master fails to spawn, the already networked encounter is removed so no empty
            // boss group stays behind.
            if (!spawned) { UnityEngine.Object.Destroy(go); return null; }
            var squad = go.GetComponent<CombatSquad>();
            squad.AddMember(spawned);
            // onDefeatedServer belongs to the squad, so the callback fires on the server once its
            // members are dead; the Warden is the only member added here.
            if (onDefeated != null) squad.onDefeatedServer += onDefeated;
            return spawned;
        }

        // ------------------------------------------------------------------ model

        private static Transform BuildModel(Transform modelBase, CharacterBody body, HealthComponent hc)
        {
            // Part offsets are in model units before PixelScale is applied. A null parent attaches
            // the part to the model root.
            var m = new BoxModel(modelBase, "mdlWarden", PixelScale, hc, obsidian);
            var anim = m.root.gameObject.AddComponent<WardenAnimator>();
            anim.body = body;

            // Each leg pivots at the hip, 14 units up, and its box hangs 7 units below, so
            // WardenAnimator's X rotation swings it from the hip.
            anim.legL = m.Part(null, "LegL", new Vector3(-5f, 14f, 0f), b =>
            {
                b.Box(new Vector3(0f, -7f, 0f), new Vector3(6f, 14f, 7f));
            });
            anim.legR = m.Part(null, "LegR", new Vector3(5f, 14f, 0f), b =>
            {
                b.Box(new Vector3(0f, -7f, 0f), new Vector3(6f, 14f, 7f));
            });
            // The torso pivot height of 14 must match the base height WardenAnimator writes to
            // torso.localPosition every frame; otherwise the body would jump on the first frame.
            anim.torso = m.Part(null, "Torso", new Vector3(0f, 14f, 0f), b =>
            {
                b.Box(new Vector3(0f, 9f, 0f), new Vector3(20f, 18f, 11f));       // chest
                b.Box(new Vector3(0f, 1.5f, 0f), new Vector3(16f, 3f, 9f));       // waist

            });
            m.Part(anim.torso, "Pauldrons", Vector3.zero, b =>
            {
                b.Box(new Vector3(-11f, 17f, 0f), new Vector3(8f, 5f, 10f));
                b.Box(new Vector3(11f, 17f, 0f), new Vector3(8f, 5f, 10f));
                b.Box(new Vector3(0f, 6f, 5.8f), new Vector3(10f, 3f, 1f));       // belt plate
            }, purpur);
            // WardenAnimator scales this pivot in X and Y to make the crystal pulse, so the box is
            // centred on the pivot.
            anim.core = m.Part(anim.torso, "Core", new Vector3(0f, 11f, 5.8f), b =>
            {
                b.Box(Vector3.zero, new Vector3(6f, 6f, 1.5f));                   // the crystal, bared

            }, core);
            anim.head = m.Part(anim.torso, "Head", new Vector3(0f, 18f, 1f), b =>
            {
                b.Box(new Vector3(0f, 3f, 0.5f), new Vector3(8f, 7f, 8f));        // set low, no neck

            });
            m.Part(anim.head, "Eyes", new Vector3(0f, 4f, 4.6f), b =>
            {
                b.Box(new Vector3(-2f, 0f, 0f), new Vector3(2.5f, 1f, 0.2f));
                b.Box(new Vector3(2f, 0f, 0f), new Vector3(2.5f, 1f, 0.2f));

            }, eyes);
            // The arms hang from shoulder pivots on the torso, so raising the arms for the slam
            // and volley poses rotates the fists with them.
            anim.armL = m.Part(anim.torso, "ArmL", new Vector3(-12.5f, 15f, 0f), b =>
            {
                b.Box(new Vector3(0f, -8f, 0f), new Vector3(6f, 16f, 6f));
                b.Box(new Vector3(0f, -19f, 0f), new Vector3(8f, 7f, 8f));        // fist
            });
            anim.armR = m.Part(anim.torso, "ArmR", new Vector3(12.5f, 15f, 0f), b =>
            {
                b.Box(new Vector3(0f, -8f, 0f), new Vector3(6f, 16f, 6f));
                b.Box(new Vector3(0f, -19f, 0f), new Vector3(8f, 7f, 8f));
            });

            // The hand pivots sit at the centre of each fist and are exported below as HandL and
            // HandR.
            var handL = m.Pivot(anim.armL, "HandL", new Vector3(0f, -19f, 0f));
            var handR = m.Pivot(anim.armR, "HandR", new Vector3(0f, -19f, 0f));

            // The torso box is the main hurtbox and the head box is flagged for sniper hits. The
            // third box hangs off the root, so it does not follow the torso's animation.
            m.HurtBox(anim.torso, new Vector3(0f, 9f, 0f), new Vector3(22f, 20f, 13f), isMain: true);
            m.HurtBox(anim.head, new Vector3(0f, 3f, 0.5f), new Vector3(9f, 8f, 9f), isSniper: true);
            m.HurtBox(null, new Vector3(0f, 7f, 0f), new Vector3(17f, 14f, 9f));

            // Each transform is named as a locator for other code to find.
            m.Finish(body, ("Head", anim.head), ("Chest", anim.torso), ("HandL", handL), ("HandR", handR));
            return m.root;
        }

        private static Texture2D Portrait()
        {
            // Each of the 16 rows has 16 characters, and each letter is mapped through the palette
            // to an RGB colour.
            return PixelArt.Portrait(new[]
            {
                "................",
                "....OOOOOOOO....",
                "....OOOOOOOO....",
                "....OEEOOEEO....",
                "....OOOOOOOO....",
                ".PPPOOOOOOOOPPP.",   // pauldron crystals
                ".PPPOOOOOOOOPPP.",
                ".OOOOOOCCOOOOOO.",   // chest with the crystal
                ".OO.OOCCCCOO.OO.",
                ".OO.OOOCCOOO.OO.",
                ".OO.OOOOOOOO.OO.",
                ".OO.OOOOOOOO.OO.",
                "FFF.OOOOOOOO.FFF",   // big feet
                "FFF.OO....OO.FFF",
                ".....O....O.....",
                "................"
            }, PixelArt.Palette(
                ('O', 32, 22, 48), ('P', 168, 122, 168), ('E', 220, 90, 255),
                ('C', 255, 150, 255), ('F', 48, 34, 70)),
            new Color(0.08f, 0.04f, 0.12f));
        }
    }

    // ------------------------------------------------------------------ animation

    internal class WardenAnimator : MonoBehaviour
    {
        /// <summary>
        /// Written once by BuildModel; LateUpdate uses every transform without null checks.
        /// </summary>
        public CharacterBody body;
        public Transform legL, legR, torso, head, armL, armR, core;
        /// <summary>
        /// slam, throwPose and crouch are targets set by the skill states. slamPose, throwP and
        /// crouchP ease toward them, so poses blend and never snap.
        /// </summary>
        public float slam;       // pose driven by states
        public float throwPose;
        public float crouch;
        float slamPose, throwP, crouchP;
        float phase, speed, rise, t;
        Vector3 lastPos;

        /// <summary>
        /// Seeding lastPos here stops the first frame from measuring speed against the world
        /// origin.
        /// </summary>
        void Start() { lastPos = transform.position; }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero delta, for example while paused, would divide by zero in the velocity step.
            if (dt <= 0f) return;
            t += dt;

            // Speed comes from the root's own horizontal motion, not from the motor, so any way of
            // moving the body drives the gait.
            Vector3 d = (transform.position - lastPos) / dt;
            lastPos = transform.position;
            float s = new Vector2(d.x, d.z).magnitude;
            // A jump above 50 units per second is treated as a teleport and counts as standing
            // still.
            if (s > 50f) s = 0f;
            speed = Mathf.Lerp(speed, s, dt * 6f);
            // At a speed of 4.5 the phase advances 2π per second, one full stride per second.
            // Because of the speed / 4 clamp below, the 26° leg swing reaches full size at 4 units
            // per second.
            phase += speed / 4.5f * Mathf.PI * 2f * dt;

            float amt = Mathf.Clamp01(speed / 4f);
            float w = Mathf.Sin(phase) * 26f * amt;

            // The raise builds at 3 per second, about 0.33 s to full, and drops at 14 per second,
            // about 0.07 s, so the fists wind up slowly and come down fast.
            slamPose = Mathf.MoveTowards(slamPose, slam, dt * (slam > slamPose ? 3f : 14f));
            throwP = Mathf.MoveTowards(throwP, throwPose, dt * 6f);
            crouchP = Mathf.MoveTowards(crouchP, crouch, dt * 5f);

            legL.localRotation = Quaternion.Euler(w - crouchP * 30f, 0f, 0f);
            legR.localRotation = Quaternion.Euler(-w - crouchP * 30f, 0f, 0f);

            float raise = slamPose * 160f;   // both fists over the head
            armL.localRotation = Quaternion.Euler(-w * 0.6f - raise - throwP * 80f, 0f, -6f - slamPose * 10f);
            armR.localRotation = Quaternion.Euler(w * 0.6f - raise - throwP * 95f, 0f, 6f + slamPose * 10f);

            torso.localRotation = Quaternion.Euler(4f * amt - slamPose * 12f + crouchP * 25f,
                                                   Mathf.Sin(phase) * 4f * amt, 0f);
            torso.localPosition = new Vector3(0f, 14f - crouchP * 3f + Mathf.Abs(Mathf.Sin(phase)) * amt * 0.8f, 0f);

            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.7f) * 3f, Mathf.Sin(t * 0.4f) * 8f, 0f);

            float pulse = 1f + Mathf.Sin(t * 3f) * 0.08f;   // the core breathes
            core.localScale = new Vector3(pulse, pulse, 1f);

            // rises into the arena rather than stepping into it
            rise = Mathf.MoveTowards(rise, 1f, dt * 0.45f);
            transform.localPosition = new Vector3(0f, (rise - 1f) * 40f * Warden.PixelScale, 0f);
        }

        public WardenAnimator() { }
    }
}

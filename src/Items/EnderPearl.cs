/*
 * Adds an equipment that throws a pearl projectile and moves its owner to wherever the pearl hits.
 * Init must run first: it builds the shared material, the equipment def, the text tokens and the
 * projectile, and hooks equipment activation so that only this def is sent to Throw. The
 * projectile is a stripped clone of a vanilla spit prefab that carries an EnderPearlImpact
 * component. On the server, that component calls Land once. Land moves the thrower, sometimes
 * spawns a temporary Endermite on the thrower's team, and updates the static teleports and
 * lastTeleport fields.
 */
using BepInEx;
using HG;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using TheEndMod.Mobs;
using UnityEngine;
using UnityEngine.Networking;
using static TheEndMod.Items.EndItems;

namespace TheEndMod.Items
{
    // Ender Pearl; as an Equipment. Throws a projectile. Wherever it lands, you teleport there, and sometimes you bring an Endermite along.
    internal static class EnderPearl
    {
        public const string Name = "EnderPearl";

        /// <summary>
        /// The hook compares activations to this reference, so it stays null and matches nothing
        /// until Init has run.
        /// </summary>
        public static EquipmentDef equipmentDef;
        /// <summary>
        /// Set once by BuildProjectile and fired by Throw.
        /// </summary>
        public static GameObject pearlProjectile;

        /// <summary>
        /// Counts every completed pearl landing on this side and is never reset;
        /// lastTeleport holds the destination of the most recent one.
        /// </summary>
        public static int teleports;
        public static Vector3 lastTeleport;

        public static void Init()
        {
            // The same material is used by the pickup model and, through BuildProjectile, by the
            // projectile ghost.
            var mat = Assets.Lit("matEnderPearl", PixelTextures.Pearl, Color.white, 0.8f, PixelTextures.Pearl, new Color(0.3f, 0.9f, 0.7f), 0.8f);

            equipmentDef = ScriptableObject.CreateInstance<EquipmentDef>();
            equipmentDef.name = Name;
            equipmentDef.nameToken = "THEEND_EQUIP_ENDERPEARL_NAME";
            equipmentDef.pickupToken = "THEEND_EQUIP_ENDERPEARL_PICKUP";
            equipmentDef.descriptionToken = "THEEND_EQUIP_ENDERPEARL_DESC";
            equipmentDef.loreToken = "THEEND_EQUIP_ENDERPEARL_LORE";
            // Cooldown in seconds.
            equipmentDef.cooldown = 20f;
            equipmentDef.canDrop = true;
            equipmentDef.enigmaCompatible = true;
            // The equipment can be picked by Enigma but is never fired by random-trigger effects.
            equipmentDef.canBeRandomlyTriggered = false;
            equipmentDef.appearsInSinglePlayer = true;
            equipmentDef.appearsInMultiPlayer = true;
            equipmentDef.colorIndex = ColorCatalog.ColorIndex.Equipment;
            equipmentDef.pickupIconSprite = Icon();
            // PearlBoxes is 8 pixel units across, so at 0.09 the pickup pearl is about 0.72 world
            // units wide.
            equipmentDef.pickupModelPrefab = PickupModel("PickupEnderPearl", 0.09f, mdl =>
            {
                Mesh(mdl, "Pearl", mat, PearlBoxes);
            }, new Color(0.3f, 1f, 0.75f));
            ContentAddition.AddEquipmentDef(equipmentDef);

            LanguageAPI.Add("THEEND_EQUIP_ENDERPEARL_NAME", "Ender Pearl");
            LanguageAPI.Add("THEEND_EQUIP_ENDERPEARL_PICKUP", "Throw a pearl and teleport to where it lands.");
            LanguageAPI.Add("THEEND_EQUIP_ENDERPEARL_DESC",
                "Throw an <style=cIsUtility>Ender Pearl</style>. Where it lands, you <style=cIsUtility>teleport</style> to it. "
                + "Sometimes a friendly <style=cIsDamage>Endermite</style> comes along for the ride.");
            LanguageAPI.Add("THEEND_EQUIP_ENDERPEARL_LORE",
                "<style=cMono>// Pried from the chest of something tall and very angry //</style>\n\n"
                + "It hums when you hold it, like it wants to be somewhere else. "
                + "Throw it, and it takes you with it.\n\n"
                + "Count your fingers afterwards. Check your pockets for passengers.");

            // This runs after mat exists, because the ghost model reuses it.
            BuildProjectile(mat);

            // Any other def goes to the original method, while this one never reaches it, so
            // Throw's return value becomes the activation result.
            On.RoR2.EquipmentSlot.PerformEquipmentAction += (orig, self, def) =>
                def != equipmentDef ? orig(self, def) : Throw(self);
        }

        // The pearl is three crossed boxes.
        private static void PearlBoxes(MeshUtil.BoxBuilder b)
        {
            // Three boxes share a centre, each 8 units along one axis and 6 along the other two,
            // so together they form a chunky rounded 8-unit ball.
            b.Box(Vector3.zero, new Vector3(8f, 6f, 6f));
            b.Box(Vector3.zero, new Vector3(6f, 8f, 6f));
            b.Box(Vector3.zero, new Vector3(6f, 6f, 8f));
        }

        // --- The projectile ------------------------------------------------

        private static void BuildProjectile(Material mat)
        {
            // Borrowed from the Beetle Queen's spit; its explosions and impact behaviours are stripped.
            pearlProjectile = PrefabAPI.InstantiateClone(Assets.Load<GameObject>("RoR2/Base/BeetleQueen/BeetleQueenSpit.prefab"), "EnderPearlProjectile");

            // This clears everything that reacts on contact, and it must happen before
            // EnderPearlImpact is added, or the impact loop below would destroy that component
            // too.
            foreach (var ex in pearlProjectile.GetComponents<ProjectileExplosion>())
                Object.DestroyImmediate(ex);
            foreach (var impact in pearlProjectile.GetComponents<IProjectileImpactBehavior>())
                if (impact is Component c) Object.DestroyImmediate(c);

            var rb = pearlProjectile.GetComponent<Rigidbody>();
            if (rb)
            {
                // Gravity with no drag makes the pearl fly in a plain ballistic arc.
                rb.useGravity = true;
                rb.drag = 0f;
            }

            var ps = pearlProjectile.GetComponent<ProjectileSimple>();
            if (ps)
            {
                // With updateAfterFiring off, the speed of 60 is applied once at launch and
                // gravity bends the path from then on; a pearl that hits nothing within 7 seconds
                // expires without Land being called.
                ps.desiredForwardSpeed = 60f;
                ps.updateAfterFiring = false;
                ps.lifetime = 7f;
            }

            pearlProjectile.AddComponent<EnderPearlImpact>();

            var ctrl = pearlProjectile.GetComponent<ProjectileController>();
            // The ghost is only built when the clone has a controller to attach it to.
            if (ctrl)
            {
                var ghost = new GameObject("EnderPearlGhost");
                ghost.AddComponent<ProjectileGhostController>();
                var mdl = new GameObject("Pearl").transform;
                mdl.SetParent(ghost.transform, false);
                // At 0.05 the 8-unit pearl is about 0.4 world units, smaller than the pickup.
                mdl.localScale = Vector3.one * 0.05f;
                Mesh(mdl, "Mesh", mat, PearlBoxes);
                mdl.gameObject.AddComponent<Spinner>().speed = new Vector3(200f, 140f, 0f);
                var light = ghost.AddComponent<Light>();
                light.color = new Color(0.3f, 1f, 0.75f);
                light.range = 5f;
                light.intensity = 1.5f;

                // The temporary scene object is turned into a prefab and then destroyed, the same
                // pattern PickupModel uses.
                ctrl.ghostPrefab = PrefabAPI.InstantiateClone(ghost, "EnderPearlGhost", false);
                Object.DestroyImmediate(ghost);
            }

            // Registration lets the projectile be spawned over the network.
            ContentAddition.AddProjectile(pearlProjectile);
        }

        // --- Throwing ------------------------------------------------------

        private static bool Throw(EquipmentSlot slot)
        {
            var body = slot.characterBody;
            if (!body) return false;

            var aim = slot.GetAimRay();
            // Adding 0.12 up lofts the throw: a level aim of (0,0,1) becomes about
            // (0,0.119,0.993), roughly 6.8 degrees higher.
            var dir = (aim.direction + Vector3.up * 0.12f).normalized;

            // The pearl spawns 1.5 units along the unbiased aim, with no damage or force, so only
            // the landing matters.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = pearlProjectile,
                position = aim.origin + aim.direction * 1.5f,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = body.gameObject,
                damage = 0f,
                force = 0f,
                crit = false
            });
            Util.PlaySound("Play_item_use_molotov_throw", body.gameObject);
            // Returning true reports a successful activation to the equipment slot.
            return true;
        }

        // --- Landing -------------------------------------------------------

        // Called on the server when the pearl touches down.
        public static void Land(GameObject projectile, Vector3 point, Vector3 normal)
        {
            var ctrl = projectile.GetComponent<ProjectileController>();
            // If the thrower is gone or dead by the time the pearl lands, the landing does
            // nothing.
            var body = ctrl && ctrl.owner ? ctrl.owner.GetComponent<CharacterBody>() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;

            // The destination is pushed off the surface.
            var spot = point + normal * 0.6f;

            // Hit a wall: drop it onto whatever is under that spot, if there is one.
            if (normal.y < 0.5f && Physics.Raycast(point + normal * 1.5f, Vector3.down, out var ground, 40f, LayerIndex.world.mask))
                spot = ground.point;

            // One puff marks the departure point before the move and another marks the arrival.
            EndSpawner.Poof(body.corePosition, 2f);
            TeleportHelper.TeleportBody(body, spot, false);
            EndSpawner.Poof(spot + Vector3.up, 2.5f);
            Util.PlaySound("Play_imp_overlord_teleport_end", body.gameObject);
            // The thrower gets 0.4 seconds of invincibility on arrival.
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.4f);

            // Land is the only method that writes these fields.
            teleports++;
            lastTeleport = spot;

            // There is an 8% chance per landing, and only when the Endermite master prefab exists.
            // The mite joins the thrower's team and is removed after 30 seconds by
            // MasterSuicideOnTimer.
            if (Random.value < 0.08f && Endermite.masterPrefab)
            {
                var friend = EndSpawner.Spawn(Endermite.masterPrefab, spot + Vector3.right, spot + Vector3.forward * 5f, null, 1f, 0u, body.teamComponent.teamIndex);
                if (friend)
                    friend.gameObject.AddComponent<MasterSuicideOnTimer>().lifeTimer = 30f;
            }
        }

        // --- Icon ----------------------------------------------------------

        private static Sprite Icon()
        {
            // The icon is 16 rows of 16 characters, and each letter is keyed to a colour in the
            // palette built by Pal.
            return PixelArt.Icon(new[]
            {
                "................",
                "................",
                "......KKKK......",
                "....KKDDDDKK....",
                "...KDDGGDDDDK...",
                "...KDGLGDDTDK...",
                "..KDDGGDDTTDDK..",
                "..KDDDDDTTDDDK..",
                "..KDDDTTTDDDDK..",
                "..KDDTTDDDGDDK..",
                "...KDDDDDGGDK...",
                "...KDDTDDDDDK...",
                "....KKDDDDKK....",
                "......KKKK......",
                "................",
                "................"
            }, Pal(('K', 8, 30, 28), ('D', 24, 86, 74), ('G', 120, 230, 190), ('L', 220, 255, 240), ('T', 50, 140, 116)), new Color(0.3f, 1f, 0.75f, 0.9f));
        }
    }

    // OnProjectileImpact can run on both sides, so this is server-gated itself and only lands once.
    internal class EnderPearlImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        /// <summary>
        /// Destroy takes effect at the end of the frame, so this flag stops a second impact in the
        /// same frame from landing again.
        /// </summary>
        private bool done;

        public void OnProjectileImpact(ProjectileImpactInfo info)
        {
            if (done || !NetworkServer.active) return;
            done = true;
            // A normal of length 0.1 or less counts as missing and is replaced with up, so the hit
            // is treated as floor.
            EnderPearl.Land(gameObject, info.estimatedPointOfImpact, info.estimatedImpactNormal.sqrMagnitude > 0.01f ? info.estimatedImpactNormal.normalized : Vector3.up);
            Destroy(gameObject);
        }
    }
}

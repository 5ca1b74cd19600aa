/*
 * Registers an item that gives its holders a DragonHatchling behaviour. This is a small dragon
 * model that follows them and, on the server, shoots a charge projectile at the nearest visible
 * enemy, which explodes and leaves a damaging pool. Init builds the item definition, a procedural
 * egg icon and model shaped by EggProfile, the cloned projectiles and the text. It also hooks
 * inventory changes so that the behaviour's stack follows the item count. The hatchling keeps its
 * visuals on a separate root object, which it moves every frame and destroys along with itself.
 */
using System;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using TheEndMod.Dragon;
using TheEndMod.Enderman;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Items
{
    // Baby Ender Dragon: flies at the player's side and periodically spits
    // ender charges that burst into dragon's breath on impact.
    internal static class DragonEgg
    {
        public const string ItemName = "DragonEgg";
        public const float DamageCoefficient = 3.5f;
        public const float StackDamageCoefficient = 3.5f;
        public const float FireInterval = 2f;
        public const float Range = 60f;
        /// <summary>
        /// Scale passed to DragonModel.BuildInto when building the hatchling's model.
        /// </summary>
        public const float HatchlingScale = 0.012f;

        public static ItemDef itemDef;
        public static GameObject hatchlingCharge;
        public static GameObject hatchlingPool;

        /// <summary>
        /// Built from ItemName; not read anywhere in this code.
        /// </summary>
        public static string PickupName
        {
            get { return "ItemIndex." + ItemName; }
        }

        // Half-widths of the egg shell, one per row, bottom row first.
        private static readonly int[] EggProfile = { 3, 5, 6, 6, 7, 7, 7, 7, 7, 6, 6, 5, 5, 4, 3, 2 };

        /// <summary>
        /// Expects DragonAssets' breath pool and ender charge prefabs to exist already, since
        /// BuildProjectiles clones them.
        /// </summary>
        public static void Init()
        {
            itemDef = ScriptableObject.CreateInstance<ItemDef>();
            itemDef.name = ItemName;
            itemDef.nameToken = "THEEND_ITEM_DRAGONEGG_NAME";
            itemDef.pickupToken = "THEEND_ITEM_DRAGONEGG_PICKUP";
            itemDef.descriptionToken = "THEEND_ITEM_DRAGONEGG_DESC";
            itemDef.loreToken = "THEEND_ITEM_DRAGONEGG_LORE";
            itemDef._itemTierDef = Assets.Load<ItemTierDef>(EndItems.Tier3);
            itemDef.tags = new[] { ItemTag.Damage };
            itemDef.canRemove = true;
            itemDef.hidden = false;
            itemDef.pickupIconSprite = MakeIcon();
            itemDef.pickupModelPrefab = MakePickupModel();
            ContentAddition.AddItemDef(itemDef);

            // Runs before any hatchling can exist, because DragonHatchling.Fire reads
            // hatchlingCharge.
            BuildProjectiles();

            // After the original handler, the behaviour is given the current effective count; a
            // count of zero (or a body with no inventory) makes AddItemBehavior remove the
            // hatchling.
            On.RoR2.CharacterBody.OnInventoryChanged += (orig, self) =>
            {
                orig(self);
                self.AddItemBehavior<DragonHatchling>(self.inventory
                    ? self.inventory.GetItemCountEffective(itemDef) : 0);
            };

            LanguageAPI.Add("THEEND_ITEM_DRAGONEGG_NAME", "Dragon Egg");
            LanguageAPI.Add("THEEND_ITEM_DRAGONEGG_PICKUP",
                "Hatch a baby Ender Dragon that spits ender charges at nearby enemies.");
            LanguageAPI.Add("THEEND_ITEM_DRAGONEGG_DESC",
                "A <style=cIsUtility>baby Ender Dragon</style> hatches and flies at your side. "
                + "Every <style=cIsDamage>2</style> seconds it spits an ender charge at a nearby enemy "
                + "for <style=cIsDamage>350%</style> <style=cStack>(+350% per stack)</style> base damage, "
                + "bursting into a <style=cIsDamage>pool of dragon's breath</style>. "
                + "Spits faster with <style=cIsDamage>attack speed</style>.");
            LanguageAPI.Add("THEEND_ITEM_DRAGONEGG_LORE",
                "<style=cMono>// Recovered from the top of a bedrock fountain, The End //</style>\n\n"
                + "It is warm. Warmer than anything should be out here, where the void swallows the light.\n\n"
                + "Something taps against the shell from the inside. Patient. Rhythmic. As if it knows "
                + "exactly how long it will have to wait.\n\n"
                + "The last one waited a very long time.");
        }

        private static void BuildProjectiles()
        {
            // The pool is built first so the charge's explosions can point at it as their child
            // projectile. It is cloned with network registration and shrunk to 55% of the dragon's
            // pool.
            hatchlingPool = PrefabAPI.InstantiateClone(DragonAssets.BreathPoolProjectile, "HatchlingBreathPool", true);
            hatchlingPool.transform.localScale *= 0.55f;
            var dot = hatchlingPool.GetComponent<ProjectileDotZone>();
            if (dot)
            {
                dot.lifetime = 4f;
                // Retuned only if the clone has a DoT zone; otherwise the original zone settings
                // stay.
                dot.damageCoefficient = 0.2f;
            }
            ContentAddition.AddProjectile(hatchlingPool);

            hatchlingCharge = PrefabAPI.InstantiateClone(DragonAssets.EnderChargeProjectile, "HatchlingChargeProjectile", true);
            foreach (var explosion in hatchlingCharge.GetComponents<ProjectileExplosion>())
            {
                // Every explosion component on the charge spawns the small pool at half the
                // charge's damage, in a 5-unit blast.
                explosion.childrenProjectilePrefab = hatchlingPool;
                explosion.childrenDamageCoefficient = 0.5f;
                explosion.blastRadius = 5f;
            }
            var controller = hatchlingCharge.GetComponent<ProjectileController>();
            if (controller && controller.ghostPrefab)
            {
                // The ghost is only visual, so it is cloned without network registration and
                // shrunk to 40%.
                var ghost = PrefabAPI.InstantiateClone(controller.ghostPrefab, "HatchlingChargeGhost", false);
                ghost.transform.localScale *= 0.4f;
                controller.ghostPrefab = ghost;
            }
            ContentAddition.AddProjectile(hatchlingCharge);
        }

        private static GameObject MakePickupModel()
        {
            var mat = Assets.Lit("matDragonEgg", PixelTextures.DragonEgg, Color.white, 0.6f,
                PixelTextures.DragonEgg, new Color(0.75f, 0.35f, 1f), 1.2f);
            var root = new GameObject("PickupDragonEgg");
            var model = new GameObject("mdlDragonEgg");
            model.transform.SetParent(root.transform, false);
            // Each EggProfile row becomes two crossed one-unit-tall slabs centred at y = i + 0.5 -
            // 8, so the 16 rows span -8 to +8. A half-width of 7 gives a 14 by 12 slab crossed
            // with a 12 by 14 one, which bevels the corners.
            var b = new MeshUtil.BoxBuilder(Mobs.BoxModel.Px);
            for (int i = 0; i < EggProfile.Length; i++)
            {
                float r = EggProfile[i];
                b.Box(new Vector3(0f, i + 0.5f - 8f, 0f), new Vector3(2f * r, 1f, Mathf.Max(1f, 2f * r - 2f)));
                b.Box(new Vector3(0f, i + 0.5f - 8f, 0f), new Vector3(Mathf.Max(1f, 2f * r - 2f), 1f, 2f * r));
            }
            model.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("meshDragonEgg");
            model.AddComponent<MeshRenderer>().sharedMaterial = mat;
            model.transform.localScale = Vector3.one * 0.08f;
            var light = model.AddComponent<Light>();
            light.color = new Color(0.75f, 0.35f, 1f);
            light.range = 4f;
            light.intensity = 1.5f;
            // The built hierarchy is turned into a prefab clone, and the scene copy is destroyed
            // right away so it does not linger.
            var prefab = PrefabAPI.InstantiateClone(root, "PickupDragonEgg", false);
            UnityEngine.Object.DestroyImmediate(root);
            return prefab;
        }

        private static Sprite MakeIcon()
        {
            // Draws a 16x16 grid of coarse cells from EggProfile and upscales each cell to 8x8
            // pixels on a 128x128 texture. With Unity's bottom-up SetPixels, row 0 is the bottom
            // of the egg.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[128 * 128];
            // The fixed seed makes the speckle pattern the same on every build.
            var rng = new PixelTextures.Rng(4242);
            Color[,] coarse = new Color[16, 16];
            for (int row = 0; row < 16; row++)
            {
                int r = EggProfile[row];
                for (int col = 0; col < 16; col++)
                {
                    float X = col - 7.5f;
                    float ax = Mathf.Abs(X);
                    // With X = col - 7.5, a half-width r fills 2r centred cells; r = 3 covers cols
                    // 5 to 10. The top and bottom rows are trimmed by half a cell, so r = 3 there
                    // fills only cols 6 to 9.
                    bool inside = ax < r - (row == 0 || row == 15 ? 0.5f : 0.0f);
                    if (!inside)
                    {
                        coarse[col, row] = Color.clear;
                        continue;
                    }
                    float v = rng.Range(0f, 1f);
                    // About 10% of cells get the bright colour, about 12% the mid tone, and the
                    // rest the near-black base.
                    Color c = v > 0.9f ? new Color(0.62f, 0.3f, 0.85f)
                        : v > 0.78f ? new Color(0.35f, 0.15f, 0.5f) : new Color(0.09f, 0.06f, 0.12f);
                    // Lightens the two leftmost filled cells in rows 7 to 12 as a highlight; for r
                    // = 7 that is X of -6.5 and -5.5, i.e. cols 1 and 2.
                    if (X < -r + 2.5f && row > 6 && row < 13)
                        c = Color.Lerp(c, new Color(0.55f, 0.45f, 0.7f), 0.5f);
                    coarse[col, row] = c;
                }
            }
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    int cx = x / 8, cy = y / 8;
                    Color c = coarse[cx, cy];
                    // A transparent cell becomes outline colour when any of its eight neighbouring
                    // cells is filled, giving a one-cell glow border around the egg.
                    if (c.a == 0f)
                    {
                        bool outline = false;
                        for (int dy = -1; dy <= 1 && !outline; dy++)
                            for (int dx = -1; dx <= 1 && !outline; dx++)
                            {
                                int nx = cx + dx, ny = cy + dy;
                                if (nx >= 0 && ny >= 0 && nx < 16 && ny < 16 && coarse[nx, ny].a > 0f)
                                    outline = true;
                            }
                        if (outline) c = new Color(0.8f, 0.4f, 1f, 0.9f);
                    }
                    px[y * 128 + x] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    /// <summary>
    /// ItemBehavior supplies body and stack. Movement and animation run on every client in
    /// LateUpdate, while targeting and firing run only on the server in FixedUpdate.
    /// </summary>
    internal class DragonHatchling : CharacterBody.ItemBehavior
    {
        private Transform pivot;
        private Transform mouth;
        private DragonAnimator rig;
        private Vector3 velocity;
        /// <summary>
        /// Starts at 1.5 so the first shot comes 1.5 seconds after the hatchling appears.
        /// </summary>
        private float fireTimer = 1.5f;
        private float t;
        private float jawTimer;
        private readonly BullseyeSearch search = new BullseyeSearch();
        private float lookTimer;
        private Vector3 lookAt;

        private void Start()
        {
            if (!body)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            // The pivot is a separate root object rather than a child of the body, so it moves
            // freely and is removed in OnDestroy.
            pivot = new GameObject("DragonHatchling").transform;
            pivot.position = body.corePosition + Vector3.up * 3f;

            var model = DragonModel.BuildInto(pivot, DragonEgg.HatchlingScale);
            rig = model.GetComponent<DragonAnimator>();
            var cl = model.GetComponent<ChildLocator>();
            mouth = cl ? cl.FindChild("Mouth") : null;
            // Shots leave from the pivot if the model has no Mouth child.
            if (!mouth) mouth = pivot;

            if (EndermanBody.blinkEffect)
                EffectManager.SpawnEffect(EndermanBody.blinkEffect,
                    new EffectData { origin = pivot.position, scale = 1.5f }, false);
        }

        private void OnDestroy()
        {
            if (pivot) UnityEngine.Object.Destroy(pivot.gameObject);
        }

        private void LateUpdate()
        {
            if (!body || !pivot) return;
            float dt = Time.deltaTime;
            t += dt;
            // Hover to the side of and slightly behind the player's aim, height-bobbing.
            var fwd = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            // Crossing up with forward gives the side direction. The anchor sits 3.2 units up
            // (bobbing by 0.35), 2.6 to the side (swaying by 0.6) and 1.2 behind.
            var right = Vector3.Cross(Vector3.up, fwd);
            var anchor = body.corePosition
                + Vector3.up * (3.2f + Mathf.Sin(t * 1.7f) * 0.35f)
                + right * (2.6f + Mathf.Sin(t * 0.6f) * 0.6f)
                - fwd * 1.2f;
            // More than 40 units away counts as a teleport.
            if ((anchor - pivot.position).sqrMagnitude > 40f * 40f)
            {
                // Snap if body got teleported far away.
                pivot.position = anchor;
                velocity = Vector3.zero;
            }
            // SmoothDamp keeps its speed in velocity between frames, which also serves as the
            // facing direction when there is no target.
            pivot.position = Vector3.SmoothDamp(pivot.position, anchor, ref velocity, 0.35f);

            lookTimer -= dt;
            // Faces the last target for 0.6 seconds after a shot, otherwise faces where it is
            // flying. Pitch is limited so the vertical part never exceeds half the length of the
            // look vector.
            var look = lookTimer > 0f ? (lookAt - pivot.position) : velocity;
            look.y = Mathf.Clamp(look.y, -look.magnitude * 0.5f, look.magnitude * 0.5f);
            if (look.sqrMagnitude > 0.01f)
                pivot.rotation = Quaternion.Slerp(pivot.rotation, Quaternion.LookRotation(look), dt * 6f);

            jawTimer -= dt;
            // The jaw stays open for 0.4 seconds after each shot.
            if (rig) rig.jawOpenTarget = jawTimer > 0f ? 1f : 0f;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !pivot
                || !body.healthComponent || !body.healthComponent.alive) return;
            fireTimer -= Time.fixedDeltaTime;
            // When the timer runs out with no enemy in range, it tries again after 0.4 seconds
            // instead of waiting a full interval.
            if (fireTimer > 0f) return;
            var target = FindTarget();
            if (!target)
            {
                fireTimer = 0.4f;
                return;
            }
            // Attack speed is clamped to 1 to 4, so the interval runs from 2 seconds down to 0.5;
            // an attack speed of 1.5 gives about 1.33 seconds.
            fireTimer = DragonEgg.FireInterval / Mathf.Clamp(body.attackSpeed, 1f, 4f);
            Fire(target);
        }

        private HurtBox FindTarget()
        {
            // The search is reused every shot: enemies of the holder's team within Range of the
            // pivot, with line of sight, one hurt box per entity, nearest first.
            search.searchOrigin = pivot.position;
            search.searchDirection = Vector3.zero;
            search.maxDistanceFilter = DragonEgg.Range;
            search.teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);
            search.filterByLoS = true;
            search.filterByDistinctEntity = true;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.RefreshCandidates();
            return System.Linq.Enumerable.FirstOrDefault(search.GetResults());
        }

        private void Fire(HurtBox target)
        {
            var from = mouth.position;
            var dir = (target.transform.position - from).normalized;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = DragonEgg.hatchlingCharge,
                position = from,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = body.gameObject,
                damage = body.damage * (DragonEgg.DamageCoefficient + DragonEgg.StackDamageCoefficient * (stack - 1)),
                force = 300f,
                crit = body.RollCrit(),
                speedOverride = 70f,
                damageColorIndex = DamageColorIndex.Item
            });
            Util.PlaySound("Play_lunar_golem_attack1_launch", pivot.gameObject);
            jawTimer = 0.4f;
            // The stored target position and the jaw timer drive the facing and the open jaw in
            // LateUpdate.
            lookAt = target.transform.position;
            lookTimer = 0.6f;
        }
    }
}

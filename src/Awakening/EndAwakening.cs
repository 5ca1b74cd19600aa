/*
 * Runs the End island's encounter on one networked object, with the server deciding everything and
 * clients only mirroring it. Init builds the network prefab and registers the objective hook and
 * strings, so it must run before Begin spawns the object. On the server, Start creates one Site
 * per usable summon pillar, and FixedUpdate moves each site from Dormant to Guarded to Exposed to
 * Shattered while it spawns guards and ambient mobs. Once every site has shattered, a coroutine
 * clears the mobs, lights the pillar crystals and brings in the dragon. Sync condenses server
 * state into the view list and marks it dirty, and OnSerialize/OnDeserialize send the phase,
 * counters, site views and a four-slot cue ring to clients, whose HUD trackers and lookups read
 * from that view.
 */
using System.Collections.Generic;
using System.Linq;
using HG;
using R2API;
using RoR2;
using RoR2.UI;
using TheEndMod.Dragon;
using TheEndMod.Enderman;
using TheEndMod.Mobs;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Awakening
{
    /// <summary>The End's awakening arc: arrival → four guarded
    /// Summoning Crystals → the Ender Dragon. One server-spawned object carries it all.</summary>
    class EndAwakening : NetworkBehaviour
    {
        /// <summary>
        /// Network-registered clone built in Init; Begin instantiates and spawns it.
        /// </summary>
        public static GameObject prefab;
        /// <summary>
        /// Set in OnEnable, and cleared in OnDisable only if it still points here, so a newer
        /// controller isn't unset by an older one. CollectObjectives and Listener read it.
        /// </summary>
        public static EndAwakening instance;

        /// <summary>
        /// Only the starting value of total; Start replaces total with the number of sites actually
        /// built, which is smaller when a summon pillar index is out of range.
        /// </summary>
        public const int SiteCount = 4;
        public const float SiteRadius = 32f;
        /// <summary>
        /// A player's feet within this distance of a site's base wake a Dormant site.
        /// </summary>
        public const float WakeDistance = 30f;
        /// <summary>
        /// A guard whose feet are farther than this from its site's base gains stray time in Leash.
        /// </summary>
        public const float LeashDistance = 75f;
        /// <summary>
        /// Seconds after awakening at which a Guarded site is exposed even if guards are still
        /// alive.
        /// </summary>
        public const float WardFailsafe = 150f;

        /// <summary>
        /// Sent as one byte. Before Start runs on the server the phase is Dormant, which
        /// CollectObjectives shows with the same tracker as Awakening.
        /// </summary>
        public enum Phase : byte { Dormant, Awakening, Summoning, DragonFight, Done }
        /// <summary>
        /// Awaken moves Dormant to Guarded and Expose moves Guarded to Exposed. Shatter can be
        /// reached from any earlier state, because UpdateSites shatters a site as soon as its
        /// crystal is gone or dead.
        /// </summary>
        public enum SiteState : byte { Dormant, Guarded, Exposed, Shattered }
        /// <summary>Synced as an index so every client hears it once, in order.</summary>
        public enum Cue : byte { None, Intro, SiteAwaken, WardBroken, Shatter, DragonAwakens, PillarIgnite, DragonPass }

        /// <summary>
        /// Set on the server and overwritten on clients by OnDeserialize; each counter travels as a
        /// single byte.
        /// </summary>
        public Phase phase { get; private set; }
        public int shattered { get; private set; }
        public int total { get; private set; } = SiteCount;
        public int pillarAlive { get; private set; }
        public int pillarTotal { get; private set; }
        /// <summary>
        /// Stays -1 until the dragon spawns; it is written only on the server and is not part of
        /// the serialized state.
        /// </summary>
        public float dragonArrivedTime { get; private set; } = -1f;
        public float awakeningStartTime { get; private set; }

        /// <summary>
        /// Client-visible snapshot of one site. The server builds it in Sync and clients rebuild it
        /// in OnDeserialize; pos is the crystal's top position, not the pillar base.
        /// </summary>
        class SiteView
        {
            public NetworkInstanceId crystal;
            public Vector3 pos;
            public SiteState state;
            public NetworkInstanceId[] guards = new NetworkInstanceId[0];
        }
        /// <summary>
        /// Filled on both sides, so SiteStateFor and GuardsFor behave the same on the host and on
        /// clients.
        /// </summary>
        readonly List<SiteView> view = new List<SiteView>();
        /// <summary>
        /// cueSeq counts cues and wraps at 256, while lastPlayedCue is the last sequence this peer
        /// has played. Cues are stored in cueIds/cuePos at slot seq % 4, and because 256 is a
        /// multiple of 4 the slots stay consistent across the wrap.
        /// </summary>
        byte cueSeq;
        byte lastPlayedCue;
        readonly Cue[] cueIds = new Cue[4];
        readonly Vector3[] cuePos = new Vector3[4];

        /// <summary>
        /// Server-only state for one site. pos is the pillar base and top is the crystal. Guards
        /// spawn in a ring between guardMin and guardMax around pos. spawnTime gives the crystal a
        /// two-second grace before a dead health reading counts as a shatter.
        /// </summary>
        class Site
        {
            public Vector3 pos, top;
            public float guardMin, guardMax;
            public CharacterBody crystal;
            public SiteState state;
            public float awakenTime, spawnTime;
            public bool warden;
            public readonly List<CharacterMaster> guards = new List<CharacterMaster>();
            /// <summary>
            /// Seconds each guard has spent beyond LeashDistance, reset to zero whenever it is back
            /// inside.
            /// </summary>
            public readonly Dictionary<CharacterMaster, float> strayTime = new Dictionary<CharacterMaster, float>();
        }
        readonly List<Site> sites = new List<Site>();
        readonly List<CharacterMaster> ambient = new List<CharacterMaster>();
        /// <summary>
        /// firstAwakenAt is when the nearest dormant site wakes by itself if nothing has woken yet.
        /// nextCascade is -1 when off; Shatter arms it six seconds ahead and Awaken turns it off.
        /// ambientTimer starts at 4 s and only runs after the first awakening.
        /// </summary>
        float firstAwakenAt, nextCascade = -1f, ambientTimer = 4f, syncTimer;
        /// <summary>
        /// Text form of the last synced state; Sync compares against it to avoid marking the object
        /// dirty for nothing.
        /// </summary>
        string lastSignature = "";
        bool anyAwakened;

        // ---------------------------------------------------------------------------------
        public static void Init()
        {
            // Temporary template; the clone made with registerNetwork true becomes the spawnable
            // prefab, and the template is then destroyed.
            var go = new GameObject("EndAwakeningController");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<EndAwakening>();
            prefab = PrefabAPI.InstantiateClone(go, "EndAwakeningController", true);
            UnityEngine.Object.Destroy(go);
            ObjectivePanelController.collectObjectiveSources += CollectObjectives;
            Tokens();
        }

        /// <summary>
        /// Server-only; returns null on clients. The object spawns at the island origin, and its
        /// Start then builds the sites.
        /// </summary>
        public static EndAwakening Begin()
        {
            if (!NetworkServer.active) return null;
            var go = UnityEngine.Object.Instantiate(prefab, EndIsland.Origin, Quaternion.identity);
            NetworkServer.Spawn(go);
            return go.GetComponent<EndAwakening>();
        }

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        /// <summary>
        /// The guard ring starts 5.4 beyond the pillar radius and is 8 wide, so a pillar of radius
        /// 10 gets guards between 15.4 and 23.4 from its base.
        /// </summary>
        void Start()
        {
            if (!NetworkServer.active) return;
            phase = Phase.Awakening;
            awakeningStartTime = Time.fixedTime;
            foreach (int idx in EndIsland.SummonPillars)
            {
                if (idx >= EndIsland.pillars.Count) continue;
                var p = EndIsland.pillars[idx];
                float r = p.radius + 5.4f;
                var s = new Site { pos = p.basePos, top = p.crystalPos,
                    guardMin = r, guardMax = r + 8f, state = SiteState.Dormant, spawnTime = Time.fixedTime };
                s.crystal = SummoningCrystal.Spawn(p.crystalPos);
                sites.Add(s);
            }
            total = sites.Count;
            // If no player has walked up to a site within 7 seconds, UpdateSites wakes the nearest
            // one.
            firstAwakenAt = Time.fixedTime + 7f;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_AWAKEN_INTRO" });
            PlayCue(Cue.Intro, EndIsland.Origin);
            // Forced so clients get the new phase and site list even if the signature matched an
            // earlier one.
            Sync(true);
        }

        // ---------------------------------- server tick -----------------------------------
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float now = Time.fixedTime;

            if (phase == Phase.Awakening)
            {
                UpdateSites(now);
                UpdateAmbient();
                // The total > 0 check keeps an island with no usable pillars from skipping
                // straight to the summoning.
                if (shattered >= total && total > 0) BeginSummoning();
            }
            else if (phase == Phase.DragonFight)
            {
                // Polled every tick; Sync then sends the change once the signature differs.
                pillarAlive = EndCrystals.AliveCount;
            }

            syncTimer -= Time.fixedDeltaTime;
            // Checks five times a second, but Sync only marks dirty when the signature changed, so
            // a quiet tick sends nothing.
            if (syncTimer <= 0f) { syncTimer = 0.2f; Sync(false); }
        }

        void UpdateSites(float now)
        {
            var players = EndSpawner.PlayerBodies();
            // Taken before the loop, so a site awakened earlier in this same tick does not block a
            // cascade until the next tick.
            bool hasGuarded = sites.Any(s => s.state == SiteState.Guarded || s.state == SiteState.Exposed);
            Site next = null;
            float nd = float.MaxValue;
            // next is the dormant site closest to any player. With no players every distance is 0
            // and the strict < keeps the first dormant site in list order.
            foreach (var s in sites.Where(s => s.state == SiteState.Dormant))
            {
                float dd = players.Count > 0 ? players.Min(b => Vector3.Distance(b.footPosition, s.pos)) : 0f;
                if (dd < nd) { nd = dd; next = s; }
            }
            // For each site: advance its state, then shatter it if the crystal is missing, has no
            // health component, or has been dead for more than 2 s after spawning, then match the
            // crystal's immunity to the state.
            foreach (var s in sites)
            {
                switch (s.state)
                {
                    case SiteState.Dormant:
                        bool playerNear = players.Any(b => Vector3.Distance(b.footPosition, s.pos) < WakeDistance);
                        // first fires once, 7 s after start. cascade fires 6 s after a shatter,
                        // and only when no site is Guarded or Exposed, so at most one site is
                        // being fought at a time unless players walk up to another.
                        bool first = !anyAwakened && now >= firstAwakenAt && s == next;
                        bool cascade = !hasGuarded && nextCascade > 0f && now >= nextCascade && s == next;
                        if (playerNear || first || cascade) Awaken(s, now);
                        break;
                    case SiteState.Guarded:
                        // For two seconds after awakening the guard list is left alone, so early
                        // spawn failures and deaths don't expose the site right away.
                        if (now - s.awakenTime < 2f) break; // let the guards spawn first
                        s.guards.RemoveAll(m => !EndSpawner.Alive(m));
                        Leash(s);
                        // The ward drops when every guard is dead or when WardFailsafe seconds
                        // have passed, whichever comes first.
                        if (s.guards.Count == 0 || now - s.awakenTime > WardFailsafe) Expose(s);
                        break;
                }
                // Shattered is terminal.
                if (s.state != SiteState.Shattered && (!s.crystal || !s.crystal.healthComponent ||
                    (!s.crystal.healthComponent.alive && now - s.spawnTime > 2f)))
                    Shatter(s);
                // Ward immunity: only where the ward is up.
                if (s.crystal && s.crystal.healthComponent && s.crystal.healthComponent.alive)
                {
                    // The ward is up while Dormant or Guarded, so only an Exposed crystal takes
                    // damage. Because Expose runs earlier in the same pass, immunity is removed on
                    // the same tick. The buff is written only when the count differs.
                    int want = (s.state == SiteState.Dormant || s.state == SiteState.Guarded) ? 1 : 0;
                    if (s.crystal.GetBuffCount(RoR2Content.Buffs.Immune) != want)
                        s.crystal.SetBuffCount(RoR2Content.Buffs.Immune.buffIndex, want);
                }
            }
        }

        void Awaken(Site s, float now)
        {
            s.state = SiteState.Guarded;
            s.awakenTime = now;
            anyAwakened = true;
            nextCascade = -1f;
            // Snapshot of progress and player count that sets how large this pack is.
            int sh = shattered;
            int n = EndSpawner.Players;
            int countMultiplier = EndSpawner.CountMultiplier;
            // True when every other site has already left Dormant, meaning this is the final site
            // and gets the warden.
            bool last = sites.All(o => o == s || o.state != SiteState.Dormant);

            var bodies = EndSpawner.PlayerBodies();
            Vector3 aggro = EndIsland.Origin;
            // Guards spawn facing the feet of the player closest to this site, or the island
            // origin if there are no players.
            if (bodies.Count > 0) aggro = bodies.OrderBy(b => Vector3.Distance(b.footPosition, s.pos)).First().footPosition;

            // Warden site: one boss, countMultiplier roof shulkers (elite once two sites have
            // shattered) and (2 + n) * countMultiplier endermites. For example n=2 and multiplier
            // 1 gives 1 shulker and 4 endermites.
            if (last)
            {
                s.warden = true;
                EndSpawner.FindGround(s.pos, s.guardMin, s.guardMax, out Vector3 pos);
                var w = Warden.SpawnBoss(pos, aggro);
                if (w) s.guards.Add(w);
                RoofShulkers(s, countMultiplier, aggro, sh >= 2 ? countMultiplier : 0);
                Guard(s, Endermite.masterPrefab, (2 + n) * countMultiplier, s.guardMin, s.guardMax, aggro);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_WARDEN_RISES" });
            }
            else
            {
                // One shulker pair, or two once two sites have shattered or three or more players
                // are in. For example sh=0, n=2 gives 1, which becomes shulkerCount 2.
                int shulkerPairs = 1 + ((sh < 2 && n < 3) ? 0 : 1);
                int shulkerCount = (shulkerPairs) * countMultiplier;
                // With n=2 and sh=1: packBase 2 gives 4 endermen, endermiteCount (2+2+1)*2 gives 10
                // endermites, and packElites 1 makes the first 2 endermen elite.
                int packBase = 1 + (n + sh) / 2;
                int endermiteCount = (2 + n + sh) * countMultiplier;
                int packElites = Mathf.Min(sh, 2);
                // Endermen get elites (up to countMultiplier of them) once at least one site has
                // shattered, because packElites is capped at 1 here.
                Guard(s, EndermanBody.masterPrefab, packBase * countMultiplier, s.guardMin, s.guardMax, aggro, Mathf.Min(packElites, 1) * countMultiplier);
                // Roof shulkers get elites only when packElites reaches 2, that is, from the third
                // site onward.
                RoofShulkers(s, shulkerCount, aggro, packElites >= 2 ? countMultiplier : 0);
                Guard(s, Endermite.masterPrefab, endermiteCount, s.guardMin, s.guardMax, aggro);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_SITE_AWAKEN" });
            }
            PlayCue(Cue.SiteAwaken, s.top);
            // s.guards.Count counts the masters that actually spawned, which can be fewer than
            // requested.
            TheEndPlugin.log.LogInfo($"Summoning Crystal awakened ({(last ? "warden" : "pack")}): {s.guards.Count} guards, {sh} shattered, {n} players");
        }

        /// <summary>Shulkers up in the pillar's canopy crowns (elites count toward the site's pack).</summary>
        void RoofShulkers(Site s, int count, Vector3 face, int elites)
        {
            for (int v = 0; v < count; v++)
            {
                float a = (v * 137f + 60f) * Mathf.Deg2Rad;
                Vector3 tip = s.top + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.2f;
                if (Physics.Raycast(tip + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 8f, LayerIndex.world.mask)) tip = hit.point;
                var m = EndSpawner.Spawn(Shulker.masterPrefab, tip, face, v < elites ? EndSpawner.RandomElite() : null,
                    1f, 8u, TeamIndex.Monster);
                if (m) s.guards.Add(m);
            }
        }

        void Guard(Site s, GameObject masterPrefab, int count, float minR, float maxR, Vector3 face, int elites = 0)
        {
            // The body's hull class is passed to FindGround so each spot fits that body size; it
            // falls back to Human when the prefab has no body.
            HullClassification hull = masterPrefab && masterPrefab.GetComponent<CharacterMaster>().bodyPrefab
                ? masterPrefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>().hullClassification
                : HullClassification.Human;
            for (int i = 0; i < count; i++)
            {
                // A count slot with no ground found is skipped, so a site can get fewer guards
                // than asked for.
                if (!EndSpawner.FindGround(s.pos, minR, maxR, out Vector3 pos, hull)) continue;
                var m = EndSpawner.Spawn(masterPrefab, pos, face, i < elites ? EndSpawner.RandomElite() : null,
                    1f, 8u, TeamIndex.Monster);
                if (m) s.guards.Add(m);
            }
        }

        /// <summary>
        /// A guard must stay beyond LeashDistance for more than 6 s of fixed time before it is
        /// teleported back into the guard ring with a poof at both ends. If no ground is found, its
        /// time keeps growing and the teleport is tried again next tick.
        /// </summary>
        void Leash(Site s)
        {
            foreach (var m in s.guards)
            {
                var b = m ? m.GetBody() : null;
                if (!b) continue;
                bool stray = Vector3.Distance(b.footPosition, s.pos) > LeashDistance;
                s.strayTime.TryGetValue(m, out float t);
                t = stray ? t + Time.fixedDeltaTime : 0f;
                s.strayTime[m] = t;
                if (t > 6f && EndSpawner.FindGround(s.pos, s.guardMin, s.guardMax, out Vector3 back, b.hullClassification))
                {
                    s.strayTime[m] = 0f;
                    EndSpawner.Poof(b.corePosition);
                    TeleportHelper.TeleportBody(b, back);
                    EndSpawner.Poof(back + Vector3.up);
                }
            }
        }

        /// <summary>
        /// Only changes state and tells players; the crystal's immunity is dropped by UpdateSites.
        /// </summary>
        void Expose(Site s)
        {
            s.state = SiteState.Exposed;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_WARD_BROKEN" });
            PlayCue(Cue.WardBroken, s.top);
        }

        /// <summary>
        /// Shattered is final. Remaining guards are removed, the six-second cascade is armed, and
        /// the chat line gets "shattered/total" as parameters.
        /// </summary>
        void Shatter(Site s)
        {
            s.state = SiteState.Shattered;
            shattered++;
            foreach (var m in s.guards.ToList())
            {
                var b = m ? m.GetBody() : null;
                if (b) EndSpawner.Poof(b.corePosition);
                EndSpawner.Kill(m);
            }
            s.guards.Clear();
            // Awaken resets this, so the next dormant site wakes six seconds later unless a player
            // wakes one first.
            nextCascade = Time.fixedTime + 6f;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = shattered >= total ? "THEEND_CRYSTAL_SHATTERED_LAST" : "THEEND_CRYSTAL_SHATTERED",
                paramTokens = new[] { shattered.ToString(), total.ToString() }
            });
            PlayCue(Cue.Shatter, s.top);
            // The crystal's fall blasts the surface around it.
            float amb = Run.instance ? Run.instance.ambientLevel : 1f;
            // Player-team blast that pushes back and damages nearby monsters. At ambient level 1
            // it deals 3 * 12 = 36 base damage; at level 3 it deals 3 * (12 + 4.8) = 50.4. Linear
            // falloff over 18 m, with no proc.
            new BlastAttack
            {
                attacker = null, teamIndex = TeamIndex.Player,
                baseDamage = 3f * (12f + 2.4f * Mathf.Max(0f, amb - 1f)),
                baseForce = 3000f, bonusForce = Vector3.up * 1200f,
                radius = 18f, position = s.top + Vector3.up * 2f,
                falloffModel = BlastAttack.FalloffModel.Linear, procCoefficient = 0f,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        /// <summary>
        /// Runs only after the first awakening. The interval is 8–12 s divided by 1 + 0.15 * (n −
        /// 1), so with 3 players a 10 s roll becomes about 7.7 s.
        /// </summary>
        void UpdateAmbient()
        {
            if (!anyAwakened) return;
            ambientTimer -= Time.fixedDeltaTime;
            if (ambientTimer > 0f) return;
            int n = EndSpawner.Players;
            int countMultiplier = EndSpawner.CountMultiplier;
            ambientTimer = Random.Range(8f, 12f) / (1f + 0.15f * (n - 1));
            ambient.RemoveAll(m => !EndSpawner.Alive(m));
            // Cap on live ambient mobs: (3 + 2n) * countMultiplier, e.g. 7 for two players at
            // multiplier 1.
            if (ambient.Count >= (3 + 2 * n) * countMultiplier) return;
            var bodies = EndSpawner.PlayerBodies();
            if (bodies.Count == 0) return;
            var target = bodies[Random.Range(0, bodies.Count)];
            // The drop point is 22–45 m from a random player, so mobs arrive close by but not on
            // top of them.
            if (!EndSpawner.FindGround(target.footPosition, 22f, 45f, out Vector3 drop, HullClassification.Human, 16f)) return;

            // Below 0.55 spawns an endermite swarm, below 0.85 spawns endermen, and higher spawns
            // shulkers. Before any site has shattered the shulker branch turns into endermen.
            float roll = Random.value;
            if (roll < 0.55f)
            {
                // Integer division: 3 players give (2 + 1) = 3 endermites per multiplier.
                int k = (2 + n / 2) * countMultiplier;
                for (int i = 0; i < k; i++)
                {
                    EndSpawner.FindGround(drop, 0f, 6f, out Vector3 p);
                    var m = EndSpawner.Spawn(Endermite.masterPrefab, p, target.footPosition, null, 1f, 4u, TeamIndex.Monster);
                    if (m) ambient.Add(m);
                }
            }
            else if (roll < 0.85f || shattered == 0)
            {
                for (int i = 0; i < countMultiplier; i++)
                {
                    Vector3 p = drop;
                    // The first spawn uses the drop point itself; the others scatter 3–8 m around
                    // it.
                    if (i > 0) EndSpawner.FindGround(drop, 3f, 8f, out p);
                    var m = EndSpawner.Spawn(EndermanBody.masterPrefab, p, target.footPosition,
                        shattered >= 2 && Random.value < 0.3f ? EndSpawner.RandomElite() : null, 1f, 8u, TeamIndex.Monster);
                    if (m) ambient.Add(m);
                }
            }
            else
            {
                for (int i = 0; i < countMultiplier; i++)
                {
                    Vector3 p = drop;
                    if (i > 0) EndSpawner.FindGround(drop, 3f, 8f, out p);
                    var m = EndSpawner.Spawn(Shulker.masterPrefab, p, target.footPosition, null, 1f, 8u, TeamIndex.Monster);
                    if (m) ambient.Add(m);
                }
            }
        }

        // -------------------------------- the summoning --------------------------------
        void BeginSummoning()
        {
            phase = Phase.Summoning;
            Sync(true);
            StartCoroutine(DragonArrives());
        }

        /// <summary>
        /// Sequence: cue and clear the mobs, wait 2.5 s, light one pillar every 0.25 s, wait 1 s,
        /// spawn the dragon and enter DragonFight, then after 6 s announce the shield and add
        /// EndermanWaves if the island root doesn't have it yet.
        /// </summary>
        IEnumerator<WaitForSeconds> DragonArrives()
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_DRAGON_AWAKENS" });
            PlayCue(Cue.DragonAwakens, EndIsland.Origin);
            // One combined snapshot of ambient mobs and every site's guards.
            foreach (var m in ambient.Concat(sites.SelectMany(s => s.guards)).ToList())
            {
                var b = m ? m.GetBody() : null;
                if (b) EndSpawner.Poof(b.corePosition);
                EndSpawner.Kill(m);
            }
            ambient.Clear();
            yield return new WaitForSeconds(2.5f);
            PlayCue(Cue.PillarIgnite, EndIsland.Origin);
            foreach (var p in EndIsland.pillars)
            {
                EndCrystals.SpawnOne(p.crystalPos);
                EndSpawner.Poof(p.crystalPos, 6f);
                yield return new WaitForSeconds(0.25f);
            }
            // Set after the loop, so the pillar tracker only switches on once all crystals exist.
            pillarTotal = EndIsland.pillars.Count;
            pillarAlive = EndCrystals.AliveCount;
            yield return new WaitForSeconds(1f);
            EndEncounter.SpawnDragon(entrance: true);
            phase = Phase.DragonFight;
            dragonArrivedTime = Time.fixedTime;
            Sync(true);
            yield return new WaitForSeconds(6f);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_SHIELD_UP" });
            if (EndIsland.root && !EndIsland.root.GetComponent<EndermanWaves>())
                EndIsland.root.AddComponent<EndermanWaves>();
        }

        /// <summary>
        /// Done switches the HUD to the leave objective.
        /// </summary>
        public void OnDragonDefeatedServer()
        {
            phase = Phase.Done;
            Sync(true);
        }

        // ------------------------------------ dev ---------------------------------------
        public void DevShatterAll()
        {
            foreach (var s in sites)
            {
                foreach (var m in s.guards) EndSpawner.Kill(m);
                if (s.crystal && s.crystal.healthComponent && s.crystal.healthComponent.alive)
                {
                    s.crystal.SetBuffCount(RoR2Content.Buffs.Immune.buffIndex, 0);
                    s.crystal.healthComponent.Suicide();
                }
            }
        }

        /// <summary>
        /// Advances one step in priority order: clear a guarded pack, then kill an exposed crystal,
        /// then wake a dormant site. Clearing guards leaves the exposing to UpdateSites after its 2
        /// s grace.
        /// </summary>
        public string DevStep()
        {
            var guarded = sites.FirstOrDefault(s => s.state == SiteState.Guarded);
            if (guarded != null)
            {
                foreach (var m in guarded.guards.ToList()) EndSpawner.Kill(m);
                return "killed guards";
            }
            var exposed = sites.FirstOrDefault(s => s.state == SiteState.Exposed);
            if (exposed != null && exposed.crystal) { exposed.crystal.healthComponent.Suicide(); return "shattered exposed crystal"; }
            var dormant = sites.FirstOrDefault(s => s.state == SiteState.Dormant);
            if (dormant != null) { Awaken(dormant, Time.fixedTime); return "awakened a crystal"; }
            return "nothing to do";
        }

        public string Status()
        {
            // Site details are added only on the server, since the sites list is filled there
            // alone.
            string r = $"phase={phase} shattered={shattered}/{total} pillars={pillarAlive}/{pillarTotal} ambient={ambient.Count(EndSpawner.Alive)}";
            if (NetworkServer.active)
                r += " sites=[" + string.Join("; ", sites.Select(x =>
                    $"{x.state}{(x.warden ? "(warden)" : "")} guards={x.guards.Count(EndSpawner.Alive)} hp={(x.crystal && x.crystal.healthComponent ? x.crystal.healthComponent.combinedHealth : 0f):F0} immune={(x.crystal ? x.crystal.HasBuff(RoR2Content.Buffs.Immune) : false)} at {x.pos:F0}")) + "]";
            return r;
        }

        // ----------------------------------- synced view ---------------------------------
        /// <summary>Where each site's crystal sits.</summary>
        public IEnumerable<Vector3> SitePositions => NetworkServer.active
            ? sites.Select(s => s.top) : view.Select(v => v.pos);

        /// <summary>
        /// Looks up the crystal by network id in the view; an unknown crystal or one without an
        /// identity counts as Dormant.
        /// </summary>
        public SiteState SiteStateFor(CharacterBody crystal)
        {
            if (!crystal || !crystal.networkIdentity) return SiteState.Dormant;
            var id = crystal.networkIdentity.netId;
            foreach (var v in view) if (v.crystal == id) return v.state;
            return SiteState.Dormant;
        }

        /// <summary>
        /// Only Guarded sites carry guard ids in the view. Ids whose object or body can't be found
        /// on this peer are skipped.
        /// </summary>
        public IEnumerable<CharacterBody> GuardsFor(CharacterBody crystal)
        {
            if (!crystal || !crystal.networkIdentity) yield break;
            var id = crystal.networkIdentity.netId;
            foreach (var v in view)
            {
                if (v.crystal != id) continue;
                foreach (var gid in v.guards)
                {
                    var go = Util.FindNetworkObject(gid);
                    var b = go ? go.GetComponent<CharacterBody>() : null;
                    if (b) yield return b;
                }
            }
        }

        /// <summary>
        /// Rebuilds the view on the server on every call. The signature joins phase, counters and
        /// each site's crystal id, state and guard ids, so the object is marked dirty only when one
        /// of those changes or when forced.
        /// </summary>
        void Sync(bool force)
        {
            view.Clear();
            var sb = new System.Text.StringBuilder();
            sb.Append((byte)phase).Append('|').Append(shattered).Append('|').Append(total).Append('|')
              .Append(pillarAlive).Append('|').Append(pillarTotal);
            foreach (var s in sites)
            {
                var v = new SiteView
                {
                    crystal = s.crystal && s.crystal.networkIdentity ? s.crystal.networkIdentity.netId : NetworkInstanceId.Invalid,
                    pos = s.top, state = s.state,
                    // Only guarded sites show their pack.
                    guards = s.state == SiteState.Guarded
                        ? s.guards.Select(m => m ? m.GetBody() : null)
                            .Where(b => b && b.networkIdentity && b.healthComponent.alive)
                            .Select(b => b.networkIdentity.netId).Take(24).ToArray()
                        : new NetworkInstanceId[0]
                };
                view.Add(v);
                sb.Append('|').Append(v.crystal.Value).Append(':').Append((byte)v.state).Append(':')
                  .Append(string.Join(",", v.guards.Select(g => g.Value)));
            }
            string sig = sb.ToString();
            if (force || sig != lastSignature)
            {
                lastSignature = sig;
                SetDirtyBit(1u);
            }
        }

        /// <summary>
        /// Always writes the full state, whether initial or an update, followed by the cue sequence
        /// and all four cue slots.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            writer.Write((byte)phase);
            writer.Write((byte)shattered);
            writer.Write((byte)total);
            writer.Write((byte)pillarAlive);
            writer.Write((byte)pillarTotal);
            writer.Write((byte)view.Count);
            foreach (var v in view)
            {
                writer.Write(v.crystal);
                writer.Write(v.pos);
                writer.Write((byte)v.state);
                writer.Write((byte)v.guards.Length);
                foreach (var g in v.guards) writer.Write(g);
            }
            writer.Write(cueSeq);
            for (int i = 0; i < 4; i++) { writer.Write((byte)cueIds[i]); writer.Write(cuePos[i]); }
            return true;
        }

        /// <summary>
        /// Reads fields in exactly the order OnSerialize writes them; any change to one must be
        /// mirrored in the other.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            phase = (Phase)reader.ReadByte();
            shattered = reader.ReadByte();
            total = reader.ReadByte();
            pillarAlive = reader.ReadByte();
            pillarTotal = reader.ReadByte();
            int n = reader.ReadByte();
            view.Clear();
            for (int i = 0; i < n; i++)
            {
                var v = new SiteView { crystal = reader.ReadNetworkId(), pos = reader.ReadVector3(), state = (SiteState)reader.ReadByte() };
                int g = reader.ReadByte();
                v.guards = new NetworkInstanceId[g];
                for (int j = 0; j < g; j++) v.guards[j] = reader.ReadNetworkId();
                view.Add(v);
            }
            // Cues are a live ring of the last four, so a late joiner backfills instead of
            // replaying history.
            byte seq = reader.ReadByte();
            for (int i = 0; i < 4; i++) { cueIds[i] = (Cue)reader.ReadByte(); cuePos[i] = reader.ReadVector3(); }
            // A joining client adopts the current sequence without playing the backlog.
            if (initialState) { lastPlayedCue = seq; return; }
            // Byte subtraction counts new cues across the wrap. With lastPlayedCue 254 and seq 1,
            // (byte)(1 − 254) is 3, so cues 255, 0 and 1 play oldest first. At most four play
            // because the ring holds four.
            int play = (byte)(seq - lastPlayedCue);
            if (play > 4) play = 4;
            for (int k = play - 1; k >= 0; k--)
            {
                // With seq 1 and k=2, (byte)(255) % 4 is 3, the slot the server wrote for sequence
                // 255.
                int idx = (byte)(seq - k) % 4;
                PlayCueLocal(cueIds[idx], cuePos[idx]);
            }
            lastPlayedCue = seq;
        }

        // ------------------------------------- audio -------------------------------------
        /// <summary>Every client hears world cues from a local player body.</summary>
        public void PlayCue(Cue cue, Vector3 pos)
        {
            if (!NetworkServer.active) return;
            cueSeq++;
            cueIds[cueSeq % 4] = cue;
            cuePos[cueSeq % 4] = pos;
            lastPlayedCue = cueSeq;
            PlayCueLocal(cue, pos);
            SetDirtyBit(1u);
        }

        /// <summary>The local player body the world cues play on; falls back to this object.</summary>
        static GameObject Listener()
        {
            // Prefers the first local user's body, then this controller, then null.
            var local = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            return local ? local.gameObject : instance ? instance.gameObject : null;
        }

        /// <summary>
        /// Sounds play on the listener, while screen shakes are placed at the cue position.
        /// DragonPass also plays a voice line on the dragon when one is found.
        /// </summary>
        void PlayCueLocal(Cue cue, Vector3 pos)
        {
            var ears = Listener();
            switch (cue)
            {
                case Cue.Intro: Util.PlaySound("Play_elite_haunt_spawn", ears); break;
                case Cue.SiteAwaken:
                    Util.PlaySound("Play_vagrant_R_charge", ears);
                    ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = 2f, frequency = 12f }, 1.2f, 60f, true);
                    break;
                case Cue.WardBroken: Util.PlaySound("Play_item_proc_personal_shield_end", ears); break;
                case Cue.Shatter: ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = 3f, frequency = 15f }, 0.8f, 60f, true); break;
                case Cue.DragonAwakens:
                    Util.PlaySound("Play_moonBrother_phase4_transition", ears);
                    Util.PlaySound("Play_voidRaid_spawn", ears);
                    ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = 5f, frequency = 10f }, 4f, 400f, true);
                    SummonBeams.Show(this);
                    break;
                case Cue.PillarIgnite: Util.PlaySound("Play_item_use_lighningArm", ears); break;
                case Cue.DragonPass:
                    var dragon = FindObjectOfType<DragonController>();
                    if (dragon) Util.PlaySound("Play_magmaWorm_spawn_VO", dragon.gameObject);
                    Util.PlaySound("Play_moonBrother_phaseJump_land_preWhoosh", ears);
                    ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = 4f, frequency = 9f }, 2f, 200f, true);
                    break;
            }
        }

        // ------------------------------------- HUD ---------------------------------------
        static void CollectObjectives(CharacterMaster viewer, List<ObjectivePanelController.ObjectiveSourceDescriptor> dest)
        {
            var a = instance;
            if (!a) return;
            System.Type t = null;
            switch (a.phase)
            {
                case Phase.Dormant:
                case Phase.Awakening: t = typeof(AwakenTracker); break;
                case Phase.Summoning: t = typeof(ArrivalTracker); break;
                case Phase.DragonFight: t = a.pillarAlive > 0 ? typeof(PillarTracker) : typeof(SlayTracker); break;
                case Phase.Done: t = typeof(LeaveTracker); break;
            }
            if (t != null)
                dest.Add(new ObjectivePanelController.ObjectiveSourceDescriptor { source = a, master = viewer, objectiveType = t });
        }

        /// <summary>
        /// Keeps the last counts it showed, so IsDirty only asks for new text when they change, and
        /// the old numbers stay if the source is gone.
        /// </summary>
        class AwakenTracker : ObjectivePanelController.ObjectiveTracker
        {
            EndAwakening Src => sourceDescriptor.source as EndAwakening;
            int shownShattered = -1, shownTotal = -1;
            public AwakenTracker() { isPrimary = true; }
            public override string GenerateString()
            {
                var s = Src;
                if (s) { shownShattered = s.shattered; shownTotal = s.total; }
                return RoR2.Language.GetStringFormatted("THEEND_OBJECTIVE_AWAKEN", shownShattered, shownTotal);
            }
            public override bool IsDirty() => cachedString == null || (Src && (Src.shattered != shownShattered || Src.total != shownTotal));
        }

        class ArrivalTracker : ObjectivePanelController.ObjectiveTracker
        {
            public ArrivalTracker() { baseToken = "THEEND_OBJECTIVE_ARRIVAL"; isPrimary = true; }
        }

        class PillarTracker : ObjectivePanelController.ObjectiveTracker
        {
            EndAwakening Src => sourceDescriptor.source as EndAwakening;
            int shownAlive = -1, shownTotal = -1;
            public PillarTracker() { isPrimary = true; }
            public override string GenerateString()
            {
                var s = Src;
                if (s) { shownAlive = s.pillarAlive; shownTotal = s.pillarTotal; }
                // Shows destroyed pillars: with 10 in total and 7 alive it reads 3/10.
                return RoR2.Language.GetStringFormatted("THEEND_OBJECTIVE_PILLARS", shownTotal - shownAlive, shownTotal);
            }
            public override bool IsDirty() => cachedString == null || (Src && (Src.pillarAlive != shownAlive || Src.pillarTotal != shownTotal));
        }

        class SlayTracker : ObjectivePanelController.ObjectiveTracker
        {
            public SlayTracker() { baseToken = "THEEND_OBJECTIVE_SLAY"; isPrimary = true; }
        }

        class LeaveTracker : ObjectivePanelController.ObjectiveTracker
        {
            public LeaveTracker() { baseToken = "THEEND_OBJECTIVE_LEAVE"; isPrimary = true; }
            /// <summary>
            /// Never counts as complete, so the leave objective stays on the panel.
            /// </summary>
            public override bool shouldConsiderComplete => false;
        }

        /// <summary>
        /// English strings; the {0}/{1} slots are filled by the trackers or by the chat paramTokens
        /// in Shatter.
        /// </summary>
        static void Tokens()
        {
            LanguageAPI.Add("THEEND_OBJECTIVE_AWAKEN", "Awaken the <style=cIsVoid>Ender Dragon</style>: shatter the Summoning Crystals ({0}/{1})");
            LanguageAPI.Add("THEEND_OBJECTIVE_ARRIVAL", "<style=cIsVoid>The Ender Dragon awakens...</style>");
            LanguageAPI.Add("THEEND_OBJECTIVE_PILLARS", "Destroy the <style=cIsDamage>End Crystals</style> shielding the dragon ({0}/{1})");
            LanguageAPI.Add("THEEND_OBJECTIVE_SLAY", "Slay the <style=cIsVoid>Ender Dragon</style>");
            LanguageAPI.Add("THEEND_OBJECTIVE_LEAVE", "Leave through the fountain, or enter the <style=cIsVoid>End Gateway</style>");
            LanguageAPI.Add("THEEND_AWAKEN_INTRO", "<style=cWorldEvent>The End lies silent. Four Summoning Crystals hum around the fountain... shatter them to wake what sleeps here.</style>");
            LanguageAPI.Add("THEEND_SITE_AWAKEN", "<style=cWorldEvent>A Summoning Crystal awakens and calls its guardians! Defeat them to break its ward.</style>");
            LanguageAPI.Add("THEEND_WARD_BROKEN", "<style=cWorldEvent>A ward breaks. Shatter the Summoning Crystal!</style>");
            LanguageAPI.Add("THEEND_CRYSTAL_SHATTERED", "<style=cWorldEvent>A Summoning Crystal shatters ({0}/{1}). The End stirs...</style>");
            LanguageAPI.Add("THEEND_CRYSTAL_SHATTERED_LAST", "<style=cWorldEvent>The last Summoning Crystal shatters ({0}/{1})!</style>");
            LanguageAPI.Add("THEEND_WARDEN_RISES", "<style=cWorldEvent>The ground splits. The Obsidian Warden rises to guard the last crystal!</style>");
            LanguageAPI.Add("THEEND_DRAGON_AWAKENS", "<style=cIsVoid>THE ENDER DRAGON AWAKENS.</style>");
        }
    }
}

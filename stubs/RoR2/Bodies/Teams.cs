// Stand-in for the game's teams: TeamIndex, TeamMask (a set of teams), TeamComponent (a body's
// team, with the live members of each team), TeamManager (each team's experience and level),
// FriendlyFireManager (whether a hit on a team counts: never on one's own team here) and
// TeamFilter (on projectile prefabs; the stand-in keeps a projectile's team on its controller).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public partial struct TeamMask
    {
        public byte a;

        public static readonly TeamMask all = new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };

        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;

        public void RemoveTeam(TeamIndex team)
        {
            if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team);
        }

        // Every team but the given one.
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            TeamMask mask = all;
            mask.RemoveTeam(team);
            return mask;
        }
    }

    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = NewLists();
        private static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembers = NewViews();
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new ReadOnlyCollection<TeamComponent>(new TeamComponent[0]);

        [SerializeField]
        private TeamIndex _teamIndex = TeamIndex.None;
        private bool listed;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (value == _teamIndex) return;
                Unlist();
                _teamIndex = value;
                if (isActiveAndEnabled) List();
            }
        }

        public CharacterBody body => GetComponent<CharacterBody>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team)
        {
            return team >= 0 && team < TeamIndex.Count ? readOnlyMembers[(int)team] : noMembers;
        }

        private void OnEnable() => List();
        private void OnDisable() => Unlist();

        private void List()
        {
            if (listed || _teamIndex < 0 || _teamIndex >= TeamIndex.Count) return;
            members[(int)_teamIndex].Add(this);
            listed = true;
        }

        private void Unlist()
        {
            if (!listed) return;
            members[(int)_teamIndex].Remove(this);
            listed = false;
        }

        private static List<TeamComponent>[] NewLists()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }

        private static ReadOnlyCollection<TeamComponent>[] NewViews()
        {
            var views = new ReadOnlyCollection<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < views.Length; i++) views[i] = new ReadOnlyCollection<TeamComponent>(members[i]);
            return views;
        }
    }

    // Experience a team earns from kills (DeathRewards.expReward); each level costs 20% more
    // than the one before, starting at 20.
    public partial class TeamManager
    {
        /// <summary>
        /// Unlike the game, this instance always exists from the first use of the class onward. In
        /// the game, TeamManager.instance is set only while the run's TeamManager object is live,
        /// so it is null outside a run.
        /// </summary>
        public static readonly TeamManager instance = new TeamManager();

        private readonly ulong[] experience = new ulong[(int)TeamIndex.Count];

        public void GiveTeamExperience(TeamIndex team, ulong amount)
        {
            if (team >= 0 && team < TeamIndex.Count) experience[(int)team] += amount;
        }

        public ulong GetTeamExperience(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? experience[(int)team] : 0;

        public uint GetTeamLevel(TeamIndex team)
        {
            ulong left = GetTeamExperience(team);
            uint level = 1;
            float cost = 20f;
            while (left >= (ulong)cost && level < 99)
            {
                left -= (ulong)cost;
                cost *= 1.2f;
                level++;
            }
            return level;
        }
    }

    public static partial class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            TeamComponent team = victim && victim.body ? victim.body.teamComponent : null;
            return !team || attackerTeam == TeamIndex.None || team.teamIndex != attackerTeam;
        }
    }

    public partial class TeamFilter : MonoBehaviour
    {
    }
}

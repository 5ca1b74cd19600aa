// Stand-in for the game's players: a LocalUser (someone at this machine) plays through a
// NetworkUser (the player in the session, who holds their unlocks), whose master carries a
// PlayerCharacterMasterController. LocalUserManager lists the local users.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class LocalUser
    {
        public NetworkUser currentNetworkUser;

        public PlayerCharacterMasterController cachedMasterController =>
            currentNetworkUser ? currentNetworkUser.masterController : null;
        public CharacterMaster cachedMaster => cachedMasterController ? cachedMasterController.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> localUsers = new List<LocalUser>();

        internal static void AddUser(LocalUser user) => localUsers.Add(user);

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }

    public partial class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => instancesList.AsReadOnly();

        public string userName = "Player";
        // The survivor this player plays when the run gives them a master.
        public SurvivorDef survivorPreference;

        [NonSerialized]
        public LocalUser localUser;
        [NonSerialized]
        public PlayerCharacterMasterController masterController;
        [NonSerialized]
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();

        public CharacterMaster master => masterController ? masterController.master : null;

        void OnEnable()
        {
            instancesList.Add(this);
        }

        void OnDisable()
        {
            instancesList.Remove(this);
        }

        // A new unlock is kept and announced; one the player has is ignored.
        public void ServerHandleUnlock(UnlockableDef unlockableDef)
        {
            if (!unlockableDef || unlockables.Contains(unlockableDef))
                return;
            unlockables.Add(unlockableDef);
            Chat.AddMessage($"{userName} unlocked {Language.GetString(unlockableDef.nameToken)}");
        }
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => instancesList.AsReadOnly();

        [NonSerialized]
        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public bool isConnected => networkUser;

        void OnEnable()
        {
            instancesList.Add(this);
        }

        void OnDisable()
        {
            instancesList.Remove(this);
        }
    }
}

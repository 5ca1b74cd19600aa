// Stand-in for the game's content registry (RoR2.ContentManagement.ContentManager): every
// registered thing of each kind, the game's own and what plug-ins add, in registration order.
// Also the catalogs that only number or find what is here: bodies, survivors, unlockables, game
// endings, and the viewables tree node that skill variants name.
using System;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public static partial class ContentManager
    {
        /// <summary>
        /// In the game these arrays are set once, when the content packs finish loading. Here they
        /// start empty (scenes aside) and grow through Add at any time, so their lengths and
        /// contents can still change after start-up.
        /// </summary>
        public static GameObject[] bodyPrefabs = new GameObject[0];
        public static GameObject[] masterPrefabs = new GameObject[0];
        public static GameObject[] projectilePrefabs = new GameObject[0];
        public static EffectDef[] effectDefs = new EffectDef[0];
        public static Type[] entityStateTypes = new Type[0];
        public static SkillDef[] skillDefs = new SkillDef[0];
        public static SkillFamily[] skillFamilies = new SkillFamily[0];
        public static ItemDef[] itemDefs = new ItemDef[0];
        public static EquipmentDef[] equipmentDefs = new EquipmentDef[0];
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static SceneDef[] sceneDefs = Host.Scenes.OwnStages();
        public static GameEndingDef[] gameEndingDefs = new GameEndingDef[0];
        public static UnlockableDef[] unlockableDefs = new UnlockableDef[0];
        public static SurvivorDef[] survivorDefs = new SurvivorDef[0];
        public static MusicTrackDef[] musicTrackDefs = new MusicTrackDef[0];

        // Appends value unless it is already there; returns its index.
        internal static int Add<T>(ref T[] array, T value)
        {
            int index = Array.IndexOf(array, value);
            if (index >= 0)
                return index;
            ArrayUtils.ArrayAppend(ref array, value);
            return array.Length - 1;
        }
    }
}

namespace RoR2
{
    public enum UnlockableIndex
    {
        None = -1
    }

    public partial class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
        public Func<string> getHowToUnlockString;
        public Func<string> getUnlockedString;

        [NonSerialized]
        public UnlockableIndex index = UnlockableIndex.None;
    }

    public static partial class UnlockableCatalog
    {
        public static void Register(UnlockableDef def) =>
            def.index = (UnlockableIndex)ContentManager.Add(ref ContentManager.unlockableDefs, def);
    }

    // How a run can end; isWin tells a victory from a defeat.
    public partial class GameEndingDef : ScriptableObject
    {
        public string endingTextToken;
        public Color backgroundColor;
        public Color foregroundColor;
        public bool isWin;
        public bool showCredits;
        public uint lunarCoinReward;
        public EntityStates.SerializableEntityStateType gameOverControllerState;
    }

    public static partial class RoR2Content
    {
        public static partial class GameEndings
        {
            /// <summary>
            /// Built and registered the first time GameEndings is used, with only name, text token
            /// and isWin set. Credits, coin reward, colours and the game-over state keep their
            /// defaults, while the game's own ending asset does show credits after a win.
            /// </summary>
            public static readonly GameEndingDef MainEnding = Ending("MainEnding", "GAME_RESULT_WON", true);

            static GameEndingDef Ending(string name, string textToken, bool isWin)
            {
                var def = ScriptableObject.CreateInstance<GameEndingDef>();
                def.name = name;
                def.endingTextToken = textToken;
                def.isWin = isWin;
                ContentManager.Add(ref ContentManager.gameEndingDefs, def);
                return def;
            }
        }
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public static partial class SurvivorCatalog
    {
        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab) =>
            bodyPrefab ? ContentManager.survivorDefs.FirstOrDefault(s => s && s.bodyPrefab == bodyPrefab) : null;
    }

    public static partial class BodyCatalog
    {
        public static GameObject FindBodyPrefab(string bodyName) =>
            ContentManager.bodyPrefabs.FirstOrDefault(b => b && b.name == bodyName);
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }
}

namespace RoR2.ExpansionManagement
{
    // A game expansion that content can require. The plug-in imports the namespace only.
    public partial class ExpansionDef : ScriptableObject
    {
    }
}

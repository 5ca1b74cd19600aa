// Stand-in for the game's music: tracks are plain named assets, overrides ask for a track with a
// priority, and the controller works out which track is playing now. No audio.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class MusicTrackDef : ScriptableObject
    {
        public string cachedName;
        public string comment;
    }

    public partial class MusicTrackOverride : MonoBehaviour
    {
        internal static readonly List<MusicTrackOverride> instancesList = new List<MusicTrackOverride>();

        public MusicTrackDef track;
        public int priority;

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }
    }

    public partial class MusicController : MonoBehaviour
    {
        private static MusicController instance;

        // The game always has one; the stand-in makes it on first use and keeps it across scenes.
        public static MusicController Instance
        {
            get
            {
                if (!instance)
                {
                    var go = new GameObject("MusicController");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<MusicController>();
                }
                return instance;
            }
        }

        // The highest-priority live override (the latest on a tie), else the current stage's boss
        // track while a boss fight is on, else its main track.
        private MusicTrackDef currentTrack
        {
            get
            {
                MusicTrackOverride best = null;
                foreach (var o in MusicTrackOverride.instancesList)
                    if (o.track && (!best || o.priority >= best.priority)) best = o;
                if (best) return best.track;
                var scene = SceneCatalog.mostRecentSceneDef;
                if (!scene) return null;
                return FindObjectOfType<BossGroup>() && scene.bossTrack ? scene.bossTrack : scene.mainTrack;
            }
        }
    }
}

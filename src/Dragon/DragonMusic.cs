using RoR2;
using UnityEngine;

namespace TheEndMod.Dragon
{
    /// <summary>
    /// The dragon's boss music: a music override on the body, held while the dragon lives.
    /// </summary>
    internal class DragonMusic : MonoBehaviour
    {
        // Above the game's own overrides, below the playmusic command's 1000.
        const int Priority = 100;

        HealthComponent health;
        MusicTrackOverride music;

        void Awake()
        {
            health = GetComponent<HealthComponent>();
        }

        void OnEnable()
        {
            var track = EndMusic.BossTrack;
            if (!track) return;
            if (!music) music = gameObject.AddComponent<MusicTrackOverride>();
            music.track = track;
            music.priority = Priority;
            music.enabled = true;
        }

        void Update()
        {
            // The music stops when the dragon dies, not when its body is removed after.
            if (music && health && !health.alive) music.enabled = false;
        }

        void OnDisable()
        {
            if (music) music.enabled = false;
        }
    }
}

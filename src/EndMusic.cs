using System.Linq;
using BepInEx.Configuration;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine.SceneManagement;

namespace TheEndMod;

/// <summary>
/// The End's music: the stage's main and boss tracks, which the settings can change, and the
/// dragon's music (DragonMusic), which is the stage's boss track.
/// </summary>
internal static class EndMusic
{
    static ConfigEntry<string> mainTrack, bossTrack;

    public static void Init(ConfigFile config)
    {
        mainTrack = config.Bind("Music", "MainTrack", "",
            "Track played on The End, by its name as the musiclist command shows it. " +
            "Empty keeps the moon's main track.");
        bossTrack = config.Bind("Music", "BossTrack", "",
            "Track played on The End during its boss fights and wherever the Ender Dragon lives, " +
            "by name. Empty keeps the moon's boss track.");
        // EndStage.Init copies the moon's tracks after this runs, and the game's tracks are
        // only all known once the game runs, so the settings are applied as The End loads.
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name != EndStage.SceneName || !EndStage.sceneDef) return;
            EndStage.sceneDef.mainTrack = Pick(mainTrack.Value, EndStage.sceneDef.mainTrack);
            EndStage.sceneDef.bossTrack = Pick(bossTrack.Value, EndStage.sceneDef.bossTrack);
        };
    }

    /// <summary>The dragon's music: the configured boss track, else The End's.</summary>
    public static MusicTrackDef BossTrack =>
        Pick(bossTrack.Value, EndStage.sceneDef ? EndStage.sceneDef.bossTrack : null);

    public static MusicTrackDef Find(string name) =>
        ContentManager.musicTrackDefs.FirstOrDefault(t => t && t.cachedName == name);

    /// <summary>The track named in a setting; an empty or unknown name keeps the fallback.</summary>
    static MusicTrackDef Pick(string name, MusicTrackDef fallback)
    {
        if (string.IsNullOrEmpty(name)) return fallback;
        var track = Find(name);
        if (track) return track;
        TheEndPlugin.log.LogWarning($"No music track named '{name}'; keeping {(fallback ? fallback.cachedName : "none")}.");
        return fallback;
    }
}

// Stand-in for Wwise, the game's sound engine: no audio is played; each posted event gets the next
// playing id, and a stopped id is forgotten.
using System.Collections.Generic;
using UnityEngine;

public static partial class AkSoundEngine
{
    static uint lastPlayingId;
    static readonly HashSet<uint> playing = new HashSet<uint>();

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        playing.Add(++lastPlayingId);
        return lastPlayingId;
    }

    public static void StopPlayingID(uint playingId) => playing.Remove(playingId);
}

// The sound emitter on game objects that play sounds.
public partial class AkGameObj : MonoBehaviour
{
}

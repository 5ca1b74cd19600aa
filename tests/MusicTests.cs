// The End's tracks listed, a track played over them, and the
// dragon's boss music while it lives.
using System.Linq;
using RoR2;
using TheEndMod;
using Xunit;

namespace TheEnd.Tests
{
    public class MusicTests
    {
        [Fact]
        public void MusicCommandsListAndPlayTheEndsTracksAndTheDragonHoldsItsMusicWhileItLives()
        {
            World.EnterTheEnd();
            string list = World.Type("theend musiclist");
            Assert.Contains("muMoonMain 'The moon, exploring' main:space,moon2", list);
            Assert.Contains("muMoonBoss 'The moon, boss fight' boss:space,moon2", list);
            // Before any command, the status reports the main track.
            Assert.Contains("music: muMoonMain at", World.Type("theend musicstatus"));

            // A track can be named by its id from the list, boss:space, or by its name, as in the
            // later "playmusic muMoonBoss"; both resolve to muMoonBoss.
            Assert.Contains("playing boss:space (muMoonBoss) at", World.Type("theend playmusic boss:space"));
            Assert.Contains("music: muMoonBoss at", World.Type("theend musicstatus"));
            Assert.Contains("no track boss:nowhere", World.Type("theend playmusic boss:nowhere"));
            Assert.Contains("music: muMoonMain at", World.Type("wait 0.1", "theend musicstatus"));
            Assert.Contains("playing muMoonBoss (muMoonBoss) at", World.Type("theend playmusic muMoonBoss"));
            Assert.Contains("music override off at", World.Type("theend playmusic none"));
            Assert.Contains("music: muMoonMain at", World.Type("wait 0.1", "theend musicstatus"));

            World.Type("theend spawndragonhere", "wait 0.1");
            // Single fails unless exactly one dragon body exists after the spawn and the short
            // wait.
            var dragon = CharacterBody.readOnlyInstancesList.Single(b => b.name.StartsWith("EnderDragonBody"));
            var music = dragon.GetComponent<MusicTrackOverride>();
            Assert.True(music.enabled);
            Assert.Same(EndMusic.BossTrack, music.track);
            Assert.Equal("muMoonBoss", music.track.cachedName);
            Assert.Contains("music: muMoonBoss at", World.Type("theend musicstatus"));

            World.Type("theend damagedragon 1", "wait 0.02");
            // The check passes when the override is either disabled or gone: a destroyed Unity
            // object converts to false, so the first operand covers a dragon destroyed together
            // with its component.
            Assert.False(music && music.enabled);
        }
    }
}

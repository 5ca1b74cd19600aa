// The console command `theend <method> [args]` and every other typed command, each once, with
// the harmless mistakes: what each prints.
using System.Text.RegularExpressions;
using Xunit;

namespace TheEnd.Tests
{
    /// <summary>
    /// Both tests enter The End and then type lines through World.Type, which takes one or more
    /// lines and returns everything they printed as one string, so one assertion can check the
    /// order of several answers.
    /// </summary>
    public class CommandTests
    {
        // The method by name in any case, the rest of the line its one argument, nothing
        // after it null (the method's own default), an unknown method a warning.
        [Fact]
        public void TheEndCommandRunsTheNamedMethodWithTheRestOfTheLine()
        {
            World.EnterTheEnd();
            // dragonstatus comes first because no dragon has been spawned yet, which gives the "no
            // dragon" line; "wait 5" lets game time pass, and anything printed meanwhile is
            // absorbed by the (.*\n)* group below.
            string typed = World.Type("theend dragonstatus", "wait 5", "theend awakenstatus",
                "theend giveenditem NoSuchItem", "theend nosuchcommand");
            // Carriage returns are stripped so that \n in the pattern matches either kind of line
            // ending; with ^ and $ the whole printout must be these answers in this order, and the
            // unknown item is reported as Info while the unknown method is a Warning.
            Assert.Matches(@"^\[Info:TheEnd\] no dragon\n(.*\n)*\[Info:TheEnd\] phase=Awakening shattered=0/4 .*\n"
                + @"\[Info:TheEnd\] unknown item NoSuchItem\n\[Warning:TheEnd\] theend: no command nosuchcommand\n$",
                typed.Replace("\r", ""));

            // Here the rest of the line, "endermite 2", is the single argument, and the answer
            // reports 2 endermite; "SpawnMob" and "GLIDETEST" show that the name is matched in any
            // case.
            Assert.Contains("[Info:TheEnd] spawned 2 endermite; mobs [", World.Type("theend SpawnMob endermite 2"));
            // With nothing after the name the argument is null, so the method's defaults give a 40
            // m lift and a 6 s glide, against 2 m and 0.1 s for "glidetest 2 0.1" in the next
            // test.
            Assert.Contains("[Info:TheEnd] lifted 40m, gliding for 6s", World.Type("theend GLIDETEST"));
            Assert.Contains("[Warning:TheEnd] theend: no command given", World.Type("theend"));
            // Init is refused with the same warning as a name that matches nothing.
            Assert.Contains("[Warning:TheEnd] theend: no command Init", World.Type("theend Init"));
        }

        // Every other typed command once, in one run, and the harmless mistakes (the
        // unknown item is typed in the test above); each answer as it is printed.
        [Fact]
        public void EveryOtherTypedCommandAnswers()
        {
            // The walk is one ordered run whose state carries forward: damagedragon answers "no
            // dragon" at the start but reports hp after spawndragonhere, perchhold expects
            // mode=Perched only because forcemode set it, and useequipment follows giveenditem
            // EnderPearl, so reordering entries can change their answers.
            World.EnterTheEnd();
            (string line, string answer)[] walk =
            {
                ("theend damagedragon 0.5", "no dragon"),
                ("theend portalstatus", @"portals=\[\] next=\w+ pickups=\[\] droplets=0"),
                ("theend crystalprobe", "0 crystals: "),
                ("wait 5", null),
                ("theend awakenstatus", "phase=Awakening shattered=0/4 .*Dormant"),
                ("theend teleportnear site", @"teleported to \("),
                ("theend awakenstep", "awakened a crystal; phase=Awakening .*Guarded guards=[1-9]"),
                ("theend skipawakening", "shattering all; phase="),
                ("theend spawndragonhere", "spawned"),
                ("wait 0.5", null),
                ("theend dragonstatus", @"dragon pos=\(.*\) hp=\d+/\d+ mode=\w+ crystals=\d+ level=\d+"),
                ("theend forcemode Perched", "dragon pos=.* mode=Perched "),
                ("theend perchhold", "dragon pos=.* mode=Perched weapon=Idle pose="),
                ("theend status", "dragon pos=.* mode=Perched weapon="),
                ("theend releasehold", "dragon pos=.* mode=Perched weapon="),
                ("theend capture spit", "capturing spit"),
                ("theend watchnatural 0.5", "watching"),
                ("theend damagedragon 0.1", @"dragon pos=.* hp=\d+/\d+ mode=Perched"),
                ("theend killcrystals", @"killed \d+"),
                ("theend spawnendermen 2", @"spawned 2 endermen; endermen alive=\d+ \[\("),
                ("theend endermanstatus", @"endermen alive=\d+ \[\("),
                ("theend spawnmob shulker", @"spawned 1 shulker; mobs \[.*ShulkerBody lvl="),
                ("theend mobstatus", @"mobs \[EndermanBody"),
                ("theend mobprobe", "probe: EndermanBody x2 .* ShulkerBody x1"),
                ("theend hitnearest 2", @"hit \w+\(Clone\) x2; projectiles \["),
                ("theend projectilecount", @"projectiles \["),
                ("theend hurtplayer 1", @"blinks=0 moved=\d+\.\dm cripple=False"),
                ("theend killmobs", @"killed [1-9]"),
                ("theend levitate", @"levitating; StandInSurvivorBody pos=.*buffs=\[bdTheEndLevitation\]"),
                ("theend playerstatus", @"StandInSurvivorBody pos=\(.*\) grounded=\w+ speed=.* elytra=False"),
                ("theend glidetest 2 0.1", "lifted 2m, gliding for 0.1s"),
                ("theend teleportnear", @"teleported to \("),
                ("theend teleportplayer 0,5,0", "teleported"),
                ("theend dropenditems", "dropped 5"),
                ("theend giveenditem Elytra", "Elytra=1"),
                ("theend giveenditem EnderPearl", "equipment="),
                ("theend useequipment", "executed=True teleports="),
                ("theend giveegg 1", "eggs=1 hatchling=True"),
                ("theend dumpprefab RoR2/Base/Imp/ImpBody.prefab", "dumped ImpBody"),
                ("theend dumpprefab nowhere", "not found: nowhere"),
                ("theend devquiet", @"directors off=\d+ killed=\d+"),
                ("theend devtune RimPower=2", "set RimPower=2; reconverted"),
                ("theend devmattune matStandInSurvivorTorso:Lift=1", "matStandInSurvivorTorso: Lift=1 -> Lift=1 .*; reconverted"),
                ("theend devmattune Lift=1", "usage: matName:Field=value;Field=value"),
                ("theend devmattunes", @"matCaptain Lift=.* \| matStandInSurvivorTorso Lift=1 "),
                ("theend devapplydefault", "applying default skin to mdlStandInSurvivor"),
                ("theend devapplyskin 0", @"applying skin 0 \(skinStandInSurvivorDefault, .*\) of 2 to mdlStandInSurvivor"),
                ("theend devapplyskin 1", "that is the Ender Dragon skin: use DevApply"),
                ("theend devapplyskin 5", "mdlStandInSurvivor has 2 skins"),
                ("theend devrenderermats", "mdlStandInSurvivor: Torso=matStandInSurvivorTorso"),
                ("theend devskinicons", "saved 1 skin icons"),
                ("theend devreconvert", @"reconverted \d+"),
                ("theend devrender shot", @"rendered shot \(mdlStandInSurvivor, h="),
                ("theend devdisplay StandInSurvivorBody", @"display StandInSurvivorDisplay\(Clone\): applying skin 1 of 2"),
                ("theend devjump", "jump"),
                ("theend devmaterials", @"wrote skin_materials.txt \(\d+ materials\)"),
                ("theend devbecome NoSuchBody", "no master or body prefab NoSuchBody"),
                ("theend devbecome StandInSurvivorBody", @"respawned as StandInSurvivorBody\(Clone\)"),
            };
            foreach (var (line, answer) in walk)
            {
                string printed = World.Type(line);
                // A null answer marks a line, such as a wait, whose printout is not checked;
                // otherwise the answer is a regular expression placed after the "[Info:TheEnd] "
                // prefix and matched anywhere in the printout, so literal parentheses are escaped,
                // and a failure shows the typed line with what it printed.
                if (answer != null)
                    Assert.True(Regex.IsMatch(printed, @"\[Info:TheEnd\] " + answer), line + " -> " + printed);
            }
        }
    }
}

// The rules, branches and error paths that the jobs rest on, through the host's start.
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Each test builds a fresh game folder with Game.Make, seeds sound files and settings, then checks
/// either what Game.Run reports frame by frame or what it leaves on disk.
/// </summary>
public class RuleTests
{
    [Fact]
    public void MergeDropsIdenticalFilesNumbersClashesAndReadsSavedChoices()
    {
        Game.Make();
        Game.Wav("HitSounds/pop", 0.5f);
        Game.Wav("HitSounds/pop (head)", 0.6f);
        Game.Wav("HitSounds/same", 0.3f);
        // This clashes with both pop.wav and pop (head).wav, so it is expected as pop (head
        // 2).wav. HeadHitSounds/same has the same peak as HitSounds/same and is expected to vanish
        // rather than be renamed.
        Game.Wav("HeadHitSounds/pop", 0.9f);
        Game.Wav("HeadHitSounds/same", 0.3f);
        // "Same as Hit" is expected back as the hit choice's own name, and gone, which names no
        // file, as Default.
        Game.Config("[Sounds]\nHit Sound = same\nHead Hit Sound = Same as Hit\nMelee Kill Sound = gone\n");
        Game.Run();
        Assert.Equal(new[] { "pop (head 2).wav", "pop (head).wav", "pop.wav", "same.wav" },
            Directory.GetFiles(Path.Combine(Game.Sounds, "HitSounds")).Select(Path.GetFileName).Order());
        string config = Game.Config();
        Assert.Contains("Head Hit Sound = same", config);
        Assert.Contains("Melee Kill Sound = Default", config);
    }

    [Fact]
    public void OneHitAndOneKillAFrameHeadOverBodyNoSoundTwiceMeleeOnlyAfterAMeleeDeath()
    {
        Game.Make();
        Game.Wav("HitSounds/pop", 0.1f);
        Game.Wav("HitSounds/ding", 0.2f);
        Game.Wav("KillSounds/bell", 0.3f);
        Game.Wav("KillSounds/boom", 0.4f);
        Game.Wav("KillSounds/pop", 0.5f);
        Game.Config("[Sounds]\nHit Sound = pop\nHead Hit Sound = ding\nKill Sound = bell\nMelee Kill Sound = boom\n");
        // Each Run argument is one frame. "hit hit kill kill" yields a single pop and a single
        // bell. In "hit head" the pop is stopped for ding, while "head hit" gives ding alone. Boom
        // follows only the melee frame. The set line previews the 0.5-peak pop, and in "hit kill"
        // only the hit's pop is heard.
        Assert.Equal(new[]
        {
            "CombatSounds plays pop at 1 (peak 0.1)", "CombatSounds plays bell at 1 (peak 0.3)",
            "CombatSounds plays pop at 1 (peak 0.1)", "CombatSounds stops", "CombatSounds plays ding at 1 (peak 0.2)",
            "CombatSounds plays ding at 1 (peak 0.2)",
            "CombatSounds plays boom at 1 (peak 0.4)", "CombatSounds plays bell at 1 (peak 0.3)",
            "CombatSounds plays pop at 1 (peak 0.5)", "CombatSounds plays pop at 1 (peak 0.1)",
        }, Game.Run("", "hit hit kill kill", "hit head", "head hit", "melee", "kill", "set Sounds/Kill Sound = pop", "hit kill"));
    }

    [Fact]
    public void AFileThatCantBeDecodedLeavesTheGamesSound()
    {
        Game.Make();
        Directory.CreateDirectory(Path.Combine(Game.Sounds, "HitSounds"));
        File.WriteAllText(Path.Combine(Game.Sounds, "HitSounds", "bad.wav"), "not a sound");
        Game.Config("[Sounds]\nHit Sound = bad\n");
        // The undecodable file is expected to leave the game's own body hit at 0.8, not a
        // CombatSounds clip.
        Assert.Equal(new[] { "Weapon plays body hit at 0.8 (peak 0)" }, Game.Run("", "hit"));
        Assert.Contains("Couldn't load bad.wav", Game.Output);
    }

    [Fact]
    public void ChoosingAgainBeforeTheLoadEndsDiscardsIt()
    {
        Game.Make();
        Game.Wav("HitSounds/pop", 0.1f);
        Game.Wav("HitSounds/ding", 0.2f);
        // Both choices arrive in one frame, split by ";", so only ding is previewed and then
        // heard. Pop never plays.
        Assert.Equal(new[] { "CombatSounds plays ding at 1 (peak 0.2)", "CombatSounds plays ding at 1 (peak 0.2)" },
            Game.Run("set Sounds/Hit Sound = pop; set Sounds/Hit Sound = ding", "hit"));
    }

    [Fact]
    public void NoneAndAMutedDefaultPlayNothing()
    {
        Game.Make();
        Game.Config("[Sounds]\nHit Sound = None\nKill Sound Volume = 0\n");
        // None silences the hit, and a volume of 0 silences the kill even though its choice stays
        // Default.
        Assert.Empty(Game.Run("", "hit kill"));
    }

    [Fact]
    public void DefaultPreviewsTheGamesClipsAndVolumePreviewsAreSpaced()
    {
        Game.Make();
        Game.Config("[Sounds]\nHead Hit Sound = None\nMelee Kill Sound = None\n");
        string[] run = Game.Run("set Sounds/Head Hit Sound = Default", "set Sounds/Melee Kill Sound = Default",
            "set Sounds/Melee Kill Sound Volume = 50", "set Sounds/Melee Kill Sound Volume = 60",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "set Sounds/Melee Kill Sound Volume = 70");
        // Setting head hit to Default previews the head hit and then the body hit. The 60 volume,
        // set one frame after 50, gets no preview, while 70, set after the empty frames, does.
        Assert.Equal(new[]
        {
            "CombatSounds stops", "CombatSounds plays head hit at 1 (peak 0)", "CombatSounds plays body hit at 1 (peak 0)",
            "CombatSounds stops", "CombatSounds plays melee death at 1 (peak 0)",
            "CombatSounds stops", "CombatSounds plays melee death at 0.5 (peak 0)",
            "CombatSounds stops", "CombatSounds plays melee death at 0.7 (peak 0)",
        }, run);
    }
}

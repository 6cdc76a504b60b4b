// One test a job of shared/PROJECT.md, through the host's start.
using System.IO;
using Xunit;

public class JobTests
{
    [Fact]
    public void StartBindsEveryEntryAndPicksTheSoundsSubfolder()
    {
        Game.Make(inSubfolder: false);
        Game.Wav("HitSounds/pop", 0.5f);
        // With no input lines, the host only starts: the plug-in loads and binds its entries, and
        // the process ends at end of input.
        Game.Run();
        Assert.Contains("CombatSounds 1.3.0 loaded", Game.Output);
        string config = Game.Config();
        foreach (string key in new[] { "Hit Sound", "Head Hit Sound", "Kill Sound", "Melee Kill Sound" })
        {
            Assert.Contains(key + " = Default", config);
            Assert.Contains(key + " Volume = 100", config);
        }
        // The pop sound comes from plugins/CombatSounds/HitSounds, although the DLL sits directly
        // in plugins.
        Assert.Contains("Acceptable values: Default, None, pop", config);
        Assert.Contains("Gun Sound Volume = 100", config);
        Assert.True(Directory.Exists(Path.Combine(Game.Sounds, "KillSounds")));
    }

    [Fact]
    public void OldFoldersMergeAndTheSavedChoicesCarryOver()
    {
        Game.Make();
        Game.Wav("HitSounds/pop", 0.5f);
        Game.Wav("HeadHitSounds/pop", 0.9f);
        Game.Wav("MeleeKillSounds/bell", 0.5f);
        // These lines are written before the run, so they are already in the .cfg file when the
        // plug-in binds its entries and reads their values.
        Game.Config("[Sounds]\nHead Hit Sound = pop\nMelee Kill Sound = Same as Kill\nKill Sound = bell\n");
        Game.Run();
        Assert.False(Directory.Exists(Path.Combine(Game.Sounds, "HeadHitSounds")));
        Assert.True(File.Exists(Path.Combine(Game.Sounds, "HitSounds", "pop (head).wav")));
        Assert.True(File.Exists(Path.Combine(Game.Sounds, "KillSounds", "bell.wav")));
        // Both pop files survive, the head-hit one under a new name, and the melee choice that
        // pointed at Kill now names bell itself.
        string config = Game.Config();
        Assert.Contains("Head Hit Sound = pop (head)", config);
        Assert.Contains("Melee Kill Sound = bell", config);
    }

    [Fact]
    public void ACustomSoundReplacesTheGamesOnAHit()
    {
        Game.Make();
        Game.Wav("HitSounds/pop", 0.5f);
        Game.Config("[Sounds]\nHit Sound = pop\n");
        // The empty first line gives one frame step before the hit, the step at which web requests
        // sent during start complete.
        Assert.Equal(new[] { "CombatSounds plays pop at 1 (peak 0.5)" }, Game.Run("", "hit"));
    }

    [Fact]
    public void VolumeAbove100PlaysALouderCopyAndDefaultPlaysTheGamesAtTheSlotsVolume()
    {
        Game.Make();
        Game.Wav("HitSounds/pop", 0.8f);
        // The kill keeps the game's clip: the weapon's volume, 0.8 copied from Game Volume, times
        // 50 percent gives 0.4.
        Game.Config("[Sounds]\nHit Sound = pop\nHit Sound Volume = 150\nKill Sound Volume = 50\n");
        // 0.8 at 150 is 1.2, clamped to 1.
        Assert.Equal(new[] { "CombatSounds plays pop (louder) at 1 (peak 1)", "Weapon plays death at 0.4 (peak 0)" },
            Game.Run("", "hit kill"));
    }

    [Fact]
    public void ANewChoicePlaysOnceLoaded()
    {
        Game.Make();
        Game.Wav("HitSounds/pop", 0.5f);
        // No hit is sent: the set and the frame step run in the same frame, and the new choice
        // plays by itself.
        Assert.Equal(new[] { "CombatSounds plays pop at 1 (peak 0.5)" }, Game.Run("set Sounds/Hit Sound = pop"));
    }

    [Fact]
    public void GunSoundVolumeScalesWeaponsAndCasings()
    {
        Game.Make();
        Game.Config("[Guns]\nGun Sound Volume = 50\n");
        // At 50, a shot is 0.8 times 0.5, which is 0.4, and the casing's own volume of 1 is halved
        // to 0.5. At 100, a shot is 0.8. At 25, the weapons rebuilt by the scene command play at
        // 0.2.
        Assert.Equal(new[]
        {
            "Weapon plays shot at 0.4 (peak 0)", "Melee Weapon plays shot at 0.4 (peak 0)", "Casing plays casing at 0.5 (peak 0)",
            "Weapon plays shot at 0.8 (peak 0)", "Melee Weapon plays shot at 0.8 (peak 0)",
            "Weapon plays shot at 0.2 (peak 0)", "Melee Weapon plays shot at 0.2 (peak 0)",
        }, Game.Run("", "shoot casing", "set Guns/Gun Sound Volume = 100", "shoot", "set Guns/Gun Sound Volume = 25", "scene", "shoot"));
    }
}

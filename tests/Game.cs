// Runs the host, with the plug-in in a game folder of the test's own, over a session's input, and
// reads what played from the engine stand-in's printed record.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

// The tests share the game folder below.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static string Root, Sounds;

    // A new game folder with the plug-in in plugins/CombatSounds, or in plugins itself.
    public static void Make(bool inSubfolder = true)
    {
        Root = Path.Combine(Path.GetTempPath(), "combatsounds-" + Guid.NewGuid().ToString("N"));
        string plugins = Path.Combine(Root, "BepInEx", "plugins");
        Sounds = Path.Combine(plugins, "CombatSounds");
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        Directory.CreateDirectory(inSubfolder ? Sounds : plugins);
        File.Copy(typeof(CombatSounds.CombatSoundsPlugin).Assembly.Location,
            Path.Combine(inSubfolder ? Sounds : plugins, "CombatSounds.dll"));
    }

    // Starts the host on the game folder, one line a frame, and gives the sounds that played, one a line.
    public static string[] Run(params string[] lines)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(Host).Assembly.Location);
        start.ArgumentList.Add(Root);
        using Process host = Process.Start(start);
        foreach (string line in lines) host.StandardInput.WriteLine(line);
        host.StandardInput.Close();
        Output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return Output.Split('\n').Where(l => l.StartsWith("Sound: ")).Select(l => l.Substring(7)).ToArray();
    }

    // All that the last run printed, the log included.
    public static string Output;

    // A short sound of constant amplitude in the sounds folder, e.g. Wav("HitSounds/pop", 0.5f).
    public static void Wav(string name, float amplitude)
    {
        string path = Path.Combine(Sounds, name + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using WaveFileWriter writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 1));
        writer.WriteSamples(Enumerable.Repeat(amplitude, 441).ToArray(), 0, 441);
    }

    // The plug-in's .cfg file, written before a run or read after it.
    static string ConfigFile => Path.Combine(Root, "BepInEx", "config", CombatSounds.CombatSoundsPlugin.Guid + ".cfg");
    public static void Config(string text) => File.WriteAllText(ConfigFile, text);
    public static string Config() => File.ReadAllText(ConfigFile);
}

// The start: does the mod loader's part (loads each plug-in found under GAME_FOLDER/BepInEx/plugins)
// and the game's part (the counters, two weapons and their volume updaters), then reads standard
// input, one line a frame. A line holds commands split by ';': `set Section/Key = value`, or words
// among hit, head, kill, melee, shoot, casing and scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
    static readonly AudioClip HeadHit = Blank("head hit"), BodyHit = Blank("body hit"), Death = Blank("death"),
        MeleeDeath = Blank("melee death"), Shot = Blank("shot"), Casing = Blank("casing");
    static Settings settings;
    static Weapon weapon, melee;

    public static void Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("Usage: Host GAME_FOLDER"); Environment.Exit(2); }
        Start(args[0]);
        for (string line; (line = Console.ReadLine()) != null;) Frame(line);
    }

    public static void Start(string gameFolder)
    {
        Paths.SetGameRoot(gameFolder);
        Directory.CreateDirectory(Paths.PluginPath);
        foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Console.WriteLine($"[Info:BepInEx] Loading [{info.Name} {info.Version}]");
                GameObject holder = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                Plugins.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
        MakeGame();
    }

    // One frame: the line's commands, then the engine's step.
    public static void Frame(string line)
    {
        foreach (string command in line.Split(';'))
            if (command.Trim().StartsWith("set ")) Set(command.Trim().Substring(4));
            else foreach (string word in command.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Do(word);
        UnityEngine.Frame.Step();
    }

    // The game's own order: the weapon's sound, then the counter.
    static void Do(string word)
    {
        switch (word)
        {
            case "hit": weapon.LocalSound(1); settings.IncreaseBodyshotsAmount(); break;
            case "head": weapon.LocalSound(0); weapon.LocalSound(1); settings.IncreaseHeadshotsAmount(); break;
            case "kill": weapon.LocalSound(2); settings.IncreaseKillsAmount(); break;
            case "melee": melee.LocalSound(2); settings.IncreaseKillsAmount(); break;
            case "shoot": weapon.audio.PlayOneShot(Shot); melee.audio.PlayOneShot(Shot); break;
            case "casing":
                GameObject casing = new GameObject("Casing");
                casing.AddComponent<AudioSource>().clip = Casing;
                casing.AddComponent<EjectedCaseScript>();
                casing.GetComponent<AudioSource>().Play();
                break;
            case "scene": SceneManager.LoadScene("Game"); MakeGame(); break;
            default: Console.WriteLine("Unknown command: " + word); break;
        }
    }

    // Sets a config entry as a config manager does: "Sounds/Hit Sound = pop".
    static void Set(string setting)
    {
        int slash = setting.IndexOf('/'), equals = setting.IndexOf('=');
        if (slash < 0 || equals < slash) { Console.WriteLine("Usage: set Section/Key = value"); return; }
        string section = setting.Substring(0, slash).Trim(), key = setting.Substring(slash + 1, equals - slash - 1).Trim();
        foreach (BaseUnityPlugin plugin in Plugins)
            try { plugin.Config[section, key].SetSerializedValue(setting.Substring(equals + 1).Trim()); return; }
            catch (KeyNotFoundException) { }
        Console.WriteLine("No config entry " + section + "/" + key);
    }

    // The scene's objects, as the game's scene file would make them.
    static void MakeGame()
    {
        settings = new GameObject("Settings").AddComponent<Settings>();
        AudioSource volume = new GameObject("Game Volume").AddComponent<AudioSource>();
        volume.volume = 0.8f;
        weapon = MakeWeapon<Weapon, SetEffectVolume>("Weapon", Death, volume);
        melee = MakeWeapon<MeleeWeapon, SetPlayerVolume>("Melee Weapon", MeleeDeath, volume);
    }

    static T MakeWeapon<T, TUpdater>(string name, AudioClip death, AudioSource volume) where T : Weapon where TUpdater : MonoBehaviour
    {
        GameObject go = new GameObject(name);
        AudioSource audio = go.AddComponent<AudioSource>();
        T made = go.AddComponent<T>();
        made.headHitClip = HeadHit;
        made.bodyHitClip = BodyHit;
        made.deathClip = death;
        TUpdater updater = go.AddComponent<TUpdater>();
        typeof(TUpdater).GetField("source", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(updater, volume);
        typeof(TUpdater).GetField("audio", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(updater, audio);
        return made;
    }

    // The game's art isn't here: a tenth of a second of silence stands in for each clip.
    static AudioClip Blank(string name) => AudioClip.Create(name, 4410, 1, 44100, false);
}

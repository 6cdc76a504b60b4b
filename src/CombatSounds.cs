/*
 * Lets players replace or rescale the game's hit, head hit, kill and melee kill sounds and scale
 * gun and casing volumes. At startup the plugin merges old sound folders into shared ones, builds
 * four SoundSlot objects that each bind a config choice and volume and load the chosen file
 * asynchronously, then installs Harmony patches. Hooks plays a slot from postfixes on the game's
 * stat counters and intercepts LocalSound to skip or rescale the game's own clip, pairing head
 * with body sounds and melee deaths with kills through per-frame static fields. GunSounds keeps a
 * shared table of weapon and casing audio sources with their unscaled volumes and takes over the
 * game's volume updaters for those sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

// CombatSounds: choose which sound plays when you hit a player, headshot one or make the kill in Straftat,
// and how loud it is. Gun Sound Volume scales the game's gun and casing sounds.

namespace CombatSounds
{
    // What can make a sound.
    enum SoundKind { Hit, HeadHit, Kill, MeleeKill }

    /// <summary>
    /// Awake's order matters: folders are merged before the slots list their files, saved choices
    /// are read before binding, and the slots exist before any hook can read them.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class CombatSoundsPlugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.combatsounds", Name = "CombatSounds", Version = "1.3.0";
        internal static ManualLogSource Log;
        /// <summary>
        /// Static so Hooks can reach them; they stay null until Awake builds them.
        /// </summary>
        internal static SoundSlot Hit, HeadHit, Kill, MeleeKill;
        // The folder the sound folders live in.
        internal static string Folder;
        internal static ConfigEntry<int> GunVolume;

        void Awake()
        {
            // Set first because Merge, Saved and every SoundSlot log through it.
            Log = Logger;
            Log.LogInfo(Name + " " + Version + " loaded. Brarafen was here.");
            // Scene loads destroy many audio sources, so the gun volume table is pruned each time.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += delegate { GunSounds.Prune(); };
            string folder = Path.GetDirectoryName(Info.Location);
            // Both paths are made full with trailing separators trimmed, so "plugins\" and
            // "plugins" compare equal; when the DLL sits directly in the plugins folder, its
            // sounds get a subfolder named after the plugin instead.
            if (string.Equals(Path.GetFullPath(folder).TrimEnd('\\', '/'),
                Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                folder = Path.Combine(folder, Name);
            Folder = folder;
            // Hits and head hits share one folder, kills and melee kills another.
            string kills = Path.Combine(folder, "KillSounds"), hits = Path.Combine(folder, "HitSounds");
            // Sounds from the older separate folders are moved into the shared ones; the result maps
            // each renamed sound's old name to its new one.
            Dictionary<string, string> heads = Merge(Path.Combine(folder, "HeadHitSounds"), hits, "head");
            // Must run before the slots are built, since each slot lists its folder only once, in
            // its constructor.
            Dictionary<string, string> meleeKills = Merge(Path.Combine(folder, "MeleeKillSounds"), kills, "melee");
            // Choices an older version saved, read before the entries are bound.
            string headHit = Saved(Config, "Sounds", "Head Hit Sound"), meleeKill = Saved(Config, "Sounds", "Melee Kill Sound");
            // Hit is built before HeadHit so HeadHit can copy Hit's current choice below.
            Hit = new SoundSlot(Config, SoundKind.Hit, "Hit Sound", hits, "When you hit a player.");
            HeadHit = new SoundSlot(Config, SoundKind.HeadHit, "Head Hit Sound", hits, "When you hit a head.");
            string file;
            // Example: HeadHitSounds/pop.wav differs from HitSounds/pop.wav, so it is moved as
            // "pop (head).wav" and heads maps "pop" to "pop (head)"; a saved "pop" then selects
            // "pop (head)". Saved values found in neither place are left to the binding.
            if (headHit == "Same as Hit") HeadHit.Choose(Hit.Choice);
            else if (headHit != null && heads.TryGetValue(headHit, out file)) HeadHit.Choose(file);
            Kill = new SoundSlot(Config, SoundKind.Kill, "Kill Sound", kills, "When you kill a player.");
            MeleeKill = new SoundSlot(Config, SoundKind.MeleeKill, "Melee Kill Sound", kills, "When you kill with a melee weapon.");
            if (meleeKill == "Same as Kill") MeleeKill.Choose(Kill.Choice);
            else if (meleeKill != null && meleeKills.TryGetValue(meleeKill, out file)) MeleeKill.Choose(file);
            // The range keeps the value between 0 and 200 percent.
            GunVolume = Config.Bind("Guns", "Gun Sound Volume", 100,
                new ConfigDescription("Shots, reloads, empty clicks and casings, yours and others'. 100 is normal.",
                    new AcceptableValueRange<int>(0, 200)));
            // Each patch set has its own try, so a failure in one leaves the other working.
            Harmony harmony = new Harmony(Guid);
            try { Hooks.Install(harmony); }
            catch (Exception e) { Log.LogError("Couldn't hook the game's hit sounds, so the mod is off. (" + e.Message + ")"); }
            try { GunSounds.Install(harmony); }
            catch (Exception e) { Log.LogError("Couldn't hook the gun sounds, so Gun Sound Volume is off. (" + e.Message + ")"); }
        }

        // The value a config entry had, read out of the orphaned entries without binding it.
        static string Saved(ConfigFile config, string section, string key)
        {
            try
            {
                // The orphaned table holds values the config file had for keys not bound yet; it
                // is reached by reflection, and any failure, including a missing property, is
                // caught and treated as nothing saved.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    .GetValue(config, null) as Dictionary<ConfigDefinition, string>;
                string value;
                return orphans != null && orphans.TryGetValue(new ConfigDefinition(section, key), out value)
                    ? value : null;
            }
            catch (Exception e) { Log.LogWarning("The " + key + " you had was not read: " + e.Message); return null; }
        }

        // Moves an old folder's sounds into the shared folder. Identical files are dropped, a name already
        // taken gets a tagged one, and the returned map gives each renamed sound's new name.
        static Dictionary<string, string> Merge(string from, string to, string tag)
        {
            // Keys ignore case so a saved choice matches whatever case it was stored in.
            Dictionary<string, string> renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // No old folder means nothing to move and an empty map.
            if (!Directory.Exists(from)) return renames;
            try
            {
                Directory.CreateDirectory(to);
                int moved = 0;
                foreach (string sound in Directory.GetFiles(from))
                {
                    // Names are handled without extension because a slot lists each sound by its
                    // bare name.
                    string name = Path.GetFileNameWithoutExtension(sound), extension = Path.GetExtension(sound);
                    string target = Path.Combine(to, Path.GetFileName(sound));
                    // A byte-identical copy already in the shared folder makes the old file
                    // redundant, so it is only deleted.
                    if (File.Exists(target) && SameBytes(sound, target)) { File.Delete(sound); continue; }
                    // A clash counts across all audio extensions: pop.ogg moving next to pop.wav
                    // would otherwise give the slot list two files under one name, and only one of
                    // them could be listed.
                    if (File.Exists(target) || Taken(to, name))
                    {
                        string renamed = name + " (" + tag + ")";
                        // Tries "pop (head)", then "pop (head 2)", "pop (head 3)" and so on until
                        // no audio file has the name.
                        for (int i = 2; Taken(to, renamed); i++) renamed = name + " (" + tag + " " + i + ")";
                        // Keyed by the old bare name, which is what a saved choice holds.
                        renames[name] = renamed;
                        target = Path.Combine(to, renamed + extension);
                    }
                    // Every file in the old folder moves, audio or not; an exception stops the
                    // loop, but files already moved stay moved and their renames are still
                    // returned.
                    File.Move(sound, target);
                    moved++;
                }
                // Only a folder left empty goes.
                if (Directory.GetFileSystemEntries(from).Length == 0) Directory.Delete(from);
                if (moved > 0) Log.LogInfo("Moved " + moved + " sounds from " + from + " into " + to + ", which they share now.");
            }
            catch (Exception e) { Log.LogWarning("The sounds in " + from + " were not all moved into " + to + ": " + e.Message); }
            return renames;
        }

        /// <summary>
        /// True when a .wav, .ogg or .mp3 with this bare name exists in the folder.
        /// </summary>
        static bool Taken(string folder, string name)
        {
            foreach (string extension in new[] { ".wav", ".ogg", ".mp3" })
                if (File.Exists(Path.Combine(folder, name + extension))) return true;
            return false;
        }

        static bool SameBytes(string a, string b)
        {
            FileInfo x = new FileInfo(a), y = new FileInfo(b);
            // Differing lengths settle it without reading either file; equal lengths also keep the
            // index below in range for both arrays.
            if (x.Length != y.Length) return false;
            byte[] xb = File.ReadAllBytes(a), yb = File.ReadAllBytes(b);
            for (int i = 0; i < xb.Length; i++) if (xb[i] != yb[i]) return false;
            return true;
        }
    }

    // One spot's sound: a player can hit a body, hit a head, or kill someone, and each can sound different.
    // The list is the sound files in the slot's folder: copy in a sound of your own and it's there.
    sealed class SoundSlot
    {
        /// <summary>
        /// Names with no file behind them: Load finds no file for either, so Default leaves the
        /// game's own sound and None plays nothing.
        /// </summary>
        const string Default = "Default", None = "None";
        // One persistent object holding every audio source the mod plays through.
        static GameObject _speaker;
        readonly ConfigEntry<string> _choice;
        readonly ConfigEntry<int> _volume;
        /// <summary>
        /// Bare sound name to full file path, filled only for files the slot accepted.
        /// </summary>
        readonly Dictionary<string, string> _files = new Dictionary<string, string>();
        readonly string _name;
        readonly SoundKind _kind;
        AudioSource _source;
        /// <summary>
        /// _louder is an amplified copy of the clip in _louderOf, made for the volume in
        /// _louderVolume.
        /// </summary>
        AudioClip _clip, _louder, _louderOf;
        /// <summary>
        /// Name of the loaded sound, null until a load succeeds; SameSound compares it.
        /// </summary>
        string _sound;
        bool _none;
        /// <summary>
        /// _loadId goes up with each Load, and a completing request whose captured id is older is
        /// discarded; _louderVolume set to 0 forces the next loud play to rebuild the copy.
        /// </summary>
        int _loadId, _louderVolume;
        /// <summary>
        /// Unscaled time before which volume changes don't preview.
        /// </summary>
        float _nextPreview;
        // What a preview plays when no sound is loaded: the game's own.
        AudioClip _gameClip, _gameLayer;

        internal SoundSlot(ConfigFile config, SoundKind kind, string name, string folder, string description)
        {
            _kind = kind;
            _name = name;
            // Default and None come first, so a file named like either is skipped at the duplicate
            // check.
            List<string> names = new List<string> { Default, None };
            try
            {
                Directory.CreateDirectory(folder);
                string[] files = Directory.GetFiles(folder);
                // Sorted ignoring case so the config list is alphabetical whatever order the file
                // system returns.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    // Lowercased so .WAV and .Ogg count as well.
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    string sound = Path.GetFileNameWithoutExtension(file);
                    if (extension != ".wav" && extension != ".ogg" && extension != ".mp3") continue;
                    // The check is exact-case; among same-name files the first in sorted order
                    // wins, so pop.mp3 is listed and pop.ogg is not.
                    if (names.Contains(sound)) continue;
                    names.Add(sound);
                    _files[sound] = file;
                }
            }
            catch (Exception e) { CombatSoundsPlugin.Log.LogWarning("Couldn't read " + folder + ": " + e.Message); }
            // The description shows the folder relative to the game root when it lies under it,
            // otherwise the full path.
            string shown = folder.StartsWith(Paths.GameRootPath, StringComparison.OrdinalIgnoreCase)
                ? folder.Substring(Paths.GameRootPath.Length).TrimStart('\\', '/') : folder;
            // The acceptable list limits the choice to the names gathered above.
            _choice = config.Bind("Sounds", name, Default,
                new ConfigDescription(description + " Default is the game's own. Add your own sounds in " + shown + ".",
                    new AcceptableValueList<string>(names.ToArray())));
            _volume = config.Bind("Sounds", name + " Volume", 100,
                new ConfigDescription("100 is normal, 200 is twice as loud.", new AcceptableValueRange<int>(0, 200)));
            // A new choice reloads and previews once its clip is ready.
            _choice.SettingChanged += delegate { Load(true); };
            _volume.SettingChanged += delegate
            {
                // A dragged slider changes the value often, so previews are spaced out.
                if (Time.unscaledTime < _nextPreview) return;
                // Unscaled time keeps the 0.3 second spacing even when the game's time scale
                // changes.
                _nextPreview = Time.unscaledTime + 0.3f;
                Preview();
            };
            // The first load doesn't preview.
            Load(false);
        }

        // Plays the game's clip through the game's own source, at this slot's volume. Returns false when
        // the volume is unchanged or there is nothing to play, so the game plays it itself.
        internal bool PlayGame(AudioSource audio, AudioClip clip)
        {
            int volume = _volume.Value;
            // Unchanged volume or a missing source or clip lets the game play the sound as usual.
            if (volume == 100 || audio == null || clip == null) return false;
            // Example: 50 plays the clip once at half volume through the game's source and the
            // game's own call is skipped; at 0 nothing plays and true is still returned, so the
            // game's sound is muted.
            if (volume > 0) audio.PlayOneShot(clip, volume / 100f);
            return true;
        }

        void Preview()
        {
            // With a clip loaded the preview is simply the slot's normal play.
            if (_clip != null) { Play(); return; }
            // Nothing loaded: preview the game's own sound, unless None is chosen.
            if (_none) return;
            // The game's clips are looked up once from the loaded Weapon objects and cached; if
            // none is found the search runs again on the next preview.
            if (_gameClip == null)
                foreach (Weapon w in Resources.FindObjectsOfTypeAll<Weapon>())
                {
                    // Melee kill takes its clip only from melee weapons, the other slots only from
                    // other weapons.
                    if (w == null || (_kind == SoundKind.MeleeKill) != (w is MeleeWeapon)) continue;
                    // Head hit layers the body hit clip under the head hit clip, as the game plays
                    // both for a headshot; both kill slots use the death clip.
                    _gameClip = _kind == SoundKind.HeadHit ? w.headHitClip : _kind == SoundKind.Hit ? w.bodyHitClip : w.deathClip;
                    _gameLayer = _kind == SoundKind.HeadHit ? w.bodyHitClip : null;
                    if (_gameClip != null) break;
                }
            AudioClip clip = _gameClip, layer = _gameLayer;
            if (clip == null) return;
            if (_source == null) _source = NewSource();
            // Capped at 1, so a preview of the game's sound above 100 plays at 100, with no
            // amplified copy made.
            float volume = Mathf.Min(_volume.Value / 100f, 1f);
            _source.Stop();
            _source.PlayOneShot(clip, volume);
            if (layer != null) _source.PlayOneShot(layer, volume);
        }

        // True once a sound is loaded, or None is the choice: either way the game's own sound is not played.
        // While loading or after a failed load the game's own plays in the meantime, so only its volume changes then.
        internal bool ReplacesGameSound { get { return _clip != null || _none; } }

        /// <summary>
        /// Unlike ReplacesGameSound this is false for None, which replaces the game's sound without
        /// having one of its own.
        /// </summary>
        internal bool HasSound { get { return _clip != null; } }

        // What the slot is set to, the same name the config file has for it.
        internal string Choice { get { return _choice.Value; } }

        // Sets the slot to one of the names in its list. A name the list doesn't have leaves the slot as it is.
        internal void Choose(string sound)
        {
            // Matches ignoring case and stores the list's own spelling, so "POP" sets "pop", a
            // value the list accepts.
            foreach (string value in ((AcceptableValueList<string>)_choice.Description.AcceptableValues).AcceptableValues)
                if (string.Equals(value, sound, StringComparison.OrdinalIgnoreCase))
                {
                    _choice.Value = value;
                    return;
                }
        }

        // True when both slots have the same sound, so it isn't played twice.
        internal bool SameSound(SoundSlot other) { return other != null && string.Equals(_sound, other._sound, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Does nothing for Default, None, a load still running or a failed load.
        /// </summary>
        internal void Play()
        {
            AudioClip clip = _clip;
            if (clip == null) return;
            if (_source == null) _source = NewSource();
            // Above 100 an amplified copy of the clip plays at full source volume; up to 100 the source's
            // own volume does the scaling.
            int volume = _volume.Value;
            // Example: 150 plays a copy with samples scaled by 1.5 at source volume 1; 60 plays
            // the clip itself at source volume 0.6.
            _source.clip = volume > 100 ? Louder(clip, volume) : clip;
            _source.volume = volume > 100 ? 1f : volume / 100f;
            // Play restarts this slot's source, cutting off its previous sound.
            _source.Play();
        }

        // Stops the sound when another hit sound takes its place, so the two don't overlap.
        internal void Stop() { if (_source != null) _source.Stop(); }

        // A new 2D audio source on the mod's own persistent object, bypassing effects and reverb.
        static AudioSource NewSource()
        {
            if (_speaker == null)
            {
                // Hidden, not saved and kept across scene loads, so the sources on it survive
                // scene changes.
                _speaker = new GameObject("CombatSounds") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_speaker);
            }
            AudioSource source = _speaker.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 2D, so distance from the listener doesn't change the volume; priority 0 is
            // Unity's highest.
            source.spatialBlend = 0f;
            source.priority = 0;
            source.bypassListenerEffects = source.bypassReverbZones = source.bypassEffects = true;
            return source;
        }

        // This slot's amplified copy of the clip, clamped to avoid clipping; kept until the clip or volume changes.
        AudioClip Louder(AudioClip clip, int volume)
        {
            // A cache hit with no copy, after a failed build, gives the original clip.
            if (_louderVolume == volume && _louderOf == clip) return _louder ?? clip;
            // Recorded before building so a failed build isn't retried on every play.
            _louderVolume = volume;
            _louderOf = clip;
            DropLouder();
            try
            {
                // Samples are interleaved per channel: one second of 48 kHz stereo is 96000
                // floats.
                float[] samples = new float[clip.samples * clip.channels];
                // When the data can't be read the original clip plays, and the cache above keeps
                // returning it.
                if (!clip.GetData(samples, 0)) return clip;
                float scale = volume / 100f;
                // Clamped to the valid range: a sample of 0.8 at 150 becomes 1.2, then 1.
                for (int i = 0; i < samples.Length; i++) samples[i] = Mathf.Clamp(samples[i] * scale, -1f, 1f);
                _louder = AudioClip.Create(clip.name + " (louder)", clip.samples, clip.channels, clip.frequency, false);
                _louder.SetData(samples, 0);
                return _louder;
            }
            catch (Exception e) { CombatSoundsPlugin.Log.LogWarning("Couldn't make " + clip.name + " louder, so it plays at 100. (" + e.Message + ")"); DropLouder(); return clip; }
        }

        void DropLouder()
        {
            if (_louder != null) UnityEngine.Object.Destroy(_louder);
            _louder = null;
        }

        // Loads the chosen file asynchronously, keeping the game's own sound until it's ready. Choosing again
        // before that discards the load in flight. A file that can't be decoded is logged and the game's own
        // sound plays.
        void Load(bool preview)
        {
            // The id is captured so the completion can tell whether a newer Load has started.
            int id = ++_loadId;
            string choice = _choice.Value;
            _none = choice == None;
            // The old clip and its louder copy are freed right away, so the game's own sound plays
            // while the new file loads.
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            _clip = null;
            _sound = null;
            DropLouder();
            _louderVolume = 0;
            string file;
            // Default, None, or a name with no file: nothing to load.
            if (!_files.TryGetValue(choice, out file))
            {
                // Previews the game's own sound for Default; for None nothing plays.
                if (preview) Preview();
                return;
            }
            string extension = Path.GetExtension(file).ToLowerInvariant();
            // Anything not .ogg or .mp3 is decoded as WAV.
            AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".mp3" ? AudioType.MPEG : AudioType.WAV;
            // The absolute path becomes a file URI for the request.
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file), type);
            request.SendWebRequest().completed += delegate
            {
                try
                {
                    AudioClip decoded = string.IsNullOrEmpty(request.error)
                        ? DownloadHandlerAudioClip.GetContent(request) : null;
                    // Example: choosing A then B quickly makes A's request finish with id 1 while
                    // _loadId is 2, so A's clip is destroyed instead of kept.
                    if (id != _loadId) { if (decoded != null) UnityEngine.Object.Destroy(decoded); return; }
                    // A clip with no samples counts as a failed load too.
                    if (decoded == null || decoded.samples == 0)
                    {
                        CombatSoundsPlugin.Log.LogWarning("Couldn't load " + Path.GetFileName(file) + " (" + (request.error ?? "not a sound Unity can play") + "), so the game's own " + _name.ToLowerInvariant() + " plays.");
                        return;
                    }
                    // The choice name also names the amplified copy.
                    decoded.name = choice;
                    _clip = decoded;
                    // Set only on success, so SameSound compares sounds that can actually play.
                    _sound = choice;
                    if (preview) Preview();
                }
                catch (Exception e) { CombatSoundsPlugin.Log.LogWarning("Couldn't load " + Path.GetFileName(file) + ": " + e.Message); }
                finally { request.Dispose(); }
            };
        }
    }

    // The game plays a hit's sounds through LocalSound: 0 a headshot's, 1 a body shot's, 2 a death's.
    // The mod's own sounds play from the game's hit and kill counters; LocalSound is intercepted so the
    // game's own sound is skipped where the mod replaces it, or played at the slot's volume otherwise.
    static class Hooks
    {
        // At most one hit sound and one kill sound play per frame.
        static int _frame = -1;
        /// <summary>
        /// The slots that already played this frame; cleared when the frame changes.
        /// </summary>
        static SoundSlot _hit, _kill;

        static bool _errorLogged;

        static void LogOnce(Exception e)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            CombatSoundsPlugin.Log.LogError("Error (further errors are not logged): " + e);
        }

        /// <summary>
        /// The three postfixes run after the game counts a body shot, headshot or kill, and that is
        /// when the mod's own sound plays.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Settings), "IncreaseBodyshotsAmount"),
                postfix: new HarmonyMethod(typeof(Hooks), "HitPostfix"));
            harmony.Patch(AccessTools.Method(typeof(Settings), "IncreaseHeadshotsAmount"),
                postfix: new HarmonyMethod(typeof(Hooks), "HeadHitPostfix"));
            harmony.Patch(AccessTools.Method(typeof(Settings), "IncreaseKillsAmount"),
                postfix: new HarmonyMethod(typeof(Hooks), "KillPostfix"));
            // LocalSound is declared per Weapon subclass, so the hook goes on every declaration in the
            // game's assembly.
            HarmonyMethod sound = new HarmonyMethod(typeof(Hooks), "GameSoundPrefix");
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Weapon).Assembly))
            {
                if (!typeof(Weapon).IsAssignableFrom(type)) continue;
                // DeclaredOnly finds each type's own LocalSound(int), so each declaration is
                // patched once and an inherited one isn't patched again through a subclass.
                MethodInfo method = type.GetMethod("LocalSound",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(int) }, null);
                if (method != null) harmony.Patch(method, prefix: sound);
            }
        }

        static void HitPostfix() { Play(CombatSoundsPlugin.Hit, false); }
        static void HeadHitPostfix() { Play(CombatSoundsPlugin.HeadHit, false); }
        /// <summary>
        /// A melee kill is recognised only if a melee weapon played its death sound earlier in the
        /// same frame.
        /// </summary>
        static void KillPostfix() { Play(_meleeKillFrame == Time.frameCount ? CombatSoundsPlugin.MeleeKill : CombatSoundsPlugin.Kill, true); }

        static void Play(SoundSlot slot, bool kill)
        {
            try
            {
                int frame = Time.frameCount;
                // Example: in frame 500 a hit and a kill each play once; the first call in frame
                // 501 clears both.
                if (frame != _frame) { _frame = frame; _kill = null; _hit = null; }
                if (kill)
                {
                    // A second kill in the same frame plays nothing.
                    if (_kill != null) return;
                    _kill = slot;
                    // A kill whose sound is the same as this frame's hit sound doesn't play it again.
                    if (slot.HasSound && !slot.SameSound(_hit)) slot.Play();
                }
                else
                {
                    // A head hit wins over the body hit that comes with it.
                    if (_hit == slot || _hit == CombatSoundsPlugin.HeadHit) return;
                    // Example: a body hit then a headshot in one frame stops the body sound and
                    // plays the head sound; in the other order the body hit returns above.
                    if (_hit != null) _hit.Stop();
                    _hit = slot;
                    // Also skipped when this frame's kill already played the same sound.
                    if (slot.HasSound && !slot.SameSound(_kill)) slot.Play();
                }
            }
            catch (Exception e) { LogOnce(e); }
        }

        // Skips the game's own hit, head hit or kill sound where the mod replaces it, or plays it at the
        // slot's volume where that differs from 100.
        static bool GameSoundPrefix(Weapon __instance, int __0)
        {
            SoundSlot slot;
            AudioClip clip;
            // __0 is the first argument of LocalSound; returning false skips the game's call.
            switch (__0)
            {
                case 0:
                    slot = CombatSoundsPlugin.HeadHit;
                    // Marks the frame so the body sound that follows is treated as part of the
                    // headshot.
                    _headLayerFrame = Time.frameCount;
                    clip = __instance != null ? __instance.headHitClip : null;
                    break;
                case 1:
                    bool head = _headLayerFrame == Time.frameCount;
                    // Cleared so only one body sound joins each head sound.
                    _headLayerFrame = -1;
                    slot = head ? CombatSoundsPlugin.HeadHit : CombatSoundsPlugin.Hit;
                    clip = __instance != null ? __instance.bodyHitClip : null;
                    break;
                case 2:
                    // A null instance counts as not melee and has no clip.
                    bool melee = __instance is MeleeWeapon;
                    if (melee) _meleeKillFrame = Time.frameCount;
                    slot = melee ? CombatSoundsPlugin.MeleeKill : CombatSoundsPlugin.Kill;
                    clip = __instance != null ? __instance.deathClip : null;
                    break;
                // Other indexes aren't hit or kill sounds, so the game handles them.
                default: return true;
            }
            try
            {
                // The mod's sound plays from the counter postfixes, or None stays silent, so the
                // game's is skipped.
                if (slot.ReplacesGameSound) return false;
                // PlayGame's true means the sound was handled at the slot's volume.
                return !slot.PlayGame(__instance != null ? __instance.audio : null, clip);
            }
            catch (Exception e) { LogOnce(e); return true; }
        }

        // The head sound comes just before the body sound in the same frame, so the head flag still applies.
        static int _headLayerFrame = -1;

        // Set when a melee weapon plays its death sound, so the kill that follows uses the melee kill slot.
        static int _meleeKillFrame = -1;
    }

    // Gun Sound Volume: each weapon's and ejected casing's audio source is scaled once as it's made, and the
    // game's own volume updaters for those sources are followed with the scale applied.
    static class GunSounds
    {
        /// <summary>
        /// Accessors for each updater's "source" field, read for the volume, and its "audio" field,
        /// written by Follow.
        /// </summary>
        static AccessTools.FieldRef<SetEffectVolume, AudioSource> _effectFrom, _effectTo;
        static AccessTools.FieldRef<SetPlayerVolume, AudioSource> _playerFrom, _playerTo;
        // Each scaled audio source, with its unscaled volume. Destroyed ones are pruned.
        static readonly Dictionary<AudioSource, float> Noted = new Dictionary<AudioSource, float>();
        // Swept only once the table has grown, so a sound made isn't made to wait on a sweep of a big table.
        static int _pruneAt = 256;
        // The value as a scale: 100 is the game's own volume unchanged.
        static float Scale { get { return CombatSoundsPlugin.GunVolume.Value / 100f; } }
        /// <summary>
        /// Reused buffer, since the table can't be changed while its keys are enumerated.
        /// </summary>
        static readonly List<AudioSource> Gone = new List<AudioSource>();
        static bool _errorLogged;

        internal static void Install(Harmony harmony)
        {
            _effectFrom = AccessTools.FieldRefAccess<SetEffectVolume, AudioSource>("source");
            _effectTo = AccessTools.FieldRefAccess<SetEffectVolume, AudioSource>("audio");
            _playerFrom = AccessTools.FieldRefAccess<SetPlayerVolume, AudioSource>("source");
            _playerTo = AccessTools.FieldRefAccess<SetPlayerVolume, AudioSource>("audio");
            HarmonyMethod note = new HarmonyMethod(typeof(GunSounds), "GunMadePostfix");
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Weapon).Assembly))
            {
                if (!typeof(Weapon).IsAssignableFrom(type)) continue;
                // Each Weapon type declares its own Awake___UserLogic, so each declaration gets
                // the postfix.
                MethodInfo method = AccessTools.DeclaredMethod(type, "Awake___UserLogic");
                if (method != null) harmony.Patch(method, postfix: note);
            }
            harmony.Patch(AccessTools.Method(typeof(EjectedCaseScript), "Awake"),
                postfix: new HarmonyMethod(typeof(GunSounds), "CasingMadePostfix"));
            // The game's volume updaters would overwrite the scaled volume, so they are followed instead.
            harmony.Patch(AccessTools.Method(typeof(SetEffectVolume), "Update"),
                prefix: new HarmonyMethod(typeof(GunSounds), "EffectVolumePrefix"));
            harmony.Patch(AccessTools.Method(typeof(SetPlayerVolume), "Update"),
                prefix: new HarmonyMethod(typeof(GunSounds), "PlayerVolumePrefix"));
            // A new gun volume rescales every noted source at once.
            CombatSoundsPlugin.GunVolume.SettingChanged += delegate { ApplyAll(); };
        }

        static void GunMadePostfix(Weapon __instance)
        {
            try { if (__instance != null) Note(__instance.audio); }
            catch (Exception e) { LogOnce(e); }
        }

        static void CasingMadePostfix(EjectedCaseScript __instance)
        {
            try { if (__instance != null) Note(__instance.GetComponent<AudioSource>()); }
            catch (Exception e) { LogOnce(e); }
        }

        static void Note(AudioSource source)
        {
            // Noting a source twice would store its scaled volume as unscaled and scale it again.
            if (source == null || Noted.ContainsKey(source)) return;
            // Example: at 256 entries a prune leaving 200 moves the next sweep to 400; leaving 100
            // keeps it at 256.
            if (Noted.Count >= _pruneAt) { Prune(); _pruneAt = Mathf.Max(256, Noted.Count * 2); }
            float volume = source.volume;
            // The unscaled volume is stored before the source is scaled, so any later scale works
            // from it.
            Noted[source] = volume;
            source.volume = volume * Scale;
        }

        // Drops destroyed audio sources from the table. Also run on each scene load.
        internal static void Prune()
        {
            // A destroyed source compares equal to null under Unity's rules while still being a
            // key in the table.
            foreach (AudioSource source in Noted.Keys) if (source == null) Gone.Add(source);
            foreach (AudioSource source in Gone) Noted.Remove(source);
            Gone.Clear();
        }

        // The slider moved: every noted audio source is rescaled from its unscaled volume.
        static void ApplyAll()
        {
            try
            {
                Prune();
                float scale = Scale;
                // Every key is alive here, having just been pruned.
                foreach (KeyValuePair<AudioSource, float> pair in Noted) pair.Key.volume = pair.Value * scale;
            }
            catch (Exception e) { LogOnce(e); }
        }

        static bool EffectVolumePrefix(SetEffectVolume __instance) { return Follow(_effectTo(__instance), _effectFrom(__instance)); }
        static bool PlayerVolumePrefix(SetPlayerVolume __instance) { return Follow(_playerTo(__instance), _playerFrom(__instance)); }

        static bool Follow(AudioSource to, AudioSource from)
        {
            if (to == null || from == null || !Noted.ContainsKey(to)) return true;
            // The game's target volume is stored as the new unscaled volume, so a later ApplyAll
            // scales it.
            Noted[to] = from.volume;
            // Example: the game's volume 0.8 with Gun Sound Volume 50 gives 0.4.
            float volume = from.volume * Scale;
            // Where the volume's already there nothing is written.
            if (to.volume != volume) to.volume = volume;
            // Returning false skips the game's Update, which would otherwise overwrite the scaled
            // volume.
            return false;
        }

        static void LogOnce(Exception e)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            CombatSoundsPlugin.Log.LogError("Gun sound volume error (further errors are not logged): " + e);
        }
    }
}

// Stand-in for the game's own classes (assembly Assembly-CSharp), which can't be had here: only the
// fields and methods that the plug-in names. The methods it patches are kept from inlining so that
// the JIT can't bypass a patch.
using System.Runtime.CompilerServices;
using UnityEngine;

// The volume updaters' fields are set as the scene is loaded, here by the host.
#pragma warning disable CS0649

public class Settings : MonoBehaviour
{
    public int bodyshots, headshots, kills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseBodyshotsAmount() { bodyshots++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseHeadshotsAmount() { headshots++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseKillsAmount() { kills++; }
}

public class Weapon : MonoBehaviour
{
    public AudioClip headHitClip, bodyHitClip, deathClip;
    public AudioSource audio;

    void Awake() { Awake___UserLogic(); }

    // 0 a head hit, 1 a body hit, 2 a death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LocalSound(int index) { audio.PlayOneShot(index == 0 ? headHitClip : index == 1 ? bodyHitClip : deathClip); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake___UserLogic() { audio = GetComponent<AudioSource>(); }
}

public class MeleeWeapon : Weapon
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void LocalSound(int index) { audio.PlayOneShot(index == 0 ? headHitClip : index == 1 ? bodyHitClip : deathClip); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake___UserLogic() { audio = GetComponent<AudioSource>(); }
}

// Keeps audio at the game's effect volume, which source holds.
public class SetEffectVolume : MonoBehaviour
{
    AudioSource source, audio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { audio.volume = source.volume; }
}

// Keeps audio at the game's player volume, which source holds.
public class SetPlayerVolume : MonoBehaviour
{
    AudioSource source, audio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { audio.volume = source.volume; }
}

// A spent casing thrown from a gun; its object has an AudioSource.
public class EjectedCaseScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}

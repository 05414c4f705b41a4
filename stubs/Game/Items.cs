// Stand-in for the game's items (Assembly-CSharp): item records and prefab references, item behaviours, the
// drone, the three staffs, the Sound helper, and two interactables (info prompt, cosmetic machine).
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public class Item : ScriptableObject {
    public PrefabRef prefab;
    public static Item Create(string itemName, GameObject prefab, string resourcePath) {
        var item = CreateInstance<Item>();
        item.name = itemName; item.prefab = new PrefabRef(prefab, resourcePath);
        return item;
    }
}

public class PrefabRef {
    public GameObject Prefab { get; }
    public string ResourcePath { get; }
    public string PrefabName { get { return Prefab ? Prefab.name : null; } }
    public PrefabRef(GameObject prefab, string resourcePath) { Prefab = prefab; ResourcePath = resourcePath; }
    public bool IsValid() { return Prefab; }
}

public class ItemAttributes : MonoBehaviour {}
public class ItemEquippable : MonoBehaviour {}
public class ItemToggle : MonoBehaviour {}
public class ItemMelee : MonoBehaviour {}
public class ItemBattery : MonoBehaviour {}
public class MapCustom : MonoBehaviour { public bool autoAdd = true; }

public class ItemDrone : MonoBehaviour {
    public ParticleSystem teleportParticles;
    // Draws the teleport flash at the destination.
    public void TeleportEffectRPC(Vector3 from, Vector3 to, PhotonMessageInfo info) {
        if (!teleportParticles) return;
        teleportParticles.transform.position = to;
        teleportParticles.Play(true);
    }
}

// The staffs share their charge effects, sounds and projectile; held by a local player, Interact fires.
public abstract class ItemStaff : MonoBehaviour {
    public PrefabRef projectilePrefab;
    public ParticleSystem chargeParticles, loadedParticles;
    public Sound soundChargeStart = new Sound(), soundChargeFull = new Sound(), soundChargeLoop = new Sound(), soundLoadedLoop = new Sound(), soundLoadedLowLoop = new Sound();
    private void Update() {
        var grab = GetComponent<PhysGrabObject>();
        if (!grab || !grab.grabbedLocal || !InputManager.instance || !InputManager.instance.KeyDown(InputKey.Interact)) return;
        if (projectilePrefab == null || !projectilePrefab.IsValid() || !grab.grabbed) return;
        var holder = grab.lastPlayerGrabbing;
        var camera = holder && holder.physGrabber ? holder.physGrabber.playerCamera : null;
        Vector3 direction = camera ? camera.transform.forward : transform.forward;
        var spawned = Object.Instantiate(projectilePrefab.Prefab, transform.position + direction * 0.5f, Quaternion.LookRotation(direction));
        spawned.SetActive(true);
        var view = spawned.GetComponent<PhotonView>();
        if (view && SemiFunc.IsMultiplayer()) view.ViewID = PhotonNetwork.AllocateViewID();
        var projectile = spawned.GetComponent<SlowProjectile>();
        projectile.playerCausingHurt = holder;
        if (this is ItemStaffVoid staff) projectile.prefabToInstantiateOnHit = staff.onHitPrefab;
        projectile.SetSpawner(gameObject);
        projectile.Launch(direction);
        soundChargeFull.Play(transform.position);
    }
}
public class ItemStaffTorque : ItemStaff {}
public class ItemStaffZeroGravity : ItemStaff {}
public class ItemStaffVoid : ItemStaff {
    public PrefabRef onHitPrefab;
    public ParticleSystem activeParticles;
}

[Serializable]
public class Sound {
    public AudioClip[] Sounds;
    public AudioSource Source;
    public float Volume = 0.5f, Pitch = 1f, SpatialBlend = 1f, Doppler = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f, FalloffDistance = 15f;
    private float loopFade;
    public static void CopySound(Sound from, Sound to) {
        to.Sounds = from.Sounds; to.Source = from.Source; to.Volume = from.Volume; to.Pitch = from.Pitch; to.SpatialBlend = from.SpatialBlend;
        to.Doppler = from.Doppler; to.OffscreenVolume = from.OffscreenVolume; to.OffscreenFalloff = from.OffscreenFalloff; to.FalloffDistance = from.FalloffDistance;
    }
    private AudioClip PickClip() { return Sounds == null || Sounds.Length == 0 ? null : Sounds[UnityEngine.Random.Range(0, Sounds.Length)]; }
    private void Apply(AudioSource source, float volume, float pitch, float falloff) {
        source.volume = volume; source.pitch = pitch; source.spatialBlend = SpatialBlend; source.dopplerLevel = Doppler; source.maxDistance = FalloffDistance * falloff;
    }
    // One shot at a point, on Source or on a temporary copy of the default audio object. Behind the camera
    // the offscreen volume and falloff apply.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) {
        var clip = PickClip(); if (!clip) return null;
        var source = Source;
        if (!source) {
            if (!AudioManager.instance || !AudioManager.instance.AudioDefault) return null;
            var temporary = Object.Instantiate(AudioManager.instance.AudioDefault, position, Quaternion.identity);
            source = temporary.GetComponent<AudioSource>();
            Object.Destroy(temporary, clip.length / Mathf.Max(0.01f, Pitch) + 0.1f);
        }
        var camera = Camera.main;
        bool offscreen = SpatialBlend > 0 && camera && Vector3.Dot(camera.transform.forward, position - camera.transform.position) < 0;
        float volume = Volume * volumeMultiplier * (offscreen ? OffscreenVolume * offscreenVolumeMultiplier : 1f);
        Apply(source, volume, Pitch, falloffMultiplier * (offscreen ? OffscreenFalloff * offscreenFalloffMultiplier : 1f));
        source.clip = clip; source.loop = false; source.Play();
        return source;
    }
    // Keeps a loop going on Source while playing, fading in and out at the given speeds per second.
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f, float volumeMultiplier = 1f) {
        if (!Source) return;
        if (playing) {
            if (!Source.isPlaying || !Source.loop) {
                var clip = PickClip(); if (!clip) return;
                Source.clip = clip; Source.loop = true; loopFade = 0f; Source.Play();
            }
            loopFade = Mathf.Min(1f, loopFade + fadeInSpeed * Time.deltaTime);
        } else {
            if (!Source.isPlaying || !Source.loop) return;
            loopFade -= fadeOutSpeed * Time.deltaTime;
            if (loopFade <= 0f) { loopFade = 0f; Source.Stop(); return; }
        }
        Apply(Source, Volume * volumeMultiplier * loopFade, Pitch * pitchMultiplier, 1f);
    }
}

// Shows its prompt while the local player stands within 2 units; the prompt stays up 0.25 s after.
public class InfoTextTrigger : MonoBehaviour {
    public string infoText = "[interact] to use";
    private bool active;
    private string infoTextLocalized;
    private float timer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate() {
        active = true; timer = 0.25f;
        string key = InputManager.instance ? InputManager.instance.KeyName(InputKey.Interact) : "interact";
        infoTextLocalized = (infoText ?? "").Replace("[interact]", "[" + key + "]");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() {
        if (active && (timer -= Time.deltaTime) <= 0) { active = false; infoTextLocalized = null; }
        var player = PlayerAvatar.instance;
        if (player && !player.deadSet && Vector3.Distance(player.transform.position, transform.position) <= 2f) Activate();
    }
}

public class CosmeticShopMachine : MonoBehaviour {
    public int uses;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact() { uses++; Debug.Log("Cosmetic machine used (" + uses + ")."); }
}

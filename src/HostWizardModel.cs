/*
 * Models the local wizard features: charge pulses, charge audio, input handling,
 * interaction-prompt gating, Photon access through reflection, and Harmony patches on staff
 * projectiles. GuestChargePulse, InteractionFireGate and WizardInput are step objects. The caller
 * feeds them flags, frame numbers and times; WizardInput turns these into Switch, TickCharge and
 * Reserve calls on a WizardRules object. The prompt and shop patches report events to
 * Plugin.Current. PhysicalStaffDamage tags a staff projectile's hurt colliders so their enemy
 * damage is swapped in for one EnemyHurt call. VoidCasterProtection splices calls into game code
 * so a void caster is neither hurt nor pulled by their own field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HostGreatWizard;

/// <summary>
/// Step returns true when a pulse is due: on the first step once the carrier is ready, on the step
/// the charge becomes full, and then whenever at least 1 time unit has passed. Trace: an unfull
/// charge pulses at now=5 (next=6) and is quiet at 5.5. It becomes full at 5.7 and pulses again
/// (next=6.7). It is quiet at 6.0 and pulses at 6.7.
/// </summary>
internal sealed class GuestChargePulse
{
    private bool active;
    private bool ready;
    private double next;
    internal void Reset() { active = ready = false; next = 0d; }
    internal bool Step(bool charging, bool full, bool carrierReady, double now) {
        // Ending the charge clears all state, so the next charge pulses at once.
        if (!charging) { Reset(); return false; }
        // State is left untouched here, so the opening pulse waits until the carrier is ready.
        if (!carrierReady) return false;
        // Falling below full re-arms the pulse that fires on reaching full.
        if (!full) ready = false;
        if (!active || (full && !ready || now >= next)) { active = true; ready = full; next = now + 1d; return true; }
        return false;
    }
}
/// <summary>
/// Within compares against Radius squared (100), so callers can pass squared distances without a
/// square root: 100 is inside and 100.1 is outside.
/// </summary>
internal static class HolyRules {
    internal const double Radius = 10d;
    internal const float Duration = 3f;
    internal const float FlashInterval = .15f;
    internal const int FlashesPerPulse = 12;
    /// <summary>
    /// NaN and negative values count as outside.
    /// </summary>
    internal static bool Within(double squaredDistance) { return !double.IsNaN(squaredDistance) && squaredDistance >= 0d && squaredDistance <= Radius * Radius; }
}

/// <summary>
/// Builds non-spatial local copies of template sounds under one root object. The constructor plays
/// slot 0 once. Tick reads slots 1 to 4, so templates needs at least five entries. Null or empty
/// templates leave null slots, and the ?. calls skip them.
/// </summary>
internal sealed class HostChargeAudio : IDisposable {
    private readonly GameObject root;
    private readonly Sound[] sounds;
    private bool ready, lowLoaded, disposed;

    internal HostChargeAudio(Sound[] templates) {
        root = new GameObject("HostGreatWizard Local Staff Audio");
        sounds = new Sound[templates.Length];
        // If any step fails, the objects already created are destroyed before the exception is
        // rethrown.
        try {
            for (int i = 0; i < templates.Length; i++) {
                Sound template = templates[i];
                if (template == null || template.Sounds == null || template.Sounds.Length == 0) continue;
                GameObject child = new GameObject("Staff Sound " + i);
                child.transform.SetParent(root.transform, false);
                AudioSource source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                AudioSource template3D = template.Source;
                // When the template has no source, the AudioManager default source is used only to
                // copy its mixer group.
                if (!template3D && AudioManager.instance && AudioManager.instance.AudioDefault)
                    template3D = AudioManager.instance.AudioDefault.GetComponent<AudioSource>();
                if (template3D) source.outputAudioMixerGroup = template3D.outputAudioMixerGroup;
                Sound copy = new Sound();
                Sound.CopySound(template, copy);
                copy.Source = source;
                // Zero spatial blend and full offscreen volume make position irrelevant, so
                // Vector3.zero is passed to Play.
                copy.SpatialBlend = 0f;
                copy.Doppler = 0f;
                copy.OffscreenVolume = copy.OffscreenFalloff = 1f;
                sounds[i] = copy;
            }
            sounds[0]?.Play(Vector3.zero, 1f, 1f, 1f, 1f);
        } catch { Dispose(); throw; }
    }

    /// <summary>
    /// lowLoaded becomes true once the charge is full and the player is not looking up, and it
    /// resets when full drops. Trace: looking up while not full plays loop 2. Reaching full while
    /// still looking up plays slot 1 once, with loops 2 and 3. Looking down switches to loop 4
    /// only.
    /// </summary>
    internal void Tick(bool full, bool lookingUp) {
        if (disposed) return;
        // ready holds the previous tick's full value, so slot 1 plays only on the rising edge.
        if (full && !ready) sounds[1]?.Play(Vector3.zero, 1f, 1f, 1f, 1f);
        if (!full) lowLoaded = false;
        else if (!lookingUp) lowLoaded = true;
        ready = full;
        bool lowActive = lookingUp && !lowLoaded;
        sounds[2]?.PlayLoop(lowActive, 2f, 1f, 1f, 1f);
        sounds[3]?.PlayLoop(full && !lowLoaded, 2f, 1f, 1f, 1f);
        sounds[4]?.PlayLoop(full && lowLoaded, 2f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Safe to call repeatedly. Deactivating the root silences the children now, because Unity
    /// defers Destroy to the end of the frame.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        foreach (Sound sound in sounds) if (sound != null && sound.Source) sound.Source.Stop();
        if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
    }
}

/// <summary>
/// Blocks for the frame after the observed one and for 0.15 scaled seconds. Example: observed at
/// frame 100, time 10.0. Frame 101 is blocked by the frame rule. Frame 105 at 10.1 is blocked by
/// time. Frame 105 at 10.2 is open.
/// </summary>
internal sealed class InteractionFireGate {
    private int lastObservedFrame = int.MinValue;
    private float blockedUntil = float.NegativeInfinity;
    internal const float PromptGraceSeconds = .15f;
    internal static bool IsInteractionPrompt(string rawText, string localizedText) {
        return HasInteractTag(rawText) || HasInteractTag(localizedText);
    }
    /// <summary>
    /// Case-insensitive search for the literal tag; null text counts as no tag.
    /// </summary>
    private static bool HasInteractTag(string text) {
        return text != null && text.IndexOf("[interact]", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    internal void Observe(int frame, float scaledTime) { lastObservedFrame = frame; blockedUntil = scaledTime + PromptGraceSeconds; }
    /// <summary>
    /// The long subtraction keeps the int.MinValue start from overflowing, so nothing is blocked
    /// before the first Observe.
    /// </summary>
    internal bool IsBlocked(int frame, float scaledTime) { return (long)frame - lastObservedFrame <= 1L || scaledTime <= blockedUntil; }
}

/// <summary>
/// ___active and ___infoTextLocalized are private trigger fields injected by Harmony. Only active
/// triggers are reported.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InfoTextTrigger), "Activate")]
internal static class InteractionPromptActivatePatch {
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(InfoTextTrigger __instance, bool ___active, string ___infoTextLocalized) {
        if (___active && Plugin.Current) Plugin.Current.ObserveInteractionPrompt(__instance.infoText, ___infoTextLocalized);
    }
}
[HarmonyLib.HarmonyPatch(typeof(InfoTextTrigger), "Update")]
internal static class InteractionPromptUpdatePatch {
    /// <summary>
    /// Reporting both before and after Update passes the prompt text to Plugin.Current on each side
    /// of the trigger's own update.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(InfoTextTrigger __instance, bool ___active, string ___infoTextLocalized) {
        if (___active && Plugin.Current) Plugin.Current.ObserveInteractionPrompt(__instance.infoText, ___infoTextLocalized);
    }
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(InfoTextTrigger __instance, bool ___active, string ___infoTextLocalized) {
        if (___active && Plugin.Current) Plugin.Current.ObserveInteractionPrompt(__instance.infoText, ___infoTextLocalized);
    }
}
[HarmonyLib.HarmonyPatch(typeof(CosmeticShopMachine), "Interact")]
internal static class LocalGachaInteractionPatch {
    /// <summary>
    /// Reports every local shop interaction before the game handles it.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix() { if (Plugin.Current) Plugin.Current.ObserveLocalInteraction(); }
}

/// <summary>
/// Advances the grabber's private revision counter by reflection and reads it back. It throws when
/// the grabber is missing or not local, when either member is absent, or when the result is not
/// positive.
/// </summary>
internal static class NativeGrabRevision {
    private static readonly MethodInfo NextMethod = HarmonyLib.AccessTools.Method(typeof(PhysGrabber), "GrabRevisionNext");
    private static readonly FieldInfo Revision = HarmonyLib.AccessTools.Field(typeof(PhysGrabber), "grabRevision");
    internal static int Next(PhysGrabber grabber) {
        if (!grabber || !grabber.isLocal || NextMethod == null || Revision == null) throw new InvalidOperationException("Native owner grab revision API is unavailable.");
        NextMethod.Invoke(grabber, null);
        int revision = (int)Revision.GetValue(grabber);
        if (revision <= 0) throw new InvalidOperationException("Native grab revision must be positive.");
        return revision;
    }
}
/// <summary>
/// Resolves Photon types by assembly-qualified name with throwOnError set. A missing assembly or
/// RPC overload therefore fails at construction rather than at call time.
/// </summary>
internal sealed class NativeNetwork {
    private readonly Type viewType;
    private readonly PropertyInfo viewId, inRoom, room, playerList, actorNumber;
    private readonly MethodInfo rpc, destroy;
    private readonly object all, others;
    internal NativeNetwork() {
        viewType = Type.GetType("Photon.Pun.PhotonView, PhotonUnityNetworking", true);
        var networkType = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking", true);
        viewId = viewType.GetProperty("ViewID");
        inRoom = networkType.GetProperty("InRoom", BindingFlags.Public | BindingFlags.Static);
        room = networkType.GetProperty("CurrentRoom", BindingFlags.Public | BindingFlags.Static);
        playerList = networkType.GetProperty("PlayerList", BindingFlags.Public | BindingFlags.Static);
        // Reads ActorNumber from the element type of the PlayerList array. A null playerList
        // leaves this null, which the check below rejects.
        actorNumber = playerList?.PropertyType.GetElementType()?.GetProperty("ActorNumber");
        // Single requires exactly one RPC(string, RpcTarget, object[]) overload.
        rpc = viewType.GetMethods().Single(method => method.Name == "RPC" && method.GetParameters().Length == 3 && method.GetParameters()[0].ParameterType == typeof(string) && method.GetParameters()[1].ParameterType.FullName == "Photon.Pun.RpcTarget" && method.GetParameters()[2].ParameterType == typeof(object[]));
        Type target = rpc.GetParameters()[1].ParameterType;
        // RpcTarget values come from the parameter type itself, so no compile-time Photon
        // reference is needed.
        all = Enum.Parse(target, "All"); others = Enum.Parse(target, "Others");
        destroy = networkType.GetMethod("Destroy", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(GameObject) }, null);
        if (viewId == null || inRoom == null || destroy == null || room == null || actorNumber == null)
            throw new MissingMemberException("Photon RPC/destroy/roster API is unavailable.");
    }
    internal bool InRoom { get => (bool)inRoom.GetValue(null); }
    internal object Room { get => room.GetValue(null); }
    /// <summary>
    /// Returns the actor numbers sorted and joined, so the string does not depend on list order.
    /// For actors 3, 1 and 2 it gives "1,2,3" with count 3.
    /// </summary>
    internal string Roster(out int count) {
        Array players = (Array)playerList.GetValue(null);
        count = players.Length;
        return string.Join(",", players.Cast<object>().Select(p => (int)actorNumber.GetValue(p)).OrderBy(id => id));
    }
    internal int ViewId(GameObject target) {
        Component view = target.GetComponent(viewType);
        // 0 means no PhotonView; the callers treat any value of 0 or less as not networked.
        return view ? (int)viewId.GetValue(view) : 0;
    }
    internal void Rpc(GameObject target, string methodName, bool othersOnly, params object[] arguments) {
        if (!target) throw new ArgumentNullException(nameof(target));
        // In multiplayer, the target needs a view, a positive id and an open room, otherwise it
        // throws. Offline, othersOnly has no recipients, so nothing runs.
        if (SemiFunc.IsMultiplayer()) {
            var view = target.GetComponent(viewType);
            if (!view || ViewId(target) <= 0 || !InRoom) throw new InvalidOperationException("RPC target is not network-ready: " + methodName);
            rpc.Invoke(view, new[] { methodName, othersOnly ? others : all, arguments });
        } else {
            if (othersOnly) return;
            foreach (var behaviour in target.GetComponents<MonoBehaviour>()) {
                if (!behaviour) continue;
                // Matches by name and by argument count plus a trailing PhotonMessageInfo.
                // SingleOrDefault throws if one behaviour has several such overloads.
                var method = behaviour.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .SingleOrDefault(candidate => candidate.Name == methodName && candidate.GetParameters().Length == arguments.Length + 1 && candidate.GetParameters().Last().ParameterType.FullName == "Photon.Pun.PhotonMessageInfo");
                if (method == null) continue;
                object[] call = new object[arguments.Length + 1];
                Array.Copy(arguments, call, arguments.Length);
                // The trailing message-info argument is a default-constructed instance.
                call[arguments.Length] = Activator.CreateInstance(method.GetParameters().Last().ParameterType);
                method.Invoke(behaviour, call);
                return;
            }
            // Reached only when no component on the target has a matching method.
            throw new MissingMethodException("Vanilla single-player RPC method not found: " + methodName);
        }
    }
    internal void Destroy(GameObject target) {
        if (!target) return;
        // A networked destroy is used only in a room with a positive view id; otherwise the object
        // is destroyed locally.
        if (InRoom && ViewId(target) > 0) destroy.Invoke(null, new object[] { target });
        else UnityEngine.Object.Destroy(target);
    }
}

/// <summary>
/// One ledger is shared by a projectile's direct and area colliders, so each enemy takes staff
/// damage once per shot.
/// </summary>
internal sealed class WizardStaffHitLedger {
    internal readonly HashSet<Enemy> HitEnemies = new HashSet<Enemy>();
}
internal sealed class WizardStaffHitSource : MonoBehaviour { internal WizardStaffHitLedger Ledger; }
internal static class PhysicalStaffDamage {
    internal const int Damage = 80;
    /// <summary>
    /// A missing field throws when the type initialises, not at the first hit.
    /// </summary>
    private static readonly FieldInfo LastHolder = HarmonyLib.AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing")
        ?? throw new MissingFieldException("PhysGrabObject.lastPlayerGrabbing");
    private static readonly FieldInfo HasHealth = HarmonyLib.AccessTools.Field(typeof(Enemy), "HasHealth")
        ?? throw new MissingFieldException("Enemy.HasHealth");
    [HarmonyLib.HarmonyPatch(typeof(SlowProjectile), "SetSpawner")]
    private static class StaffShot {
        /// <summary>
        /// __0 is the spawner passed to SetSpawner.
        /// </summary>
        private static void Postfix(SlowProjectile __instance, GameObject __0) {
            Track(__instance, __0, Plugin.Current && Plugin.Current.PhysicalStaffPowerEnabled);
        }
    }
    /// <summary>
    /// Tags only shots from the three staff types, on the host or in single player, held locally
    /// and last grabbed by the local player. An existing ledger on either collider is reused, so
    /// both colliders share one.
    /// </summary>
    internal static void Track(SlowProjectile projectile, GameObject spawner, bool empowered) {
        if (!empowered || !SemiFunc.IsMasterClientOrSingleplayer() || !projectile || !spawner) return;
        if (!spawner.GetComponent<ItemStaffTorque>() && !spawner.GetComponent<ItemStaffZeroGravity>() && !spawner.GetComponent<ItemStaffVoid>()) return;
        PhysGrabObject item = spawner.GetComponent<PhysGrabObject>();
        if (!item || !item.grabbedLocal || !PlayerAvatar.instance || LastHolder.GetValue(item) as PlayerAvatar != PlayerAvatar.instance) return;
        HurtCollider projectileHurt = projectile.hurtCollider ? projectile.hurtCollider.GetComponent<HurtCollider>() : null;
        HurtCollider aoeHurt = projectile.areaOfEffectHurtCollider;
        WizardStaffHitSource source = projectileHurt ? projectileHurt.GetComponent<WizardStaffHitSource>() : null;
        if (!source && aoeHurt) source = aoeHurt.GetComponent<WizardStaffHitSource>();
        WizardStaffHitLedger ledger = source && source.Ledger != null ? source.Ledger : new WizardStaffHitLedger();
        Tag(projectileHurt, ledger); Tag(aoeHurt, ledger);
    }
    private static void Tag(HurtCollider hurt, WizardStaffHitLedger ledger) {
        if (!hurt) return;
        WizardStaffHitSource source = hurt.GetComponent<WizardStaffHitSource>();
        if (!source) source = hurt.gameObject.AddComponent<WizardStaffHitSource>();
        source.Ledger = ledger;
    }
    [HarmonyLib.HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    private static class EnemyImpact {
        /// <summary>
        /// BeginEnemyHit changes the collider's damage before EnemyHurt runs. The finalizer
        /// restores it even if EnemyHurt throws, and it returns the exception unchanged.
        /// </summary>
        private static void Prefix(HurtCollider __instance, Enemy __0, out DamageState __state) {
            __state = BeginEnemyHit(__instance, __0);
        }
        private static Exception Finalizer(HurtCollider __instance, DamageState __state, Exception __exception) {
            Restore(__instance, __state);
            return __exception;
        }
    }
    internal struct DamageState { internal bool Active; internal int Damage; internal bool Kill; }
    internal static DamageState BeginEnemyHit(HurtCollider hurt, Enemy enemy) {
        // A default state has Active false, so Restore leaves the collider alone.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !hurt || !enemy || !(bool)HasHealth.GetValue(enemy) || !hurt.enemyLogic || enemy == hurt.enemyHost || hurt.deathPit) return default;
        WizardStaffHitSource source = hurt.GetComponent<WizardStaffHitSource>();
        if (!source || source.Ledger == null) return default;
        DamageState state = new DamageState { Active = true, Damage = hurt.enemyDamage, Kill = hurt.enemyKill };
        // The kill flag is switched off, so a tagged hit deals only the substituted damage.
        hurt.enemyKill = false;
        // The first hit on an enemy deals 80 and later hits deal 0. If both the direct and area
        // colliders hit enemy A, it takes 80 then 0; enemy B, hit only by the area, takes 80.
        hurt.enemyDamage = source.Ledger.HitEnemies.Add(enemy) ? Damage : 0;
        return state;
    }
    internal static void Restore(HurtCollider hurt, DamageState state) {
        if (!state.Active || !hurt) return;
        hurt.enemyDamage = state.Damage;
        hurt.enemyKill = state.Kill;
    }
}
internal static class SpellMuzzle {
    /// <summary>
    /// Pushes the origin along the aim: by 0.6 when crouched, 0.12 otherwise. Origin (0,1,0) with
    /// forward (0,0,1) while crouched gives (0,1,0.6).
    /// </summary>
    internal static Vector3 ForwardOffset(bool crouched, Vector3 origin, Vector3 aimForward) {
        return origin + aimForward * (crouched ? .6f : .12f);
    }
    /// <summary>
    /// Crouched casts use the head. Otherwise the hand must exist, be finite and lie within 3 units
    /// of the head (9 is 3 squared). On failure the result is false, and origin holds the head or
    /// the rejected hand position.
    /// </summary>
    internal static bool TryPosition(bool crouched, Vector3 head, Transform hand, out Vector3 origin) {
        origin = head; if (!Finite(head)) return false;
        if (crouched) return true;
        if (!hand) return false;
        origin = hand.position; return Finite(origin) && (origin - head).sqrMagnitude <= 9f;
    }
    private static bool Finite(Vector3 vector) {
        return !(float.IsNaN(vector.x) || float.IsInfinity(vector.x) || float.IsNaN(vector.y) || float.IsInfinity(vector.y) || float.IsNaN(vector.z) || float.IsInfinity(vector.z));
    }
}
internal sealed class WizardVoidOwner : MonoBehaviour { internal PlayerAvatar Caster; }
internal static class VoidCasterProtection {
    /// <summary>
    /// Returns spawned unchanged, so the spliced call leaves the stack as the instantiate left it.
    /// Inactive children are tagged too.
    /// </summary>
    internal static GameObject TrackSpawn(GameObject spawned, SlowProjectile projectile) {
        var owner = projectile.GetComponent<WizardVoidOwner>();
        if (!spawned || !owner || !owner.Caster) return spawned;
        foreach (var field in spawned.GetComponentsInChildren<SlowWalkerAttack>(true))
            field.gameObject.AddComponent<WizardVoidOwner>().Caster = owner.Caster;
        foreach (var inflictor in spawned.GetComponentsInChildren<HurtCollider>(true))
            if (!inflictor.ignorePlayers.Contains(owner.Caster)) inflictor.ignorePlayers.Add(owner.Caster);
        return spawned;
    }
    /// <summary>
    /// Returns a filtered copy, leaving the caller's list untouched; without a tagged caster, the
    /// original list is returned.
    /// </summary>
    internal static List<PlayerAvatar> FilterPlayers(List<PlayerAvatar> players, SlowWalkerAttack field) {
        var owner = field.GetComponent<WizardVoidOwner>();
        if (!owner || !owner.Caster) return players;
        var filtered = new List<PlayerAvatar>(players);
        filtered.RemoveAll(p => p == owner.Caster);
        return filtered;
    }
    [HarmonyLib.HarmonyPatch]
    private static class SpawnPatch {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return HarmonyLib.AccessTools.Method(typeof(SlowProjectile), "ExplosionRPC");
            yield return HarmonyLib.AccessTools.Method(typeof(SlowProjectile), "DestroyLogic");
        }
        /// <summary>
        /// After each matching instantiate call, the projectile is pushed as the second argument
        /// and TrackSpawn consumes and returns the new object. Harmony runs this per target method,
        /// so each method needs at least two matching calls or patching throws.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions) {
            int matches = 0;
            foreach (var instruction in instructions) {
                yield return instruction;
                if (!(instruction.operand is MethodInfo method) || method.Name != nameof(UnityEngine.Object.Instantiate) ||
                    method.ReturnType != typeof(GameObject) ||
                    method.DeclaringType != typeof(UnityEngine.Object) && method.DeclaringType.FullName != "Photon.Pun.PhotonNetwork") continue;
                matches++;
                yield return new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0);
                yield return new HarmonyLib.CodeInstruction(OpCodes.Call,
                    HarmonyLib.AccessTools.Method(typeof(VoidCasterProtection), nameof(TrackSpawn)));
            }
            if (matches < 2) throw new InvalidOperationException("VOID native impact spawn hooks changed.");
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(SlowWalkerAttack), "SuckInListPlayerUpdate")]
    private static class VacuumPatch {
        /// <summary>
        /// Filters the player list right after it is collected; the method must contain exactly one
        /// such call.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions) {
            int matches = 0;
            foreach (var instruction in instructions) {
                yield return instruction;
                if (!(instruction.operand is MethodInfo method) || method.DeclaringType != typeof(SemiFunc) ||
                    method.Name != "PlayerGetAllPlayerAvatarWithinRange") continue;
                matches++;
                yield return new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0);
                yield return new HarmonyLib.CodeInstruction(OpCodes.Call,
                    HarmonyLib.AccessTools.Method(typeof(VoidCasterProtection), nameof(FilterPlayers)));
            }
            if (matches != 1) throw new InvalidOperationException("VOID player collection hook changed.");
        }
    }
}
/// <summary>
/// Step runs once per frame. A modifier press released within 0.5 s, with no cast and no interact,
/// switches the spell. Holding the modifier while looking up charges. An interact press reserves a
/// cast. After Cancel, input stays blocked until both keys are up.
/// </summary>
internal sealed class WizardInput {
    internal const double SwitchTapSeconds = .5;
    private bool previousModifier, previousInteract, pendingTap, usedForCast, blocked;
    private double heldSeconds;
    internal void Cancel(WizardRules rules) { rules.CancelCharge(); pendingTap = usedForCast = false; heldSeconds = 0; blocked = true; }
    internal bool Step(WizardRules rules, bool allowed, bool modifier, bool lookingUp, bool interact, double delta, double duration,
        bool holdingObject = false, bool interactionBlocked = false) {
        bool pressed = modifier && !previousModifier, released = !modifier && previousModifier, interactPressed = interact && !previousInteract;
        // Previous states are stored before any early return, so edges are not replayed after a
        // skipped frame.
        previousModifier = modifier; previousInteract = interact;
        if (!allowed) { Cancel(rules); return false; }
        // Unlike Cancel, this leaves charge and blocking alone and only drops the pending tap.
        if (holdingObject || interactionBlocked) { pendingTap = usedForCast = false; heldSeconds = 0; return false; }
        // On unblocking, one idle TickCharge with zero delta runs.
        if (blocked) { if (!modifier && !interact) { blocked = false; rules.TickCharge(true, false, 0, duration); } return false; }
        if (pressed) { pendingTap = true; usedForCast = false; heldSeconds = 0; }
        // Zero, negative, NaN or infinite deltas add nothing to the hold time.
        if (modifier && delta > 0 && !double.IsNaN(delta) && !double.IsInfinity(delta)) heldSeconds += delta;
        if (heldSeconds >= SwitchTapSeconds) pendingTap = false;
        // Once a charge can start, releasing the modifier no longer counts as a switch tap.
        if (modifier && lookingUp && rules.CanChargeSelected) pendingTap = false;
        if (released) {
            bool eligibleSwitch = pendingTap && !usedForCast && heldSeconds < SwitchTapSeconds && !interact;
            pendingTap = usedForCast = false; heldSeconds = 0;
            if (eligibleSwitch) { rules.Switch(true, true); return false; }
        }
        // When the rules need a release, an extra idle tick runs before the real one.
        if (rules.NeedsRelease) rules.TickCharge(true, false, 0, duration);
        rules.TickCharge(true, modifier && lookingUp, delta, duration);
        if (!interactPressed) return false;
        // Marks the hold as used, so its release cannot switch, and returns Reserve's answer.
        usedForCast = true; pendingTap = false; return rules.Reserve(true, true, duration);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PersonalGamepad;

namespace HostGreatWizard {
    [BepInPlugin(Id, "HostGreatWizard", "0.7.18")]
    [BepInDependency("REPOLib", "4.2.0")]
    [BepInDependency("local.dramerex.hostroleselector", "1.0.0")]
    public sealed partial class Plugin : BaseUnityPlugin {
        public const string Id = "local.dramerex.hostgreatwizard";
        internal static Plugin Current;
        private ConfigEntry<bool> modEnabled, nativeStaffCharge;
        private ConfigEntry<KeyboardShortcut> switchKey;
        private ConfigEntry<PadButton> gamepadSpell;
        private ConfigEntry<bool> suppressGamepadConflicts;
        private GamepadControls gamepad;
        private readonly PrefabRef[] projectiles = new PrefabRef[3];
        private readonly ParticleSystem[] chargeSources = new ParticleSystem[3], loadedSources = new ParticleSystem[3];
        private readonly GuestChargePulse guestChargePulse = new GuestChargePulse();
        private NativeNetwork network;
        private Harmony harmony;
        private WizardRules rules = new WizardRules();
        private readonly InteractionFireGate interactionGate = new InteractionFireGate();
        private readonly WizardInput castInput = new WizardInput();
        private object session, stage;
        /// <summary>
        /// Field throws when a name is absent, so a renamed game field fails at type initialisation
        /// instead of yielding null reads later.
        /// </summary>
        private static readonly FieldInfo dead = Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo disabled = Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo spawned = Field(typeof(PlayerAvatar), "spawned");
        private static readonly FieldInfo tumbling = Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo cameraField = Field(typeof(PhysGrabber), "playerCamera");
        private static readonly FieldInfo inputDisabled = Field(typeof(PlayerController), "InputDisableTimer");
        private static readonly FieldInfo chatActive = Field(typeof(ChatManager), "chatActive");
        private static readonly FieldInfo mapActive = Field(typeof(MapToolController), "Active");
        private static readonly FieldInfo menuState = Field(typeof(MenuManager), "currentMenuState");
        private static readonly FieldInfo projectilePlayer = Field(typeof(SlowProjectile), "playerCausingHurt");
        private static readonly FieldInfo hurtPlayer = Field(typeof(HurtCollider), "playerCausingHurtOverride");
        private static readonly FieldInfo muzzleCrouching = Field(typeof(PlayerAvatar), "isCrouching");
        private static readonly FieldInfo muzzleCrawling = Field(typeof(PlayerAvatar), "isCrawling");
        private static readonly FieldInfo holyEnemyHealth = Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo holyEnemyDead = Field(typeof(EnemyHealth), "dead");
        private static readonly FieldInfo holyEnemyDying = Field(typeof(EnemyHealth), "deadImpulse");
        private static readonly FieldInfo holyEnemySpawned = Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo holyDeathHead = Field(typeof(PlayerAvatar), "playerDeathHead");
        private static readonly FieldInfo holyHeadSetup = Field(typeof(PlayerDeathHead), "setup");
        private static readonly FieldInfo holyHeadTriggered = Field(typeof(PlayerDeathHead), "triggered");
        private float nextWarning;
        private PrefabRef voidOnHit;
        private float nextCatalog;
        private Spell effectSpell;
        private ParticleSystem voidActiveSource, chargeEffect, loadedEffect, activeEffect;
        private GameObject chargeEffectRoot;
        private bool effectReady;
        private float nextEffectAttempt, nextEffectWarning;
        private void DestroyChargeEffects() {
            StopHostChargeAudio();
            GameObject old = chargeEffectRoot;
            chargeEffectRoot = null; chargeEffect = loadedEffect = activeEffect = null; effectReady = false;
            if (old) { old.SetActive(false); UnityEngine.Object.Destroy(old); }
        }
        private void UpdateChargeEffects(bool allowed, double duration) {
            try {
                if (!allowed || rules.Charge <= 0 || !rules.CanChargeSelected) { DestroyChargeEffects(); return; }
                PlayerAvatar player = PlayerAvatar.instance;
                if (!player || !player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform) { DestroyChargeEffects(); return; }
                var targetPosition = player.PlayerVisionTarget.VisionTransform.position - Vector3.up * 0.35f;
                // Clones are rebuilt when the spell changes or when a clone was destroyed from
                // outside.
                if (chargeEffectRoot && (effectSpell != rules.Selected || !chargeEffect || !loadedEffect)) DestroyChargeEffects();
                if (!chargeEffectRoot) {
                    if (Time.unscaledTime < nextEffectAttempt) return;
                    // The charge arrays have three slots. Holy Flush has no slot of its own and
                    // borrows the Zero Gravity sources and audio.
                    int index = (int)(rules.HolySelected ? Spell.ZeroGravity : rules.Selected);
                    if (!chargeSources[index] || !loadedSources[index]) return;
                    nextEffectAttempt = Time.unscaledTime + 0.1f;
                    // The root starts inactive so the clones stay inactive in the hierarchy until
                    // they are configured. It is activated only after setup.
                    chargeEffectRoot = new GameObject("HostGreatWizard Body Charge Effects"); chargeEffectRoot.SetActive(false); chargeEffectRoot.transform.position = targetPosition;
                    effectSpell = rules.Selected; chargeEffect = CloneBodyParticles(chargeSources[index]); loadedEffect = CloneBodyParticles(loadedSources[index]);
                    // When the void active effect already sits under the loaded source, it is
                    // cloned with it. A second clone would play the effect twice.
                    if (effectSpell == Spell.Void && voidActiveSource && !voidActiveSource.transform.IsChildOf(loadedSources[index].transform)) activeEffect = CloneBodyParticles(voidActiveSource);
                    foreach (ParticleSystem particle in chargeEffect.GetComponentsInChildren<ParticleSystem>(true)) {
                        var emission = particle.emission; emission.rateOverTime = 25f;
                    }
                    chargeEffectRoot.SetActive(true); chargeEffect.Play(true);
                }
                chargeEffectRoot.transform.position = targetPosition;
                // effectReady records which side of the full-charge threshold was last applied, so
                // Play and Stop run once per crossing and not every frame.
                if (rules.Charge < duration && effectReady) {
                    effectReady = false; loadedEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (activeEffect) activeEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                if (rules.Charge >= duration && !effectReady) {
                    effectReady = true; loadedEffect.Play(true);
                    if (activeEffect) activeEffect.Play(true);
                }
            } catch (Exception error) {
                // After a failure, rebuilding waits one second. Warnings are limited to one per 30
                // seconds.
                nextEffectAttempt = Time.unscaledTime + 1f;
                try { DestroyChargeEffects(); } catch {}
                if (Time.unscaledTime < nextEffectWarning) return;
                nextEffectWarning = Time.unscaledTime + 30f;
                Logger.LogWarning("Wizard charge effect failed; magic input remains enabled: " + error);
            }
        }
        private ParticleSystem CloneBodyParticles(ParticleSystem source) {
            // worldPositionStays false plus these assignments copy the source's world rotation and
            // scale onto the clone. The new root has identity rotation and unit scale, so local
            // values equal world values.
            var clone = UnityEngine.Object.Instantiate(source.gameObject, chargeEffectRoot.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = source.transform.rotation;
            clone.transform.localScale = source.transform.lossyScale;
            clone.SetActive(true);
            foreach (ParticleSystem particle in clone.GetComponentsInChildren<ParticleSystem>(true)) {
                // stopAction None keeps Stop from disabling or destroying the clone. Clearing
                // ensures nothing shows until Play is called.
                var main = particle.main; main.playOnAwake = false; main.stopAction = ParticleSystemStopAction.None; particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            return clone.GetComponent<ParticleSystem>();
        }
        private void InitializeGamepad() {
            gamepadSpell = Config.Bind("Controls", "GamepadSpellButton", PadButton.None, "Native L1/LB: tap to switch spells, hold and look up to charge. None disables this gamepad binding; SwitchSpellKey remains available.");
            suppressGamepadConflicts = Config.Bind("Controls", "SuppressConflictingGamepadActions", true, "Suppress native Tumble/Rotate from the same button while using empty-hand spell controls. Does not change saved game bindings.");
            gamepad = new GamepadControls(ControlsReady);
            // The native action is suppressed only while suppression is on, the pressed button is
            // the spell button, and the hands are empty.
            GamepadControls.Reservation = (key, button) => suppressGamepadConflicts.Value && button == gamepadSpell.Value && gamepad.PadHeld(button) && EmptyHands();
        }
        private readonly List<GameObject> manaBars = new List<GameObject>();
        private readonly List<Component> manaColorGraphics = new List<Component>();
        private readonly List<Component> holyBorder = new List<Component>();
        private readonly Vector3[] hudCorners = new Vector3[4];
        private GameObject guestChargeCarrier;
        private ItemDrone guestChargeDrone;
        private float guestChargeReadyAt, guestChargeRetryAt, guestChargeWarningAt, guestChargeParkAt;
        private string guestChargeRoster;
        private static readonly Vector3 GuestCarrierParking = new Vector3(10000f, 3000f, 10000f);
        private GameObject guestStaffCarrier;
        private GameObject guestStaffHolder;
        private int guestStaffKind = -1;
        private string guestStaffRoster;
        private bool guestStaffLinked;
        private float guestStaffReadyAt, guestStaffRetryAt, guestStaffMoveAt;
        private const float GuestStaffScale = 0.0001f;
        private static readonly FieldInfo staffKinematic = Field(typeof(PhysGrabObject), "isKinematic");
        [HarmonyPatch(typeof(PhysGrabObject), "GrabLink")]
        private static class StaffRealPhysicsGrab {
            /// <summary>
            /// Any real grab by the linked holder first drops the staff climb link, so the native
            /// grab starts from a clean state.
            /// </summary>
            private static void Prefix(int playerPhotonID) { Current?.BeforeRealGrab(playerPhotonID); }
        }
        [HarmonyPatch(typeof(StaticGrabObject), "GrabLink")]
        private static class StaffRealStaticGrab {
            private static void Prefix(int __0) { Current?.BeforeRealGrab(__0); }
        }
        [HarmonyPatch(typeof(PhysGrabber), "GrabLinkClimb")]
        private static class StaffRealClimbGrab {
            private static void Prefix(PhysGrabber __instance) {
                // A climb grab only matters for the local grabber; its network view id is the id
                // the staff link was made with.
                if (Current && __instance == PhysGrabber.instance) Current.BeforeRealGrab(Current.network.ViewId(__instance.gameObject));
            }
        }
        [HarmonyPatch(typeof(PhysGrabObject), "GrabStartedRPC")]
        private static class StaffRejectCarrierGrab {
            /// <summary>
            /// Returning false skips the native GrabStartedRPC, so no player can start a real grab
            /// on the hidden staff carrier.
            /// </summary>
            private static bool Prefix(PhysGrabObject __instance) { return !Current || !Current.guestStaffCarrier || __instance.gameObject != Current.guestStaffCarrier; }
        }
        private void DestroyGuestChargeCarrier() {
            // Holy light flashes are sent through this carrier, so removing it also ends the holy
            // effect and the staff carrier.
            DestroyGuestStaffCarrier(); holyEffectPhase = -1; guestChargePulse.Reset();
            // Reassigning null normalises Unity objects that are already destroyed but still
            // compare as non-null references.
            if (!guestChargeCarrier) { guestChargeCarrier = null; guestChargeDrone = null; return; }
            try {
                // Fields are cleared only after Destroy succeeds. A failure keeps the reference
                // for the next cleanup attempt.
                network.Destroy(guestChargeCarrier); guestChargeCarrier = null; guestChargeDrone = null; guestChargeRoster = null;
            } catch (Exception error) { GuestChargeWarning("Carrier cleanup failed: " + error.Message); }
        }
        private void GuestChargeWarning(string message) {
            if (Time.unscaledTime < guestChargeWarningAt) return;
            guestChargeWarningAt = Time.unscaledTime + 30f; Logger.LogWarning("[WizardGuestCharge] " + message);
        }
        private void UpdateGuestChargeEffects(bool allowed, double duration) {
            try {
                if (!WorldReady() || !RoleEnabled || SemiFunc.IsMultiplayer() && !network.InRoom) { DestroyGuestChargeCarrier(); return; }
                if (!guestChargeCarrier && Time.unscaledTime >= guestChargeRetryAt) {
                    // The retry time is set before searching, so a missing prefab or failed spawn
                    // waits 10 seconds; a successful spawn clears it.
                    guestChargeRetryAt = Time.unscaledTime + 10f; PrefabRef prefab = null;
                    foreach (var item in REPOLib.Modules.Items.AllItems) {
                        if (!item || item.prefab == null || !item.prefab.IsValid() || (item.prefab.PrefabName ?? "").IndexOf("drone", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var gameObject = item.prefab.Prefab; var drone = gameObject ? gameObject.GetComponent<ItemDrone>() : null;
                        if (drone && (drone.teleportParticles || drone.transform.Find("Particles"))) { prefab = item.prefab; break; }
                    }
                    if (prefab == null) { GuestChargeWarning("No native drone teleport-particle prefab available; guest charge skipped."); return; }
                    // The carrier spawns at a far parking point and is only ever moved back there.
                    guestChargeCarrier = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(prefab, GuestCarrierParking, Quaternion.identity);
                    if (!guestChargeCarrier) throw new InvalidOperationException("Drone carrier spawn failed.");
                    guestChargeDrone = guestChargeCarrier.GetComponent<ItemDrone>();
                    // Item, grab, equip, physics, collider and map behaviour are all turned off so
                    // the carrier stays inert and off the map.
                    guestChargeCarrier.GetComponent<ItemAttributes>().enabled = false;
                    guestChargeCarrier.GetComponent<PhysGrabObject>().enabled = false;
                    var equippable = guestChargeCarrier.GetComponent<ItemEquippable>(); if (equippable) equippable.enabled = false;
                    var body = guestChargeCarrier.GetComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.detectCollisions = false;
                    foreach (var collider in guestChargeCarrier.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                    var map = guestChargeCarrier.GetComponent<MapCustom>();
                    if (map) { map.autoAdd = false; map.enabled = false; }
                    // Particle RPCs wait 0.75 seconds after spawn.
                    guestChargeReadyAt = Time.unscaledTime + 0.75f; guestChargeParkAt = 0f; guestChargeRetryAt = 0f;
                    Logger.LogInfo("[WizardGuestCharge] Native carrier: " + prefab.ResourcePath);
                }
                int players; string roster = SemiFunc.IsMultiplayer() ? network.Roster(out players) : "solo";
                // A roster change restarts the 0.75-second wait and the pulse state.
                if (roster != guestChargeRoster) { guestChargeRoster = roster; guestChargeReadyAt = Time.unscaledTime + 0.75f; guestChargePulse.Reset(); guestChargeParkAt = 0f; }
                bool nativeParticlesReady = guestChargeCarrier && guestChargeDrone && guestChargeDrone.teleportParticles && Time.unscaledTime >= guestChargeReadyAt;
                if (nativeParticlesReady) {
                    // The drone behaviour is switched off every frame, and the carrier is re-sent
                    // to parking every 2 seconds.
                    guestChargeDrone.enabled = false;
                    if (Time.unscaledTime >= guestChargeParkAt) {
                        guestChargeParkAt = Time.unscaledTime + 2f;
                        network.Rpc(guestChargeCarrier, "SetPositionRPC", true, GuestCarrierParking, Quaternion.identity);
                    }
                }
                // Drone flashes are used only in multiplayer and only when native staff charge is
                // off; the two guest effects never run together.
                bool droneFlashes = !nativeStaffCharge.Value && SemiFunc.IsMultiplayer();
                if (!guestChargePulse.Step(droneFlashes && allowed && rules.Charge > 0 && rules.CanChargeSelected, rules.Charge >= duration, nativeParticlesReady, Time.unscaledTime)) return;
                PlayerAvatar player = PlayerAvatar.instance; if (!player || !player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform) return;
                var point = player.PlayerVisionTarget.VisionTransform.position - Vector3.up * 0.35f; if (!Finite(point)) return;
                // TeleportEffectRPC goes from the parking point to the player's chest point,
                // drawing the flash at the caster.
                network.Rpc(guestChargeCarrier, "TeleportEffectRPC", true, GuestCarrierParking, point);
            } catch (Exception error) {
                DestroyGuestChargeCarrier(); guestChargeRetryAt = Time.unscaledTime + 10f;
                GuestChargeWarning("Guest charge effect failed; magic remains enabled: " + error);
            }
        }
        private void StopGuestStaffLink() {
            if (!guestStaffLinked) return;
            // The flag is cleared before any RPC, so a throw cannot leave a half-open link marked
            // as linked. The finally block still sends the removal and clears the holder.
            guestStaffLinked = false; try { if (guestStaffHolder && network.InRoom) network.Rpc(guestStaffHolder, "GrabClimbEndedRPC", true); }
            finally {
                if (guestStaffCarrier && guestStaffHolder && network.InRoom) network.Rpc(guestStaffCarrier, "GrabPlayerRemoveRPC", true, network.ViewId(guestStaffHolder));
                guestStaffHolder = null; guestStaffMoveAt = 0f;
            }
        }
        private void DestroyGuestStaffCarrier() {
            try { StopGuestStaffLink(); } catch (Exception error) { GuestChargeWarning("Native staff unlink failed: " + error.Message); }
            // If Destroy throws, the early return keeps the carrier reference, so a later call
            // tries again.
            if (guestStaffCarrier) { try { network.Destroy(guestStaffCarrier); } catch (Exception error) { GuestChargeWarning("Native staff cleanup failed: " + error.Message); return; } }
            guestStaffCarrier = null; guestStaffHolder = null; guestStaffKind = -1; guestStaffRoster = null;
        }
        internal void BeforeRealGrab(int playerViewId) {
            // Only acts when the grabbing view is the current holder; grabs by other players leave
            // the link alone.
            if (!guestStaffLinked || !guestStaffHolder || network.ViewId(guestStaffHolder) != playerViewId) return;
            try { StopGuestStaffLink(); } catch (Exception error) { GuestChargeWarning("Native staff handover failed: " + error.Message); }
        }
        private void UpdateGuestStaffEffects(bool allowed) {
            try {
                if (!nativeStaffCharge.Value || !WorldReady() || !RoleEnabled || !SemiFunc.IsMultiplayer() || !network.InRoom) { DestroyGuestStaffCarrier(); return; }
                // With fewer than two players there are no guests to show the staff effect to.
                int players; string roster = network.Roster(out players); if (players < 2) { DestroyGuestStaffCarrier(); return; }
                int kind = (int)(rules.HolySelected ? Spell.ZeroGravity : rules.Selected);
                // A spell change or roster change respawns the staff carrier.
                if (guestStaffCarrier && (kind != guestStaffKind || roster != guestStaffRoster)) DestroyGuestStaffCarrier();
                if (!guestStaffCarrier && Time.unscaledTime >= guestStaffRetryAt) {
                    guestStaffRetryAt = Time.unscaledTime + 10f; PrefabRef prefab = null;
                    foreach (var item in REPOLib.Modules.Items.AllItems) {
                        if (!item || item.prefab == null || !item.prefab.IsValid()) continue; var gameObject = item.prefab.Prefab;
                        if (!gameObject || (kind == 0 && !gameObject.GetComponent<ItemStaffTorque>()) || kind == 1 && !gameObject.GetComponent<ItemStaffZeroGravity>() || kind == 2 && !gameObject.GetComponent<ItemStaffVoid>()) continue;
                        prefab = item.prefab; break;
                    }
                    if (prefab == null) { GuestChargeWarning("Native staff prefab missing; local magic remains available."); return; }
                    // GuestStaffScale is passed three times as the spawn instantiation data.
                    guestStaffCarrier = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(prefab, GuestCarrierParking, Quaternion.identity, 0, new object[] { GuestStaffScale, GuestStaffScale, GuestStaffScale });
                    if (!guestStaffCarrier) throw new InvalidOperationException("Native staff spawn failed.");
                    // A successful spawn clears the retry delay, so a later teardown can respawn
                    // at once.
                    guestStaffKind = kind; guestStaffRoster = roster; guestStaffReadyAt = Time.unscaledTime + 1f; guestStaffMoveAt = 0f; guestStaffRetryAt = 0f;
                    // Staff, item and grab behaviours are disabled on the host copy. Renderers,
                    // lights and particles below are also turned off so the host sees nothing.
                    foreach (var behaviour in guestStaffCarrier.GetComponents<MonoBehaviour>()) if (behaviour is ItemStaffTorque || behaviour is ItemStaffZeroGravity || behaviour is ItemStaffVoid || behaviour is ItemToggle || behaviour is ItemMelee || behaviour is ItemAttributes || behaviour is ItemEquippable || behaviour is ItemBattery || behaviour is PhysGrabObject) behaviour.enabled = false;
                    var body = guestStaffCarrier.GetComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.detectCollisions = false; staffKinematic.SetValue(guestStaffCarrier.GetComponent<PhysGrabObject>(), true);
                    foreach (var collider in guestStaffCarrier.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                    foreach (var renderer in guestStaffCarrier.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                    foreach (var particle in guestStaffCarrier.GetComponentsInChildren<ParticleSystem>(true)) { Logger.LogInfo("[WizardNativeStaff] " + particle.name + " scaling=" + particle.main.scalingMode); particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
                    foreach (var light in guestStaffCarrier.GetComponentsInChildren<Light>(true)) light.enabled = false;
                    var map = guestStaffCarrier.GetComponent<MapCustom>(); if (map) { map.autoAdd = false; map.enabled = false; }
                    Logger.LogInfo("[WizardNativeStaff] Created " + prefab.ResourcePath + "; scale=0.0001. Guest native particles require upward gaze.");
                }
                if (!guestStaffCarrier || Time.unscaledTime < guestStaffReadyAt) return;
                // A full charge keeps the link held even after the player stops looking up or
                // releases the key.
                bool held = allowed && rules.Charge > 0 && rules.CanChargeSelected && ((SpellModifierHeld() && LookingUp()) || rules.Charge >= ChargeDuration());
                var player = PlayerAvatar.instance; var grabber = PhysGrabber.instance; var vision = player && player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform : null;
                // The grab RPCs need a positive network view id for the grabber.
                if (!vision || !grabber || network.ViewId(grabber.gameObject) <= 0) held = false;
                var point = held ? vision.position - Vector3.up * 0.35f : GuestCarrierParking; if (!Finite(point)) { held = false; point = GuestCarrierParking; }
                if (!held) StopGuestStaffLink();
                // While held the carrier follows every 0.05 seconds; parked, it is re-sent every 2
                // seconds. A new link moves it at once.
                if (Time.unscaledTime >= guestStaffMoveAt || held && !guestStaffLinked) {
                    guestStaffMoveAt = Time.unscaledTime + (held ? 0.05f : 2f);
                    guestStaffCarrier.GetComponent<PhysGrabObject>().SetPositionLogic(point, Quaternion.identity);
                    network.Rpc(guestStaffCarrier, "SetPositionRPC", true, point, Quaternion.identity);
                }
                if (held && !guestStaffLinked) {
                    guestStaffHolder = grabber.gameObject; guestStaffLinked = true;
                    // The holder's climb link is sent before the carrier adds the player;
                    // StopGuestStaffLink undoes them in reverse.
                    network.Rpc(guestStaffHolder, "GrabLinkClimbRPC", true, point, NativeGrabRevision.Next(grabber));
                    network.Rpc(guestStaffCarrier, "GrabPlayerAddRPC", true, network.ViewId(guestStaffHolder));
                }
            } catch (Exception error) {
                DestroyGuestStaffCarrier(); guestStaffRetryAt = Time.unscaledTime + 10f;
                GuestChargeWarning("Native staff effect failed; magic remains enabled: " + error);
            }
        }
        private bool EmptyHands() {
            var grabber = PhysGrabber.instance;
            return grabber && PlayerController.instance && !grabber.grabbed;
        }
        private int holyEffectPhase = -1;
        private float holyFieldUntil = -1f;
        private PlayerAvatar holyFieldCaster;
        private Vector3 holyEffectCenter;
        private float holyEffectNext, holyEffectUntil;
        private readonly HashSet<EnemyHealth> holyAffectedEnemies = new HashSet<EnemyHealth>();
        private void BeginHolyEffects(Vector3 center) {
            // Holy flashes run for 3 seconds, one burst every 0.15 seconds.
            holyEffectCenter = center; holyEffectPhase = 0; holyEffectNext = Time.time; holyEffectUntil = Time.time + HolyRules.Duration;
        }
        private void UpdateHolyEffects() {
            if (holyEffectPhase < 0) return;
            if (Time.time >= holyEffectUntil || !WorldReady() || !RoleEnabled || !holyFieldCaster) { holyEffectPhase = -1; return; }
            if (Time.time < holyEffectNext) return;
            holyEffectNext = Time.time + HolyRules.FlashInterval;
            // The phase advances even while the carrier is not ready, so the flash pattern keeps
            // rotating on schedule.
            int phase = holyEffectPhase++;
            if (!guestChargeCarrier || !guestChargeDrone || !guestChargeDrone.teleportParticles || Time.unscaledTime < guestChargeReadyAt) return;
            // Flashes follow the caster's current position rather than the cast point.
            holyEffectCenter = holyFieldCaster.transform.position;
            if (!Finite(holyEffectCenter)) return;
            // Twelve points make six flashes; each RPC draws from point index to point index + 1.
            for (int index = 0; index < HolyRules.FlashesPerPulse; index += 2) {
                try { network.Rpc(guestChargeCarrier, "TeleportEffectRPC", false, HolyFlashPoint(phase, index), HolyFlashPoint(phase, index + 1)); }
                catch (Exception error) { GuestChargeWarning("Holy light effect failed: " + error.Message); }
            }
        }
        private Vector3 HolyFlashPoint(int phase, int index) {
            // Phase 0, index 0 gives angle 0, radius 2, height 0.4. Phase 1, index 2 gives angle
            // π/3 + 0.73 ≈ 1.78 rad, radius 2 + 3·2 = 8, height 0.4 + 4·0.45 = 2.2.
            float angle = 2f * Mathf.PI * index / HolyRules.FlashesPerPulse + phase * 0.73f;
            // Radius cycles through 2, 4, 6 and 8. Height cycles through 0.4 to 2.2 in steps of
            // 0.45.
            float radius = 2f + (phase + index) % 4 * 2f;
            float height = 0.4f + (phase * 2 + index) % 5 * 0.45f;
            return holyEffectCenter + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
        }
        private void CastHoly() {
            try {
                var player = PlayerAvatar.instance;
                if (!rules.Busy || !rules.HolySelected || !rules.HolyAvailable || !rules.CanChargeSelected || !ControlsReady() || !EmptyHands() || !SemiFunc.RunIsLevel()) return;
                var center = player.transform.position; if (!Finite(center)) return;
                // Targets are captured before CommitCast, so the sets reflect player states at the
                // moment of casting.
                var all = SemiFunc.PlayerGetList().Where(p => p && p.playerHealth && (bool)spawned.GetValue(p)).ToArray();
                var revived = all.Where(p => HolyDeadInRange(p, center)).ToArray();
                // The revive and heal sets never overlap, because healed excludes dead players.
                var healed = all.Where(p => !(bool)dead.GetValue(p) && !(bool)disabled.GetValue(p) && HolyWithin(center, p.transform.position)).ToArray();
                // ResetHolyField empties the affected-enemy set, so a new cast can hit enemies an
                // earlier field already touched. The field lasts 3 seconds.
                CommitCast(); ResetHolyField(); holyFieldCaster = player; holyFieldUntil = Time.time + HolyRules.Duration; int hits = ApplyHolyEnemies(center); int revives = 0, heals = 0;
                // Dead state is checked again after Revive; a player who is still dead is not
                // healed or counted.
                foreach (var target in revived) { try { if (!target || !(bool)dead.GetValue(target)) continue; target.Revive(false); if ((bool)dead.GetValue(target)) continue; target.playerHealth.HealOther(24, false); revives++; } catch (Exception error) { Logger.LogWarning("[Holy] Revival failed; no retry: " + error); } }
                // Dead and disabled are checked again because the revive loop or game events may
                // have changed them since the snapshot.
                foreach (var target in healed) { try { if (!target || (bool)dead.GetValue(target) || (bool)disabled.GetValue(target)) continue; target.playerHealth.HealOther(25, true); heals++; } catch (Exception error) { Logger.LogWarning("[Holy] Healing failed; no retry: " + error); } }
                BeginHolyEffects(center); Logger.LogInfo("[Holly Flush] Cast complete; enemies=" + hits + "; revives=" + revives + "; healing requests=" + heals);
            } finally { rules.EndCast(); }
        }
        private void ResetHolyField() { holyFieldUntil = -1f; holyFieldCaster = null; holyAffectedEnemies.Clear(); }
        private void UpdateHolyField() {
            if (holyFieldUntil < 0) return;
            // The field ends early when the caster dies, leaves the level, or loses the role.
            if (Time.time >= holyFieldUntil || !WorldReady() || !RoleEnabled || !SemiFunc.RunIsLevel() || !holyFieldCaster || (bool)dead.GetValue(holyFieldCaster)) { ResetHolyField(); return; }
            ApplyHolyEnemies(holyFieldCaster.transform.position);
        }
        private int ApplyHolyEnemies(Vector3 center) {
            if (!Finite(center)) return 0; int hits = 0;
            foreach (var health in UnityEngine.Object.FindObjectsOfType<EnemyHealth>()) {
                try {
                    // Each enemy is handled at most once per field, although the field re-scans
                    // every frame.
                    if (holyAffectedEnemies.Contains(health) || !HolyEnemyInRange(health, center)) continue;
                    // Health is zeroed before Hurt(0), so the hurt call runs on an enemy with no
                    // health left instead of subtracting damage.
                    holyAffectedEnemies.Add(health); holyEnemyHealth.SetValue(health, 0); health.Hurt(0, Vector3.up); hits++;
                } catch (Exception error) { Logger.LogWarning("[Holy] Enemy death failed; no retry: " + error); }
            }
            return hits;
        }
        private static bool HolyWithin(Vector3 center, Vector3 point) { return Finite(center) && Finite(point) && HolyRules.Within((point - center).sqrMagnitude); }
        private static bool HolyEnemyInRange(EnemyHealth health, Vector3 center) {
            if (!health || !health.gameObject.activeInHierarchy || (bool)holyEnemyDead.GetValue(health) || (bool)holyEnemyDying.GetValue(health)) return false;
            var parent = health.GetComponentInParent<EnemyParent>(); if (parent && !(bool)holyEnemySpawned.GetValue(parent)) return false;
            var enemy = health.GetComponent<Enemy>(); return enemy && HolyWithin(center, enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position);
        }
        private static bool HolyDeadInRange(PlayerAvatar target, Vector3 center) {
            // A revivable target must be both dead and disabled. Its death head must belong to it,
            // be active, be set up and be triggered.
            if (!(bool)dead.GetValue(target) || !(bool)disabled.GetValue(target)) return false;
            var head = holyDeathHead.GetValue(target) as PlayerDeathHead;
            if (!head || head.playerAvatar != target || !head.gameObject.activeInHierarchy || !(bool)holyHeadSetup.GetValue(head) || !(bool)holyHeadTriggered.GetValue(head)) return false;
            var physical = head.GetComponent<PhysGrabObject>(); return physical && HolyWithin(center, physical.centerPoint);
        }
        private Sound[][] chargeAudioSources = new Sound[3][];
        private HostChargeAudio hostChargeAudio;
        private Spell audioSpell;
        private float nextAudioAttempt, nextAudioWarning;
        private void StopHostChargeAudio() { var audio = hostChargeAudio; hostChargeAudio = null; if (audio != null) audio.Dispose(); }
        private void UpdateHostChargeAudio(bool allowed, double duration) {
            try {
                if (!allowed || rules.Charge <= 0 || !rules.CanChargeSelected) { StopHostChargeAudio(); return; }
                if (hostChargeAudio != null && audioSpell != rules.Selected) StopHostChargeAudio();
                if (hostChargeAudio == null) {
                    if (Time.unscaledTime < nextAudioAttempt) return;
                    int index = (int)(rules.HolySelected ? Spell.ZeroGravity : rules.Selected);
                    var sources = chargeAudioSources[index]; if (sources == null) return;
                    hostChargeAudio = new HostChargeAudio(sources); audioSpell = rules.Selected;
                }
                hostChargeAudio.Tick(rules.Charge >= duration, LookingUp());
            } catch (Exception error) {
                nextAudioAttempt = Time.unscaledTime + 1f; StopHostChargeAudio();
                if (Time.unscaledTime < nextAudioWarning) return;
                nextAudioWarning = Time.unscaledTime + 30f;
                Logger.LogWarning("Wizard local charge sound failed; magic remains enabled: " + error);
            }
        }
        private GameObject hud;
        private Canvas hudCanvas;
        private float nextHudAttempt, nextHudWarning;
        private ManaPalette? lastManaPalette;
        private Component holyGraphic;
        private GUIStyle spellStyle;
        private static readonly string[] SpellNames = { "Roll", "Zero Gravity", "Void", "Holly Flush" };
        private static readonly Color ManaBlue = new Color(0.15f, 0.55f, 1f, 1f), ManaCharged = new Color(0.6f, 0.82f, 1f, 1f), ManaHoly = new Color32(236, 255, 25, 255), ManaHolyUnready = new Color32(230, 233, 136, 255);
        private RectTransform holyFill;
        private enum ManaPalette { Normal, Charged, HolyCharging, HolyReady }
        private void HideHud() { if (hud) hud.SetActive(false); }
        private void DestroyHud() {
            var oldCanvas = hudCanvas; var oldObject = hud;
            hud = null; hudCanvas = null; holyGraphic = null; holyFill = null;
            manaBars.Clear(); manaColorGraphics.Clear(); lastManaPalette = null; holyBorder.Clear();
            if (oldCanvas) UnityEngine.Object.Destroy(oldCanvas.gameObject);
            else if (oldObject) UnityEngine.Object.Destroy(oldObject);
        }
        private bool HudIsValid() {
            // Expected counts: 10 bars; 14 mana-coloured graphics, which are the 4 borders plus 10
            // bars; and 4 holy borders.
            if (!hud || !hudCanvas || !holyFill || !holyGraphic || manaBars.Count != WizardRules.MaxMana || manaColorGraphics.Count != 14 || holyBorder.Count != 4) return false;
            foreach (var bar in manaBars) if (!bar) return false;
            foreach (var graphic in manaColorGraphics) if (!graphic) return false;
            foreach (var border in holyBorder) if (!border) return false;
            return true;
        }
        private void UpdateHud(bool show) {
            try { RefreshHud(show); } catch (Exception error) { HudFailed(error); }
        }
        private void HudFailed(Exception error) {
            nextHudAttempt = Time.unscaledTime + 1f;
            try { DestroyHud(); } catch {}
            if (Time.unscaledTime < nextHudWarning) return;
            nextHudWarning = Time.unscaledTime + 30f;
            Logger.LogWarning("Wizard HUD rebuilt after a rendering failure; magic input remains enabled: " + error);
        }
        private void RefreshHud(bool show) {
            if (!show) { HideHud(); return; }
            if (!HudIsValid()) {
                // A HUD rebuild is attempted at most once per second.
                if (Time.unscaledTime < nextHudAttempt) return;
                nextHudAttempt = Time.unscaledTime + 1f;
                BuildHud();
            }
            hud.SetActive(true);
            var rect = hudCanvas.transform as RectTransform;
            // A 2560-wide canvas gives scale 1.333, root scale 0.933 and offset (-146.7, 37.3).
            float scale = rect && rect.rect.width > 0 ? rect.rect.width / 1920f : 1;
            var root = (RectTransform)hud.transform; root.localScale = Vector3.one * (scale * 0.7f); root.anchoredPosition = new Vector2(-110f * scale, 28f * scale);
            bool charged = !rules.Busy && rules.CanChargeSelected && rules.Charge >= ChargeDuration();
            var palette = rules.HolySelected ? (charged ? ManaPalette.HolyReady : ManaPalette.HolyCharging) : charged ? ManaPalette.Charged : ManaPalette.Normal;
            // Colours are pushed only when the palette changes.
            if (lastManaPalette != palette) {
                var fill = palette == ManaPalette.HolyReady ? ManaHoly : palette == ManaPalette.HolyCharging ? ManaHolyUnready : palette == ManaPalette.Charged ? ManaCharged : ManaBlue;
                foreach (var graphic in manaColorGraphics) SetHudProperty(graphic, "color", fill);
                lastManaPalette = palette;
            }
            // Mana shows that many bars; 0 hides all of them.
            for (int index = 0; index < manaBars.Count; index++) manaBars[index].SetActive(index < rules.Mana);
            float fraction = Mathf.Clamp01((float)rules.HolyProgress);
            // The gauge fill is 91 units at full; a 0.5 fraction gives a width of 45.5.
            if (holyFill) holyFill.sizeDelta = new Vector2(91f * fraction, 16f);
            var holyColor = rules.HolyAvailable ? ManaHoly : ManaHolyUnready;
            if (holyGraphic) SetHudProperty(holyGraphic, "color", holyColor);
            foreach (var graphic in holyBorder) SetHudProperty(graphic, "color", holyColor);
        }
        private static void SetHudProperty(Component target, string name, object value) {
            // RawImage is loaded by name, so properties are set through reflection. A missing
            // property is skipped silently.
            target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.SetValue(target, value);
        }
        private bool BuildHud() {
            // throwOnError is true, so a missing UI assembly throws here and HudFailed handles it.
            DestroyHud(); Type rawType = Type.GetType("UnityEngine.UI.RawImage, UnityEngine.UI", true);
            var canvasObject = new GameObject("HostGreatWizard Mana Canvas", typeof(RectTransform), typeof(Canvas));
            hudCanvas = canvasObject.GetComponent<Canvas>();
            hudCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            hudCanvas.sortingOrder = 100;
            hud = new GameObject("HostGreatWizard Mana", typeof(RectTransform)); hud.SetActive(false);
            var rect = (RectTransform)hud.transform; rect.SetParent(canvasObject.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(1, 0); rect.pivot = new Vector2(1, 0); rect.sizeDelta = new Vector2(210, 198);
            CreateGraphic(rawType, "Mana background", Vector2.zero, new Vector2(210, 62), new Color(0.06f, 0.06f, 0.06f, 0.9f));
            CreateManaGraphic(rawType, "Mana bottom border", Vector2.zero, new Vector2(210, 4));
            CreateManaGraphic(rawType, "Mana top border", new Vector2(0, 58), new Vector2(210, 4));
            CreateManaGraphic(rawType, "Mana left border", new Vector2(0, 4), new Vector2(4, 54));
            CreateManaGraphic(rawType, "Mana right border", new Vector2(206, 4), new Vector2(4, 54));
            // Bar i starts at 14 + 18.3·i. Bar 9 spans 178.7 to 194.7, inside the right border at
            // 206.
            for (int i = 0; i < WizardRules.MaxMana; i++) manaBars.Add(CreateManaGraphic(rawType, "Mana " + (i + 1), new Vector2(14 + i * 18.3f, 15), new Vector2(16, 32)));
            // The holy gauge sits left of the mana box, spanning x from -123 to -18.
            CreateGraphic(rawType, "Holly Flush background", new Vector2(-123, 0), new Vector2(105, 31), new Color(0.06f, 0.06f, 0.06f, 0.9f));
            holyBorder.Add(CreateGraphic(rawType, "Holly Flush bottom border", new Vector2(-123, 0), new Vector2(105, 2), ManaHolyUnready).GetComponent(rawType));
            holyBorder.Add(CreateGraphic(rawType, "Holly Flush top border", new Vector2(-123, 29), new Vector2(105, 2), ManaHolyUnready).GetComponent(rawType));
            holyBorder.Add(CreateGraphic(rawType, "Holly Flush left border", new Vector2(-123, 2), new Vector2(2, 27), ManaHolyUnready).GetComponent(rawType));
            holyBorder.Add(CreateGraphic(rawType, "Holly Flush right border", new Vector2(-20, 2), new Vector2(2, 27), ManaHolyUnready).GetComponent(rawType));
            var fill = CreateGraphic(rawType, "Holly Flush fill", new Vector2(-116, 7.5f), new Vector2(0, 16), ManaHolyUnready);
            holyFill = (RectTransform)fill.transform; holyGraphic = fill.GetComponent(rawType);
            rect.SetAsLastSibling(); return true;
        }
        private void OnGUI() { try { DrawSpellLabel(); } catch (Exception error) { HudFailed(error); } }
        private void DrawSpellLabel() {
            if (!hud || !hud.activeInHierarchy || !RoleEnabled) return;
            if (spellStyle == null) spellStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow, wordWrap = false, richText = false, padding = new RectOffset() };
            ((RectTransform)hud.transform).GetWorldCorners(hudCorners);
            // For an overlay canvas, world corners are screen pixels. A box drawn 196 px wide
            // gives scale 0.933 and font size 30.
            float scale = (hudCorners[3].x - hudCorners[0].x) / 210f; if (scale <= 0) return;
            spellStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(32f * scale));
            spellStyle.normal.textColor = Color.white;
            // GUI state is saved and restored in finally, so other OnGUI users see no change.
            var matrix = GUI.matrix; var backgroundColor = GUI.color; var contentColor = GUI.contentColor; bool enabled = GUI.enabled; int depth = GUI.depth;
            try {
                GUI.matrix = Matrix4x4.identity; GUI.contentColor = Color.white; GUI.color = Color.white; GUI.enabled = true; GUI.depth = -101;
                // IMGUI measures y from the top, so the bottom-left corner's y is flipped against
                // Screen.height.
                GUI.Label(new Rect(hudCorners[0].x + 4f * scale, Screen.height - hudCorners[0].y - 108f * scale, 240f * scale, 42f * scale), SpellNames[(int)rules.Selected], spellStyle);
            } finally {
                GUI.matrix = matrix; GUI.color = backgroundColor; GUI.contentColor = contentColor; GUI.enabled = enabled; GUI.depth = depth;
            }
        }
        private GameObject CreateGraphic(Type rawType, string name, Vector2 position, Vector2 size, Color color) {
            var graphicObject = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)graphicObject.transform; rect.SetParent(hud.transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero; rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity; rect.anchoredPosition3D = new Vector3(position.x, position.y, 0); rect.sizeDelta = size;
            var graphic = graphicObject.AddComponent(rawType);
            SetHudProperty(graphic, "texture", Texture2D.whiteTexture);
            SetHudProperty(graphic, "uvRect", new Rect(0, 0, 1, 1));
            SetHudProperty(graphic, "material", null);
            SetHudProperty(graphic, "color", color);
            SetHudProperty(graphic, "raycastTarget", false);
            return graphicObject;
        }
        private GameObject CreateManaGraphic(Type rawType, string name, Vector2 position, Vector2 size) { var graphic = CreateGraphic(rawType, name, position, size, ManaBlue); manaColorGraphics.Add(graphic.GetComponent(rawType)); return graphic; }
        internal bool PhysicalStaffPowerEnabled { get { return RoleEnabled && WorldReady(); } }
        private static FieldInfo Field(Type type, string name) { return AccessTools.Field(type, name) ?? throw new MissingFieldException(type.Name, name); }
        private void Awake() {
            try {
                modEnabled = Config.Bind("General", "Enabled", true, "Enable the wizard for the local host or single player only.");
                nativeStaffCharge = Config.Bind("Effects", "UseNativeStaffCharge", true,
                    "Tiny stock staff charge effects for unmodded guests. Hold the spell key and look up to charge; retain native effects while full charge is held. False restores drone charge flashes.");
                switchKey = Config.Bind("Controls", "SwitchSpellKey", new KeyboardShortcut(KeyCode.R), "Short tap and release to switch spell while empty-handed. Hold this key while looking upward more than 50 degrees for 0.3 seconds to charge. Full charge stays ready when looking away; press Interact to fire.");
                InitializeGamepad();
                // network exists before Current is published, because the patches read
                // Current.network.
                network = new NativeNetwork(); harmony = new Harmony(Id); Current = this; harmony.PatchAll(typeof(Plugin).Assembly); GamepadControls.Install(harmony);
                RegisterRole();
                Logger.LogInfo("HostGreatWizard 0.7.18 loaded: hold spell key and look up to charge in 0.3 seconds, retain full charge. Holly Flush: 13-minute rechargeable gauge, cost 1 mana.");
            } catch (Exception error) { enabled = false; Logger.LogError(error); }
        }
        private bool WorldReady() {
            return GameManager.instance && RunManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.MenuLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
        }
        private bool ControlsReady() {
            var player = PlayerAvatar.instance;
            // keyboardControl 0 means no IMGUI control has keyboard focus.
            return WorldReady() && RoleEnabled && !HostRoleSeries.RoleMenu.InputBlocked && GameDirector.instance && !GameDirector.instance.DisableInput && GameDirector.instance.currentState == GameDirector.gameState.Main && Time.timeScale > 0 && player && PlayerController.instance && PhysGrabber.instance && InputManager.instance && !(bool)dead.GetValue(player) && !(bool)disabled.GetValue(player) && !(bool)tumbling.GetValue(player) && (bool)spawned.GetValue(player) && (float)inputDisabled.GetValue(PlayerController.instance) <= 0 && (!MenuManager.instance || (int)menuState.GetValue(MenuManager.instance) != 0) && (!ChatManager.instance || !(bool)chatActive.GetValue(ChatManager.instance)) && (!player.mapToolController || !(bool)mapActive.GetValue(player.mapToolController)) && GUIUtility.keyboardControl == 0;
        }
        private void LateUpdate() {
            try {
                gamepad?.Tick();
                // Outside a host-run game, every effect is torn down and the session and stage are
                // cleared, so returning starts fresh.
                if (!GameManager.instance || !RunManager.instance || SemiFunc.MenuLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) { DestroyChargeEffects(); DestroyGuestChargeCarrier(); ResetHolyField(); DestroyHud(); castInput.Cancel(rules); session = null; stage = null; return; }
                object nextSession = SemiFunc.IsMultiplayer() ? network.Room : RunManager.instance;
                // A new room or run replaces the rules entirely.
                if (session != nextSession) { session = nextSession; rules = new WizardRules(); castInput.Cancel(rules); DestroyChargeEffects(); DestroyGuestChargeCarrier(); ResetHolyField(); }
                // A new level generator marks a level change for the same rules.
                if (stage != LevelGenerator.Instance) { stage = LevelGenerator.Instance; rules.BeginLevel(); DestroyHud(); castInput.Cancel(rules); DestroyChargeEffects(); DestroyGuestChargeCarrier(); ResetHolyField(); }
                bool worldReady = WorldReady();
                if (worldReady && SemiFunc.RunIsLevel() && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main) rules.TickLevel(Time.deltaTime);
                if (worldReady && RoleEnabled) rules.Recover(Time.deltaTime);
                bool controls = ControlsReady(), emptyHanded = controls && EmptyHands();
                if (!RoleEnabled || !worldReady) DestroyChargeEffects();
                if (worldReady && RoleEnabled) FindSpellSources();
                double chargeDuration = ChargeDuration();
                bool interactHeld = InputManager.instance && InputManager.instance.KeyHold(InputKey.Interact, false);
                // Step returns true on the frame a cast should fire. It is blocked when hands are
                // full or an interaction was just seen.
                if (castInput.Step(rules, controls, SpellModifierHeld(), LookingUp(), interactHeld, Time.deltaTime, chargeDuration, !emptyHanded, interactionGate.IsBlocked(Time.frameCount, Time.time))) {
                    if (rules.HolySelected) CastHoly(); else CastProjectile();
                }
                UpdateHolyField();
                UpdateChargeEffects(controls, chargeDuration); UpdateHostChargeAudio(controls, chargeDuration);
                // Guest effects require empty hands as well as ready controls.
                UpdateGuestChargeEffects(emptyHanded, chargeDuration); UpdateGuestStaffEffects(emptyHanded);
                UpdateHolyEffects(); UpdateHud(controls);
            }
            catch (Exception error) {
                // After any failure the cast is ended and input cancelled, so no charge or busy
                // state survives.
                rules.EndCast(); castInput.Cancel(rules); DestroyChargeEffects(); DestroyGuestChargeCarrier(); ResetHolyField();
                // Error logs are limited to one every 10 seconds.
                if (Time.unscaledTime >= nextWarning) { nextWarning = Time.unscaledTime + 10; Logger.LogError("Wizard operation failed: " + error); }
            }
        }
        private bool SpellModifierHeld() {
            return gamepad.Held(switchKey.Value, gamepadSpell.Value);
        }
        private bool LookingUp() {
            var player = PlayerAvatar.instance;
            var camera = player ? player.localCamera : null;
            var viewport = camera ? camera.GetOverrideTransform() : null;
            return viewport && WizardRules.IsLookingUp(viewport.eulerAngles.x);
        }
        private void CommitCast() { rules.Commit(); }
        internal void ObserveInteractionPrompt(string raw, string localized) {
            // Interact presses that belong to an interaction prompt are recorded, so they do not
            // also fire a spell.
            if (InteractionFireGate.IsInteractionPrompt(raw, localized)) ObserveLocalInteraction();
        }
        internal void ObserveLocalInteraction() { interactionGate.Observe(Time.frameCount, Time.time); }
        private void OnDestroy() {
            // The role is unregistered before cleanup; the finally block still destroys the HUD
            // and removes patches if cleanup throws.
            HostRoleSeries.RoleMenu.Unregister(Id);
            try { DestroyChargeEffects(); DestroyGuestChargeCarrier(); ResetHolyField(); } finally { DestroyHud(); harmony?.UnpatchSelf(); if (Current == this) Current = null; }
        }
        private void OnDisable() {
            try { DestroyChargeEffects(); DestroyGuestChargeCarrier(); ResetHolyField(); } finally { HideHud(); castInput.Cancel(rules); }
        }
        private bool RoleEnabled {
            get { return isActiveAndEnabled && modEnabled != null && modEnabled.Value && HostRoleSeries.RoleMenu.IsSelected(Id); }
        }
        private void RegisterRole() {
            HostRoleSeries.RoleMenu.Register(Id, "Great Wizard", "Hold L1 / R + look up: charge 0.3s. Interact: fire. L1 / R tap: switch. Holly Flush: 13-minute gauge, costs 1 mana, reusable after refill.", 1,
                () => isActiveAndEnabled && modEnabled.Value, ApplyRole);
        }
        private void ApplyRole(bool active) {
            // Only deactivation needs work; activation is handled by the next LateUpdate.
            if (active) return;
            ResetHolyField();
            rules.CancelCharge(); DestroyChargeEffects(); DestroyGuestChargeCarrier(); HideHud(); castInput.Cancel(rules);
        }
        private double ChargeDuration() {
            return WizardRules.ChargeSeconds(rules.Selected);
        }
        private bool Aim(out Vector3 origin, out Quaternion rotation) {
            origin = default(Vector3); rotation = Quaternion.identity;
            var player = PlayerAvatar.instance; var grabber = PhysGrabber.instance; var camera = grabber ? cameraField.GetValue(grabber) as Camera : null;
            if (!player || !camera) return false;
            var light = player.flashlightController; var lightAnchor = light ? light.FollowTransformClient : null;
            if (!player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform) return false;
            Vector3 eyes = player.PlayerVisionTarget.VisionTransform.position;
            bool crouching = (bool)muzzleCrouching.GetValue(player) || (bool)muzzleCrawling.GetValue(player);
            if (!SpellMuzzle.TryPosition(crouching, eyes, lightAnchor, out origin)) return false;
            origin = SpellMuzzle.ForwardOffset(crouching, origin, camera.transform.forward);
            Ray lookRay = camera.ViewportPointToRay(new Vector3(.5f, .5f, 0));
            Vector3 aim = lookRay.origin + lookRay.direction * 50f;
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            // Hits are taken nearest first. The first one not belonging to the local player
            // becomes the aim point, otherwise 50 units ahead.
            foreach (var hit in Physics.RaycastAll(lookRay, 50f, mask | LayerMask.GetMask("Enemy"), QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
                if (hit.collider.GetComponentInParent<PlayerAvatar>() != player && !hit.collider.GetComponentInParent<PlayerController>()) { aim = hit.point; break; }
            }
            var wall = origin - eyes;
            if (wall.sqrMagnitude > .001f) {
                // If geometry lies between the eyes and the muzzle, the origin is pulled back 0.06
                // units in front of it.
                foreach (var hit in Physics.RaycastAll(eyes, wall.normalized, wall.magnitude, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
                    if (hit.collider.GetComponentInParent<PlayerAvatar>() != player && hit.collider.GetComponentInParent<PlayerController>() != PlayerController.instance) { origin = hit.point - wall.normalized * .06f; break; }
                }
            }
            var direction = aim - origin;
            // The dot product uses the unnormalised direction. Aim points behind or nearly beside
            // the camera fall back to camera forward.
            if (Vector3.Dot(direction, camera.transform.forward) < .05f) direction = camera.transform.forward;
            if (!Finite(origin) || !Finite(direction)) return false;
            rotation = Quaternion.LookRotation(direction, camera.transform.up);
            return true;
        }
        private static bool Finite(Vector3 vector) { return !float.IsNaN(vector.x) && !float.IsInfinity(vector.x) && !float.IsNaN(vector.y) && !float.IsInfinity(vector.y) && !float.IsNaN(vector.z) && !float.IsInfinity(vector.z); }
        private void CastProjectile() {
            GameObject spawned = null; bool launched = false;
            try {
                var prefab = projectiles[(int)rules.Selected];
                if (prefab == null || !prefab.IsValid() || !prefab.Prefab.GetComponent<SlowProjectile>()) return;
                Vector3 origin; Quaternion rotation; if (!Aim(out origin, out rotation)) return;
                spawned = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(prefab, origin, rotation); if (!spawned) throw new InvalidOperationException("Native projectile did not spawn.");
                var projectile = spawned.GetComponent<SlowProjectile>(); var player = PlayerAvatar.instance;
                projectilePlayer.SetValue(projectile, player); projectile.investigateRadiusOnHit = 24f;
                // Void projectiles carry the on-hit prefab and a component naming the caster.
                if (rules.Selected == Spell.Void) { projectile.prefabToInstantiateOnHit = voidOnHit; spawned.AddComponent<WizardVoidOwner>().Caster = player; }
                projectile.SetSpawner(player.gameObject);
                foreach (var hurt in spawned.GetComponentsInChildren<HurtCollider>(true)) {
                    hurtPlayer.SetValue(hurt, player);
                    bool area = hurt == projectile.areaOfEffectHurtCollider || hurt.GetComponentInParent<SemiAreaOfEffect>();
                    // Whether the caster is ignored depends on the spell and on whether this
                    // collider is area damage.
                    if (WizardRules.IgnoreCaster(rules.Selected, area)) hurt.ignorePlayers.Add(player);
                }
                // launched is set before Launch so that an exception from Launch or the later call
                // cannot destroy a projectile already in flight. CommitCast comes first so mana is
                // spent only once every part has been configured.
                CommitCast(); launched = true; projectile.Launch(rotation * Vector3.forward); SemiFunc.PlayerShopKeeperShotGunHost(player);
            } finally { if (!launched && spawned) network.Destroy(spawned); rules.EndCast(); }
        }
    }
}

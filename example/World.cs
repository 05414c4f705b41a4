/*
 * Builds the scene the example runs in, in a fixed order. It clears static engine, network and
 * role-menu state and points BepInEx at the config folder. It then adds the managers and builds
 * the three staffs and the drone as inactive templates registered with ItemManager. Next it loads
 * Level 1 and spawns the host, enemies and a crate, and only then adds the Plugin and runs 0.1
 * seconds. Run is the only clock, stepping in fixed 1/60 s frames, while GoMultiplayer and
 * GrabStaff change the world later when Session asks.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HostGreatWizard;
using HostRoleSeries;
using Photon.Pun;
using UnityEngine;

namespace HostGreatWizard.Example {
    /// <summary>
    /// The small stand-in world the host plays in: the game's managers, a generated level in its main state,
    /// the local host, the three staffs and the drone in the game's item list, enemies at set distances, and
    /// the plugin loaded as BepInEx loads it.
    /// </summary>
    public sealed class World {
        /// <summary>
        /// Run rounds every duration to a whole number of these steps.
        /// </summary>
        public const float Frame = 1f / 60f;
        /// <summary>
        /// Prefabs is inactive, so templates under it stay inactive in the scene. Loader is the
        /// object that carries the Plugin.
        /// </summary>
        public readonly GameObject Managers, Prefabs, Loader;
        public readonly Plugin Plugin;
        public readonly PlayerAvatar Host;
        public readonly List<Enemy> Enemies = new List<Enemy>();
        public readonly Dictionary<string, GameObject> Staffs = new Dictionary<string, GameObject>();
        public readonly PhysGrabObject Crate;
        /// <summary>
        /// Both stay null until GoMultiplayer runs.
        /// </summary>
        public PlayerAvatar Guest, Fallen;

        public World(string configFolder) {
            // Statics outlive a World, so they are reset first to give every new World a clean
            // start.
            EngineLoop.Reset(); PhotonNetwork.Reset(); RoleMenu.InputBlocked = false;
            // Must come before the Plugin is added, because BaseUnityPlugin reads Paths.ConfigPath
            // in its constructor.
            Paths.ConfigPath = configFolder;
            Managers = new GameObject("Managers", typeof(GameManager), typeof(RunManager), typeof(GameDirector), typeof(MenuManager),
                typeof(ChatManager), typeof(AudioManager), typeof(ItemManager), typeof(InputManager));
            // The holder is deactivated before any template is parented to it.
            Prefabs = new GameObject("Prefabs"); Prefabs.SetActive(false);
            // Staffs keys become Roll, Zero Gravity and Void, which GrabStaff matches by prefix.
            Staff<ItemStaffTorque>("Roll", 0); Staff<ItemStaffZeroGravity>("Zero Gravity", 1); Staff<ItemStaffVoid>("Void", 2);
            var drone = Prefab("Item Drone Zero Gravity", typeof(Rigidbody), typeof(PhysGrabObject), typeof(ItemAttributes), typeof(ItemDrone));
            drone.GetComponent<ItemDrone>().teleportParticles = Particles(drone, "Particles");
            Register("Drone", drone);
            RunManager.instance.ChangeLevel("Level 1", LevelType.Level);
            Host = PlayerAvatar.Spawn("Host", Vector3.zero, true);
            // Enemies stand along +z at 5, 9 and 25 units from the host, who is at the origin.
            foreach (var (name, distance) in new[] { ("Grunt", 5f), ("Brute", 9f), ("Watcher", 25f) })
                Enemies.Add(Enemy.Spawn(name, new Vector3(0, 0, distance), 100));
            Crate = new GameObject("Crate", typeof(Rigidbody), typeof(PhysGrabObject)).GetComponent<PhysGrabObject>();
            Crate.transform.position = new Vector3(1, 0, 1);
            Loader = new GameObject("BepInEx_Manager");
            Plugin = Loader.AddComponent<Plugin>();
            // The 0.1 s run is six frames, enough for the level to generate and the director to
            // reach Main.
            Run(0.1f);
        }
        /// <summary>
        /// Runs round(seconds / Frame) steps and never fewer than one. Run(0.1f) runs 6 steps,
        /// while Run(Frame), Run(0) and negative times each run 1.
        /// </summary>
        public void Run(float seconds) { for (int i = 0; i < Mathf.Max(1, Mathf.RoundToInt(seconds / Frame)); i++) EngineLoop.Step(Frame); }

        // A room with a guest beside the host and a dead player whose death head lies 4 units away.
        public void GoMultiplayer() {
            PhotonNetwork.CreateRoom("Wizard Room", "Host");
            PhotonNetwork.AddPlayer("Guest"); PhotonNetwork.AddPlayer("Fallen");
            Guest = PlayerAvatar.Spawn("Guest", new Vector3(2, 0, 0), false);
            Fallen = PlayerAvatar.Spawn("Fallen", new Vector3(-4, 0, 0), false);
            // Fallen runs one frame alive before PlayerDeath.
            Run(Frame); Fallen.PlayerDeath();
        }
        // The host picks up a real staff lying in the level; Interact then fires it as the game does.
        public GameObject GrabStaff(string spell) {
            // Takes the first key that starts with the word, ignoring case, so z picks Zero
            // Gravity. A word that matches no key makes First throw.
            var prefab = Staffs.First(staff => staff.Key.StartsWith(spell, System.StringComparison.OrdinalIgnoreCase)).Value;
            var staff = Object.Instantiate(prefab, Host.transform.position + Vector3.forward, Quaternion.identity);
            Host.physGrabber.Grab(staff.GetComponent<PhysGrabObject>());
            return staff;
        }

        /// <summary>
        /// Each staff template gets charge and loaded particles and a one-second clip for each of
        /// its five sounds. It also gets a projectile with a hit collider and an area blast, plus
        /// an explosion. The void staff additionally gets a field template, and the finished staff
        /// is stored in Staffs and registered as an item.
        /// </summary>
        private void Staff<T>(string spell, int kind) where T : ItemStaff {
            var prefab = Prefab("Item Staff " + spell, typeof(Rigidbody), typeof(PhysGrabObject), typeof(ItemAttributes), typeof(T));
            var staff = prefab.GetComponent<T>();
            staff.chargeParticles = Particles(prefab, spell + " Charge"); staff.loadedParticles = Particles(prefab, spell + " Loaded");
            foreach (var sound in new[] { staff.soundChargeStart, staff.soundChargeFull, staff.soundChargeLoop, staff.soundLoadedLoop, staff.soundLoadedLowLoop })
                sound.Sounds = new[] { AudioClip.Create(spell + " sound", 44100, 1, 44100, false) };
            var projectile = Prefab(spell + " Projectile", typeof(SlowProjectile));
            var shot = projectile.GetComponent<SlowProjectile>();
            // The direct hit has radius 1 and deals 30 to enemies and 20 to players. The blast has
            // radius 3 and deals 10 to each.
            shot.hurtCollider = Hurt(projectile, "Hit", 1f, 30, 20, false).gameObject;
            shot.areaOfEffectHurtCollider = Hurt(projectile, "Blast", 3f, 10, 10, true);
            shot.explosionPrefab = Particles(Prefab(spell + " Explosion"), "Burst").gameObject;
            // Paths are built from object names, as in Projectiles/Roll Projectile.
            staff.projectilePrefab = new PrefabRef(projectile, "Projectiles/" + projectile.name);
            if (staff is ItemStaffVoid voidStaff) {
                var field = Prefab("Void Field", typeof(SlowWalkerAttack));
                var pain = Hurt(field, "Void Pain", 6f, 10, 10, true); pain.hurtOnUpdate = true;
                voidStaff.onHitPrefab = new PrefabRef(field, "Effects/Void Field");
                voidStaff.activeParticles = Particles(prefab, "Void Active");
            }
            Staffs[spell] = prefab; Register("Staff " + spell, prefab);
        }
        /// <summary>
        /// worldPositionStays false keeps each template's local position at zero under the holder.
        /// </summary>
        private GameObject Prefab(string name, params System.Type[] components) {
            var prefab = new GameObject(name, components); prefab.transform.SetParent(Prefabs.transform, false); return prefab;
        }
        private void Register(string name, GameObject prefab) { ItemManager.instance.itemList.Add(Item.Create(name, prefab, "Items/" + prefab.name)); }
        private static ParticleSystem Particles(GameObject parent, string name) {
            var child = new GameObject(name); child.transform.SetParent(parent.transform, false);
            // Turning off playOnAwake means effects start only when something calls Play.
            var particles = child.AddComponent<ParticleSystem>(); var main = particles.main; main.playOnAwake = false; return particles;
        }
        private static HurtCollider Hurt(GameObject parent, string name, float radius, int enemyDamage, int playerDamage, bool area) {
            var child = new GameObject(name); child.transform.SetParent(parent.transform, false);
            var hurt = child.AddComponent<HurtCollider>(); hurt.radius = radius; hurt.enemyDamage = enemyDamage; hurt.playerDamage = playerDamage;
            if (area) child.AddComponent<SemiAreaOfEffect>();
            return hurt;
        }
    }
}

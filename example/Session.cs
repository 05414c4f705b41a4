/*
 * Drives the example world from typed lines. Run splits a line into words and switches on the
 * lowercased first word to change input, the scene, the network room or the run. It then advances
 * the world through World.Run, never by less than one frame, and prints the one-line report built
 * by State. State finds the plugin's HUD, charge effects and audio by object name, and lists live
 * projectiles, void fields, enemies, players and the guest-bound messages recorded since its
 * previous call. The sent counter is the only state that State carries between calls, and the
 * prompt and machine fields keep the objects this session created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HostRoleSeries;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HostGreatWizard.Example {
    /// <summary>
    /// Runs one typed command a line as the host's act, runs frames, and reports what the world shows.
    /// </summary>
    public sealed class Session {
        /// <summary>
        /// Printed by the help command; nothing ties this text to the switch in Run, so a new verb
        /// has to be added in both places.
        /// </summary>
        public const string Help = @"commands (one a line):
  role <name>|none        pick a role in the role menu, e.g. role Great Wizard
  key down|up             press or release the spell key (R)
  pad down|up <button>    press or release a pad button (L1, R1, or a control name such as buttonSouth)
  interact                press Interact (E) for a frame
  look <degrees>          camera pitch, degrees up (negative looks down)
  wait <seconds>          run frames at 60 per second
  hold | drop             the host grabs or releases a crate
  prompt on|off           an interaction prompt ([interact]) beside the host
  machine                 a cosmetic machine beside the host
  staff <spell>           the host picks up a real staff (roll, zero, void); Interact fires it
  hurt <player> <amount>  hurt a player (Host, Guest, Fallen)
  multiplayer             a room with a guest and a dead player with a death head
  guestgrab               the guest tries to grab the hidden staff carrier
  losehost                the guest becomes the room's master client
  level | menu | newrun   the next level, the main menu, a new run
  unload                  remove the plugin
  status | help | quit";
        public readonly World World;
        private readonly TextWriter output;
        /// <summary>
        /// How many PhotonNetwork.Sent entries have already been reported. State skips that many
        /// entries and then moves this count to the end of the list.
        /// </summary>
        private int sent;
        /// <summary>
        /// Objects made beside the host. The prompt command always replaces prompt, while machine
        /// is made only once and then kept.
        /// </summary>
        private GameObject prompt, machine;
        public Session(World world, TextWriter output) { World = world; this.output = output; }

        /// <summary>Runs one command; false once the user quits.</summary>
        public bool Run(string line) {
            // Splitting with empty entries removed makes repeated spaces count as one. A blank
            // line yields no words and is ignored without running a frame.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            // verb and arg are lowercased for matching, but rest keeps the typed case of
            // everything after the verb. For example, role Great Wizard gives verb role, arg great
            // and rest Great Wizard. arg is empty when there is no second word.
            string verb = words[0].ToLowerInvariant(), rest = string.Join(" ", words.Skip(1)), arg = words.Length > 1 ? words[1].ToLowerInvariant() : "";
            switch (verb) {
                case "quit": case "exit": return false;
                case "help": output.WriteLine(Help); return true;
                // status runs no frame and only falls through to the report.
                case "status": break;
                // none passes null to RoleMenu.Choose, and any other text passes the whole rest as
                // the role name. The returned flag chooses which message is printed.
                case "role": output.WriteLine(RoleMenu.Choose(arg == "none" ? null : rest) ? "role menu: " + (arg == "none" ? "no role" : rest) : "role menu: " + rest + " is not available"); World.Run(World.Frame); break;
                case "key": Input.SetKey(KeyCode.R, arg == "down"); World.Run(World.Frame); break;
                // Without a third word the button is L1, which PadControl maps to leftShoulder.
                // Any second word other than down releases the button, as it does for key.
                case "pad": Gamepad.current.SetButton(PadControl(words.Length > 2 ? words[2] : "L1"), arg == "down"); World.Run(World.Frame); break;
                // E is held for one frame and released on the next, so it is not left down for
                // later commands.
                case "interact": Input.SetKey(KeyCode.E, true); World.Run(World.Frame); Input.SetKey(KeyCode.E, false); World.Run(World.Frame); break;
                // The pitch is negated because a positive rotation about x tilts a Unity camera
                // down. So look 30 tilts up by 30 degrees, and look with no number levels the
                // camera at 0.
                case "look": World.Host.localCamera.transform.localRotation = Quaternion.Euler(-Number(words, 1), 0, 0); World.Run(World.Frame); break;
                // World.Run steps at least one frame, so wait 0, or wait with no number, still
                // advances one frame.
                case "wait": World.Run(Number(words, 1)); break;
                case "hold": output.WriteLine("host grab: " + World.Host.physGrabber.Grab(World.Crate)); World.Run(World.Frame); break;
                case "drop": World.Host.physGrabber.Release(); World.Run(World.Frame); break;
                case "prompt":
                    // Unity's bool conversion is false for both null and destroyed objects. So
                    // prompt off only removes the old door, and prompt on replaces it instead of
                    // adding a second one.
                    if (prompt) UnityEngine.Object.Destroy(prompt);
                    // InfoTextTrigger.Activate replaces the [interact] marker with the key name
                    // that InputManager reports.
                    if (arg == "on") { prompt = Beside("Door", typeof(InfoTextTrigger)); prompt.GetComponent<InfoTextTrigger>().infoText = "[interact] Open door"; }
                    World.Run(World.Frame); break;
                case "machine": if (!machine) machine = Beside("Cosmetic Machine", typeof(CosmeticShopMachine)); World.Run(World.Frame); break;
                case "staff": World.GrabStaff(arg); World.Run(World.Frame); break;
                // The amount is the third word cast to int, which truncates toward zero, so hurt
                // Host 12.7 deals 12. Guest and Fallen exist only after multiplayer; before that,
                // Player throws for them.
                case "hurt": Player(arg).playerHealth.Hurt((int)Number(words, 2), false); World.Run(World.Frame); break;
                case "multiplayer": World.GoMultiplayer(); World.Run(World.Frame); break;
                case "guestgrab":
                    // The carrier is the first ItemStaff whose component is disabled. If there is
                    // none, the result is null and the no staff carrier line is printed.
                    var carrier = UnityEngine.Object.FindObjectsOfType<ItemStaff>().FirstOrDefault(staff => !staff.enabled);
                    // World.Guest is set only by GoMultiplayer, so when a carrier exists this
                    // command needs multiplayer first.
                    output.WriteLine(carrier ? "guest grab of the staff carrier: " + (World.Guest.physGrabber.Grab(carrier.GetComponent<PhysGrabObject>()) ? "held" : "refused") : "no staff carrier");
                    World.Run(World.Frame); break;
                // First throws unless the room holds a player named Guest, so multiplayer must run
                // first.
                case "losehost": PhotonNetwork.SetMasterClient(PhotonNetwork.PlayerList.First(player => player.NickName == "Guest")); World.Run(World.Frame); break;
                // ChangeLevel raises levelsLoaded, which is 1 after World is built, so the first
                // level command loads Level 2. menu raises the count too. The 0.1 s run is six
                // frames, enough for the new level to generate and for the director to pass Load
                // and Start.
                case "level": RunManager.instance.ChangeLevel("Level " + (RunManager.instance.levelsLoaded + 1), LevelType.Level); World.Run(0.1f); break;
                case "menu": RunManager.instance.ChangeLevel("Main Menu", LevelType.Menu); World.Run(0.1f); break;
                case "newrun":
                    // DestroyImmediate drops the old RunManager and its level count at once. The
                    // new component's ChangeLevel then leaves levelsLoaded at 1, so the next level
                    // command loads Level 2.
                    UnityEngine.Object.DestroyImmediate(RunManager.instance);
                    World.Managers.AddComponent<RunManager>().ChangeLevel("Level 1", LevelType.Level); World.Run(0.1f); break;
                // World.Loader is the object that carries the Plugin component, so destroying it
                // removes the plugin. The frame run afterwards lets the destruction take effect.
                case "unload": UnityEngine.Object.Destroy(World.Loader); World.Run(World.Frame); break;
                // Unknown verbs print a hint and return without running a frame or printing the
                // report.
                default: output.WriteLine("unknown command: " + line.Trim() + " (help lists them)"); return true;
            }
            // Every handled verb except quit and help ends here, so the report always reflects the
            // frames that command just ran.
            output.WriteLine(State());
            return true;
        }

        /// <summary>One line of what the host sees and what guests were sent since the last command.</summary>
        public string State() {
            // The invariant culture keeps a decimal point on any machine, as in t=1.25s.
            var parts = new List<string> { "t=" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + "s" };
            var hud = GameObject.Find("HostGreatWizard Mana");
            if (hud && hud.activeInHierarchy) {
                // Mana pips are the RawImage children named Mana followed by a digit, which leaves
                // out parts such as Mana top border. Their count is shown out of 10.
                var bars = hud.GetComponentsInChildren<RawImage>().Where(image => image.name.StartsWith("Mana ") && char.IsDigit(image.name[5])).ToList();
                var fill = GameObject.Find("HostGreatWizard Mana").transform.Find("Holly Flush fill") as RectTransform;
                // A fill width of 91 counts as 100%, so a sizeDelta.x of 45.5 shows 50%. If the
                // fill is missing the gauge shows ?. Palette turns the border colour into a name.
                parts.Add("HUD: spell=" + string.Join("/", GUI.Drawn) + " mana=" + bars.Count + "/10 colour=" + Palette(hud.transform.Find("Mana top border").GetComponent<RawImage>().color)
                    + " gauge=" + (fill ? (fill.sizeDelta.x / 91f * 100f).ToString("0", CultureInfo.InvariantCulture) + "%" : "?"));
            } else parts.Add("HUD: hidden");
            var effects = GameObject.Find("HostGreatWizard Body Charge Effects");
            // Only systems that are playing and sit directly under the effects object are listed,
            // with (Clone) removed from their names.
            if (effects) parts.Add("charge effects: " + string.Join(", ", effects.GetComponentsInChildren<ParticleSystem>().Where(p => p.isPlaying && p.transform.parent == effects.transform).Select(p => p.name.Replace("(Clone)", ""))));
            var audio = GameObject.Find("HostGreatWizard Local Staff Audio");
            // Looping sources are marked, which tells a held charge sound apart from a one-shot.
            if (audio) parts.Add("charge sounds: " + string.Join(", ", audio.GetComponentsInChildren<AudioSource>().Where(s => s.isPlaying).Select(s => s.name + (s.loop ? " (loop)" : ""))));
            // Exploded projectiles are skipped. The owner shown is playerCausingHurt, or nobody
            // when it is unset.
            foreach (var shot in UnityEngine.Object.FindObjectsOfType<SlowProjectile>().Where(shot => !shot.exploded))
                parts.Add("projectile " + shot.name.Replace("(Clone)", "") + " by " + (shot.playerCausingHurt ? shot.playerCausingHurt.playerName : "nobody") + " at " + shot.transform.position);
            foreach (var field in UnityEngine.Object.FindObjectsOfType<SlowWalkerAttack>())
                parts.Add("void field pulled: " + (field.playersPulled.Count == 0 ? "nobody" : string.Join(", ", field.playersPulled.Distinct().Select(p => p.playerName))));
            parts.Add("enemies: " + string.Join(", ", World.Enemies.Select(e => e.name + " " + (e.GetComponent<EnemyHealth>().dead ? "dead" : e.GetComponent<EnemyHealth>().healthCurrent + "hp"))));
            parts.Add("players: " + string.Join(", ", PlayerAvatar.all.Select(p => p.playerName + " " + (p.deadSet ? "dead" : p.playerHealth.health + "hp") + (p.isTumbling ? " tumbling" : ""))));
            // Only entries added since the previous call are shown; sent then moves to the end of
            // the list.
            var news = PhotonNetwork.Sent.Skip(sent).ToList(); sent = PhotonNetwork.Sent.Count;
            // Identical method and target pairs are counted, so three of the same call show once
            // with x3.
            if (news.Count > 0) parts.Add("sent to guests: " + string.Join(", ", news.GroupBy(rpc => rpc.Method + " " + rpc.Target).Select(g => g.Key + " x" + g.Count())));
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Names a colour by the first of four known colours whose red, green and blue differences
        /// sum to less than 0.02, ignoring alpha. The Color32 bytes become 0 to 1 floats, so 236 is
        /// about 0.925. Any other colour falls back to Color.ToString.
        /// </summary>
        private static string Palette(Color color) {
            var names = new Dictionary<string, Color> { ["normal"] = new Color(0.15f, 0.55f, 1f), ["charged"] = new Color(0.6f, 0.82f, 1f), ["holy ready"] = new Color32(236, 255, 25, 255), ["holy charging"] = new Color32(230, 233, 136, 255) };
            return names.Where(pair => Mathf.Abs(pair.Value.r - color.r) + Mathf.Abs(pair.Value.g - color.g) + Mathf.Abs(pair.Value.b - color.b) < 0.02f).Select(pair => pair.Key).FirstOrDefault() ?? color.ToString();
        }
        /// <summary>
        /// L1 and R1, in any case, become shoulder control names, and any other name passes through
        /// unchanged, such as buttonSouth.
        /// </summary>
        private static string PadControl(string name) { return name.ToUpperInvariant() == "L1" ? "leftShoulder" : name.ToUpperInvariant() == "R1" ? "rightShoulder" : name; }
        /// <summary>
        /// The invariant culture accepts 1.5 but not 1,5. A missing word gives 0, and text that is
        /// not a number throws FormatException out of Run.
        /// </summary>
        private static float Number(string[] words, int index) { return words.Length > index ? float.Parse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture) : 0f; }
        /// <summary>
        /// Matches names ignoring case, and First throws when no player matches.
        /// </summary>
        private PlayerAvatar Player(string name) { return PlayerAvatar.all.First(p => string.Equals(p.playerName, name, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// The new object and its component are placed one unit along world x from the host.
        /// </summary>
        private GameObject Beside(string name, Type type) {
            var thing = new GameObject(name, type); thing.transform.position = World.Host.transform.position + Vector3.right; return thing;
        }
    }
}

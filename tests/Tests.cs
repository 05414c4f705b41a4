/*
 * Runs end-to-end and unit tests for the Great Wizard role. Sessions writes a config into a fresh
 * temp folder, builds a World and Session on it, and drives play through semicolon-separated
 * script commands. It then checks the text of Session.State, GUI.Drawn, the RPCs recorded in
 * PhotonNetwork.Sent and the live scene objects. Rules calls WizardRules, WizardInput and the
 * smaller helpers directly, with chosen times and flags. Parallel runs are switched off because
 * the tests swap Console streams, set RoleMenu.InputBlocked and read those shared recorders and
 * scene-wide searches.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using HostGreatWizard;
using HostGreatWizard.Example;
using HostRoleSeries;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Sessions;
using static HostGreatWizard.PhysicalStaffDamage;
using static HostGreatWizard.VoidCasterProtection;
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Receiver for SinglePlayerRpc: Ping adds its value to got, so the test can see whether an RPC was
/// delivered locally and how often.
/// </summary>
public class Rpcs : MonoBehaviour { public int got; void Ping(int value, PhotonMessageInfo info) { got += value; } }

public class Sessions {
    /// <summary>
    /// Tap, Charge and Hidden start with a semicolon so they can be appended straight to Role or to
    /// each other. Charge holds the key for 0.4 s while looking at 60, which is longer than the 0.3
    /// s full-charge time the Rules tests use. Hidden is the state text expected when the HUD is
    /// not drawn.
    /// </summary>
    const string Role = "role Great Wizard", Tap = ";key down;key up", Charge = ";look 60;key down;wait 0.4;key up;look 0", Hidden = "HUD: hidden | enemies";
    /// <summary>
    /// Each call writes the four config keys from its arguments into a new temp subdirectory, so
    /// runs never share a config file. An empty commands string still runs one empty command,
    /// because "".Split(';') yields one empty element.
    /// </summary>
    internal static Session Play(string commands, bool on = true, bool native = true, bool suppress = true, TextWriter log = null, string button = "L1") {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, Plugin.Id + ".cfg"), $"[General]\nEnabled = {on}\n[Effects]\nUseNativeStaffCharge = {native}\n[Controls]\nGamepadSpellButton = {button}\nSuppressConflictingGamepadActions = {suppress}");
        var session = new Session(new World(folder), log ?? TextWriter.Null); Run(session, commands); return session;
    }
    static void Run(Session session, string commands) { foreach (var command in commands.Split(';')) session.Run(command); }
    Session session; PlayerAvatar Host => session.World.Host;
    void Enter(string commands) => Run(session, commands);
    void StateShows(string text) => Assert.Contains(text, session.State());
    /// <summary>
    /// Counts only RPCs sent to Others, or with others false only those sent to All; calls aimed at
    /// any other target are counted by neither form.
    /// </summary>
    static int Sent(string method, bool others = true) => PhotonNetwork.Sent.Count(r => r.Method == method && r.Target == (others ? RpcTarget.Others : RpcTarget.All));
    /// <summary>
    /// Exploded projectiles are left out, so after a cast this lists only shots still in flight.
    /// </summary>
    static SlowProjectile[] Shots => UnityEngine.Object.FindObjectsOfType<SlowProjectile>().Where(p => !p.exploded).ToArray();
    [Theory, InlineData("L1"), InlineData("LB")]
    public void Load(string button) {
        // Console output is captured to find the load message and is restored in finally, so later
        // tests still write to the real console even if Play throws.
        var log = new StringWriter(); var old = Console.Out; Console.SetOut(log); try { Play("", button: button); } finally { Console.SetOut(old); }
        Assert.Contains("0.7.18 loaded", log.ToString());
        Assert.Contains(RoleMenu.Roles, r => r.Id == Plugin.Id && r.Name == "Great Wizard"); Assert.True(Harmony.HasAnyPatches(Plugin.Id));
    }
    [Theory, InlineData(true, "role none"), InlineData(true, "unload"), InlineData(false, "")]
    public void RoleOff(bool on, string off) {
        session = Play(Role + ";look 60;key down;wait 0.4", on);
        Assert.Equal(on, session.State().Contains("Roll Loaded"));
        Enter(off + ";wait 0.1"); StateShows(Hidden); Assert.Equal(off != "unload", RoleMenu.Roles.Any(r => r.Id == Plugin.Id));
    }
    [Fact] public void Switch() {
        // A 0.6 s hold followed by release leaves Roll selected, so a long press does not switch
        // spells.
        session = Play(Role + ";key down;wait 0.6;key up");
        // Concat and Select are deferred, so each Enter(Tap) runs only when Assert.Equal
        // enumerates seen. The first entry is read eagerly, before any tap, and the rest follow
        // one tap each.
        var seen = new[] { GUI.Drawn.Single() }.Concat(Enumerable.Range(0, 4).Select(_ => { Enter(Tap); return GUI.Drawn.Single(); }));
        Assert.Equal(new[] { "Roll", "Zero Gravity", "Void", "Holly Flush", "Roll" }, seen);
    }
    [Fact] public void FullStaysPartialDrops() {
        // A 0.2 s hold is short of a full charge, so release drops back to normal with an empty
        // gauge, while a full Charge keeps the charged colour after release.
        session = Play(Role + ";look 60;key down;wait 0.2;key up"); StateShows("colour=normal gauge=0% | enemies"); Enter(Charge); StateShows("colour=charged");
    }
    [Fact] public void Cast() {
        // While an item is held, interact must neither fire nor spend mana, and the charge must
        // survive.
        session = Play(Role + Charge + ";hold;interact"); Assert.Empty(Shots); StateShows("mana=10/10 colour=charged");
        // After drop the shot belongs to the host, points along +z (z above 0.99) and starts
        // between 1 and 1.4 high.
        Enter("drop;interact"); var shot = Shots.Single(); Assert.Same(Host, shot.playerCausingHurt); Assert.True(shot.direction.z > .99f); Assert.InRange(shot.transform.position.y, 1f, 1.4f);
        // One cast plus nine more spends all ten mana, so the later charge cannot fire. The 3.1 s
        // wait is far below the roughly 20 s per point that the Mana test shows.
        for (int round = 0; round < 9; round++) Enter(Charge + ";interact");
        Enter("wait 3.1" + Charge + ";interact"); Assert.Empty(Shots); StateShows("mana=0/10 colour=normal");
    }
    [Fact] public void VoidSparesCaster() {
        // Two taps select Void. Only the guest may appear among the players pulled, and the host
        // must end at 100 health while the guest drops to 90.
        session = Play(Role + ";multiplayer" + Tap + Tap + Charge + ";interact;wait 1.2");
        Assert.Equal(new[] { session.World.Guest }, UnityEngine.Object.FindObjectsOfType<SlowWalkerAttack>().Single().playersPulled.Distinct());
        Assert.Equal((100, 90), (Host.playerHealth.health, session.World.Guest.playerHealth.health));
    }
    [Fact] public void HollyFlush() {
        // The guest is hurt by 40 first, and the 780 s wait fills the holy gauge to 100% before
        // charging.
        session = Play(Role + ";multiplayer;hurt Guest 40" + Tap + Tap + Tap + ";wait 780" + Charge); StateShows("colour=holy ready gauge=100%");
        // Expected after the flush: one mana spent, gauge empty, the near enemies dead, the
        // distant Watcher untouched, and the guest raised from 60 to 85.
        Enter("interact"); StateShows("mana=9/10 colour=holy charging gauge=0% | enemies: Grunt dead, Brute dead, Watcher 100hp | players: Host 100hp, Guest 85hp, Fallen 25hp");
        Assert.True(Sent("TeleportEffectRPC", false) >= 6);
        // Moving the host to z 20 brings the Watcher into reach, and it dies within 0.5 s.
        Host.transform.position = new Vector3(0, 0, 20); Enter("wait 0.5"); StateShows("Watcher dead");
        // 78 s is a tenth of the 780 s fill, hence 10%.
        Enter("wait 78"); StateShows("gauge=10%");
    }
    [Fact] public void Mana() {
        // 19 s after one cast is not enough to regain the point, 20.5 s is. After another cast,
        // the level command restores mana to 10/10.
        session = Play(Role + Charge + ";interact;wait 19"); StateShows("mana=9/10"); Enter("wait 1.5"); StateShows("mana=10/10");
        Enter(Charge + ";interact;level"); StateShows("mana=10/10");
    }
    [Fact] public void Hud() {
        session = Play(Role + ";look 60;key down;wait 0.1"); StateShows("spell=Roll mana=10/10 colour=normal gauge=0%");
        Enter("wait 0.3;key up;look 0"); StateShows("colour=charged");
        Enter(Tap + Tap + Tap + ";wait 78"); StateShows("spell=Holly Flush mana=10/10 colour=holy charging gauge=10%");
        // Blocking role-menu input alone hides the HUD. The flag is static and stays set after
        // this test.
        RoleMenu.InputBlocked = true; Enter("wait 0.1"); StateShows(Hidden);
    }
    [Fact] public void ChargeEffects() {
        session = Play(Role + Tap + Tap + ";look 60;key down;wait 0.1"); StateShows("effects: Void Charge | charge sounds: Staff Sound 0, Staff Sound 2 (loop) |");
        Enter("wait 0.3"); StateShows("Void Loaded, Void Active | charge sounds: Staff Sound 0, Staff Sound 1,");
        Assert.InRange(GameObject.Find("HostGreatWizard Body Charge Effects").transform.position.y, 1f, 1.5f);
    }
    [Theory, InlineData(false), InlineData(true)]
    public void GuestEffects(bool native) {
        var log = new StringWriter(); session = Play(Role + ";multiplayer" + Charge + ";wait 1.2", true, native, true, log);
        Assert.Equal(native, Sent("GrabLinkClimbRPC") > 0); Assert.Equal(!native, Sent("TeleportEffectRPC") > 0);
        // With native effects, a guest grab while the host grabs the crate must be refused and end
        // with exactly one GrabClimbEndedRPC.
        if (!native) return; Enter("guestgrab"); Host.physGrabber.Grab(session.World.Crate); Assert.Contains("refused", log.ToString()); Assert.Equal(1, Sent("GrabClimbEndedRPC"));
    }
    [Theory, InlineData(true, 20), InlineData(false, 60)]
    public void StaffPower(bool role, int left) {
        // The same roll hit on the first enemy must leave 20 health with the role and 60 without.
        session = Play((role ? Role : "") + ";staff roll;interact;wait 1.5");
        Assert.Equal(left, session.World.Enemies[0].GetComponent<EnemyHealth>().healthCurrent);
    }
    [Theory, InlineData(true, "", false), InlineData(false, "", true), InlineData(true, "hold;", true)]
    public void Gamepad(bool suppress, string before, bool tumbles) {
        session = Play(Role + ";" + before + "pad down L1;pad up L1", suppress: suppress); Assert.Equal(tumbles, Host.isTumbling);
        if (tumbles) return; Assert.Equal("Zero Gravity", GUI.Drawn.Single()); Enter("pad down L1;look 60;wait 0.4;pad up L1"); StateShows("colour=charged");
    }
    [Theory, InlineData("prompt on"), InlineData("machine")]
    public void InteractGate(string thing) {
        // Either an interact prompt or a machine in reach blocks the cast, keeping both mana and
        // charge.
        session = Play(Role + Charge + ";" + thing + ";interact"); Assert.Empty(Shots); StateShows("mana=10/10 colour=charged");
    }
    [Fact] public void StartGoesOnAfterBadCommand() {
        var output = new StringWriter(); var (oldInput, oldOutput) = (Console.In, Console.Out);
        // Both lines are expected to fail with a message, and the entry point must then read on to
        // quit rather than stop. The second line uses a comma as its decimal mark.
        Console.SetIn(new StringReader("hurt Guest 20\nwait 1,5\nquit\n")); Console.SetOut(output);
        // The entry point takes string[] args, so the empty array is wrapped in an object[] for
        // Invoke.
        try { typeof(Session).Assembly.EntryPoint.Invoke(null, new object[] { Array.Empty<string>() }); } finally { Console.SetIn(oldInput); Console.SetOut(oldOutput); }
        Assert.Contains("cannot run hurt Guest 20: ", output.ToString()); Assert.Contains("cannot run wait 1,5: ", output.ToString());
    }
    [Theory, InlineData("", "newrun", "spell=Roll mana=10/10 colour=normal gauge=0% |"), InlineData("", "menu", Hidden), InlineData(";multiplayer", "losehost", Hidden)]
    public void Reset(string room, string command, string expect) {
        // Reaches a changed state first (Zero Gravity, 9 mana, charged), so each reset command has
        // something visible to undo.
        session = Play(Role + room + Tap + Charge + ";interact;wait 3.1" + Charge); StateShows("spell=Zero Gravity mana=9/10 colour=charged");
        Enter(command); StateShows(expect);
    }
}

/// <summary>
/// xUnit builds a new instance per test, so each test starts with fresh WizardRules and
/// WizardInput.
/// </summary>
public class Rules {
    WizardRules rules = new(); WizardInput input = new();
    /// <summary>
    /// The tick always passes true first and a full-charge time of 0.3, so the default delta of 0.3
    /// fills a charge in one tick.
    /// </summary>
    void TickCharge(bool on, double delta = .3) => rules.TickCharge(true, on, delta, .3); bool Reserve() => rules.Reserve(true, true, .3);
    /// <summary>
    /// Ticking released first is needed: ReserveAbortCommit shows that holding after a committed
    /// cast does not recharge until a released tick.
    /// </summary>
    void Cast() { TickCharge(false); TickCharge(true); Reserve(); rules.Commit(); rules.EndCast(); }
    /// <summary>
    /// A world built with the default config written by Play, with no commands.
    /// </summary>
    static World NewWorld() => Play("").World;
    [Fact] public void SwitchNotBusy() {
        // A switch 0.1 s into a charge drops the charge to 0 and moves on. Once a cast is
        // reserved, a further switch is ignored.
        TickCharge(true, .1); rules.Switch(true, true); Assert.Equal((Spell.ZeroGravity, 0d), (rules.Selected, rules.Charge)); TickCharge(true); Assert.True(Reserve()); rules.Switch(true, true); Assert.Equal(Spell.ZeroGravity, rules.Selected);
    }
    [Fact] public void ReserveAbortCommit() {
        // A NaN delta must leave the 0.2 charge unchanged. A second Reserve fails while one is
        // pending. EndCast without Commit keeps the 0.3 charge and all 10 mana.
        TickCharge(true, .2); TickCharge(true, double.NaN); Assert.Equal(.2, rules.Charge); TickCharge(true); Assert.True(Reserve()); Assert.False(Reserve()); rules.EndCast(); Assert.Equal((.3, 10), (rules.Charge, rules.Mana));
        // Committing twice still spends a single point: 10 goes to 9.
        Reserve(); rules.Commit(); rules.Commit(); rules.EndCast(); Assert.Equal((0d, 9), (rules.Charge, rules.Mana));
        TickCharge(true); Assert.Equal(0, rules.Charge); TickCharge(false); TickCharge(true); Assert.Equal(.3, rules.Charge);
    }
    [Fact] public void ManaSpendRecover() {
        // Recover(100) at full mana leaves it capped. Two casts give 8, 19.9 s is not enough, and
        // 0.2 s more reaches 9. Eleven further casts floor at 0 and block charging.
        rules.Recover(100); Cast(); Cast();
        rules.Recover(19.9); Assert.Equal(8, rules.Mana); rules.Recover(.2); Assert.Equal(9, rules.Mana); rules.Recover(40); Assert.Equal(10, rules.Mana);
        for (int round = 0; round < 11; round++) Cast(); Assert.Equal(0, rules.Mana); Assert.False(rules.CanChargeSelected);
    }
    [Fact] public void HolyGauge() {
        for (int round = 0; round < 3; round++) rules.Switch(true, true);
        // 779 s plus an infinite tick still leaves the spell unchargeable, so the infinite value
        // must not fill the gauge. The next 5 s does fill it.
        rules.TickLevel(779); rules.TickLevel(double.PositiveInfinity); Assert.False(rules.CanChargeSelected);
        rules.TickLevel(5); Assert.Equal(1, rules.HolyProgress);
        Cast(); Assert.Equal((0d, 9), (rules.HolyProgress, rules.Mana)); rules.TickLevel(780); Assert.True(rules.HolyAvailable);
    }
    [Theory, InlineData(310f, false), InlineData(300f, true), InlineData(float.NaN, false)]
    public void LookUp(float pitch, bool up) => Assert.Equal(up, WizardRules.IsLookingUp(pitch));
    [Theory, InlineData(2, true, true), InlineData(0, true, false), InlineData(0, false, true)]
    public void IgnoreCaster(int spell, bool area, bool ignored) => Assert.Equal(ignored, WizardRules.IgnoreCaster((Spell)spell, area));
    [Fact] public void InputTapHoldCast() {
        // Steps are 0.1 s against a 0.3 s full charge.
        bool Step(bool key, bool up = false, bool interact = false) => input.Step(rules, true, key, up, interact, .1, .3);
        // A one-step press then release is a tap, so it switches to Zero Gravity.
        Step(true); Step(false); Assert.Equal(Spell.ZeroGravity, rules.Selected);
        // Six held steps (0.6 s) then release is a hold, so the selection stays.
        for (int round = 0; round < 6; round++) Step(true); Step(false); Assert.Equal(Spell.ZeroGravity, rules.Selected);
        // Three steps looking up reach 0.3, and the fourth step with interact must report a cast.
        Step(true, true); Step(true, true); Step(true, true); Assert.True(Step(true, true, true));
        rules.Commit(); rules.EndCast(); Step(false); Assert.Equal((Spell.ZeroGravity, 9), (rules.Selected, rules.Mana));
    }
    [Fact] public void CancelBlocksUntilKeysUp() {
        // After Cancel, charge stays 0 while the key or interact is still down, even across one
        // step with the key up.
        input.Cancel(rules); input.Step(rules, true, true, true, true, .3, .3); input.Step(rules, true, false, true, true, .3, .3); input.Step(rules, true, true, true, false, .3, .3); Assert.Equal(0, rules.Charge);
        // Only after a step with everything released does charging resume, reaching 0.3 in one
        // step.
        input.Step(rules, true, false, false, false, .1, .3); input.Step(rules, true, true, true, false, .3, .3); Assert.Equal(.3, rules.Charge);
    }
    [Fact] public void FireGate() {
        // Before Observe nothing is blocked, even with a large first argument.
        var gate = new InteractionFireGate(); Assert.False(gate.IsBlocked(100, 0)); gate.Observe(10, 1);
        // After Observe(10, 1): a first argument of 10 or 11 blocks and 12 does not when the
        // second is 9. With a first argument of 50, a second of 1.15 still blocks and 1.2 does
        // not.
        Assert.Equal(new[] { true, true, false, true, false }, new[] { gate.IsBlocked(10, 9), gate.IsBlocked(11, 9), gate.IsBlocked(12, 9), gate.IsBlocked(50, 1.15f), gate.IsBlocked(50, 1.2f) });
    }
    [Fact] public void GuestPulse() {
        var pulse = new GuestChargePulse();
        // After the first (T,T,T) pulse at 0.6, 1.5 stays quiet and 1.6 pulses, so repeats come at
        // least 1 s apart. A step with the first flag false gives no pulse.
        Assert.Equal(new[] { false, true, false, true, false, true, false, true }, new[] { pulse.Step(true, false, false, 0), pulse.Step(true, false, true, 0), pulse.Step(true, false, true, .5), pulse.Step(true, true, true, .6),
            pulse.Step(true, true, true, 1.5), pulse.Step(true, true, true, 1.6), pulse.Step(false, true, true, 1.7), pulse.Step(true, false, true, 1.8) });
    }
    [Fact] public void StaffLedger() {
        var enemies = NewWorld().Enemies; var hurt = new GameObject("h").AddComponent<HurtCollider>(); hurt.enemyDamage = 30; hurt.enemyKill = true;
        // Without WizardStaffHitSource the hit is not taken over.
        Assert.False(BeginEnemyHit(hurt, enemies[0]).Active);
        hurt.gameObject.AddComponent<WizardStaffHitSource>().Ledger = new();
        // With a ledger, the hit becomes 80 damage without a kill. Restore puts back the original
        // 30 and kill.
        var state = BeginEnemyHit(hurt, enemies[0]); Assert.Equal((80, false), (hurt.enemyDamage, hurt.enemyKill));
        Restore(hurt, state); Assert.Equal((30, true), (hurt.enemyDamage, hurt.enemyKill));
        // A second hit on the same enemy deals 0, while a different enemy still takes 80.
        BeginEnemyHit(hurt, enemies[0]); Assert.Equal(0, hurt.enemyDamage); BeginEnemyHit(hurt, enemies[1]); Assert.Equal(80, hurt.enemyDamage);
    }
    [Fact] public void VoidOnlyCaster() {
        var caster = NewWorld().Host; var other = PlayerAvatar.Spawn("Guest", Vector3.one, false);
        var field = new GameObject("f").AddComponent<SlowWalkerAttack>(); var list = new[] { caster, other }.ToList();
        // With no WizardVoidOwner, the very same list instance comes back.
        Assert.Same(list, FilterPlayers(list, field));
        field.gameObject.AddComponent<WizardVoidOwner>().Caster = caster;
        // With an owner the caster is filtered out into a new list, and the original keeps both
        // players.
        Assert.Equal(new[] { other }, FilterPlayers(list, field)); Assert.Equal(2, list.Count);
        var shot = new GameObject("p").AddComponent<SlowProjectile>(); shot.gameObject.AddComponent<WizardVoidOwner>().Caster = caster;
        var spawned = new GameObject("s", typeof(SlowWalkerAttack)); var hurt = spawned.AddComponent<HurtCollider>();
        // Tracking twice must leave the caster in ignorePlayers only once, and must copy the owner
        // onto the spawned object.
        TrackSpawn(spawned, shot); TrackSpawn(spawned, shot);
        Assert.Equal(new[] { caster }, hurt.ignorePlayers); Assert.Same(caster, spawned.GetComponent<WizardVoidOwner>().Caster);
    }
    [Fact] public void ChargeAudioSlots() {
        var world = NewWorld(); var staff = world.Staffs["Roll"].GetComponent<ItemStaff>();
        // Slots 0 to 4 are start, full, charge loop, loaded loop and loaded low loop, matching the
        // Staff Sound k names read below.
        var audio = new HostChargeAudio(new[] { staff.soundChargeStart, staff.soundChargeFull, staff.soundChargeLoop, staff.soundLoadedLoop, staff.soundLoadedLowLoop });
        var root = GameObject.Find("HostGreatWizard Local Staff Audio").transform;
        string Playing() => string.Concat(Enumerable.Range(0, 5).Where(k => root.Find("Staff Sound " + k).GetComponent<AudioSource>().isPlaying));
        Assert.Equal("0", Playing()); audio.Tick(false, true); Assert.Equal("02", Playing()); audio.Tick(true, true); Assert.Equal("0123", Playing());
        // After 1.2 s the one-shot sounds 0 and 1 have ended. Passing false second adds slot 4.
        world.Run(1.2f); audio.Tick(true, true); Assert.Equal("23", Playing()); audio.Tick(true, false); Assert.Equal("234", Playing());
        for (int frame = 0; frame < 90; frame++) { audio.Tick(true, true); world.Run(World.Frame); }
        // After 90 more frames only slot 4 still plays, and Dispose stops every slot.
        Assert.Equal("4", Playing()); audio.Dispose(); Assert.Equal("", Playing());
    }
    [Fact] public void SinglePlayerRpc() {
        NewWorld(); var target = new GameObject("r"); var receiver = target.AddComponent<Rpcs>(); var network = new NativeNetwork();
        // In single player an RPC to others reaches nobody, one to all runs Ping locally, and an
        // unknown method throws MissingMethodException.
        network.Rpc(target, "Ping", true, 5); Assert.Equal(0, receiver.got); network.Rpc(target, "Ping", false, 5); Assert.Equal(5, receiver.got); Assert.Throws<MissingMethodException>(() => network.Rpc(target, "Pong", false));
    }
    [Theory, InlineData(100, true), InlineData(100.01, false), InlineData(double.NaN, false), InlineData(-1, false)]
    public void HolyWithin(double distance, bool inside) => Assert.Equal(inside, HolyRules.Within(distance));
}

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
using A = Xunit.Assert;
using static Jobs;
using static HostGreatWizard.PhysicalStaffDamage;
using static HostGreatWizard.VoidCasterProtection;
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Rpcs : MonoBehaviour { public int got; void Ping(int v, PhotonMessageInfo i) { got += v; } }

public class Jobs {
    internal const bool T = true, F = false;
    const string Role = "role Great Wizard", Tap = ";key down;key up", Charge = ";look 60;key down;wait 0.4;key up;look 0", Hidden = "HUD: hidden | enemies";
    internal static Session Play(string cs, bool on = T, bool native = T, bool suppress = T, TextWriter log = null) {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, Plugin.Id + ".cfg"), $"[General]\nEnabled = {on}\n[Effects]\nUseNativeStaffCharge = {native}\n[Controls]\nGamepadSpellButton = L1\nSuppressConflictingGamepadActions = {suppress}");
        var s = new Session(new World(dir), log ?? TextWriter.Null); Run(s, cs); return s;
    }
    static void Run(Session s, string cs) { foreach (var c in cs.Split(';')) s.Run(c); }
    Session s; PlayerAvatar Host => s.World.Host;
    void Do(string cs) => Run(s, cs);
    void Has(string text) => A.Contains(text, s.State());
    static int Sent(string m, bool others = T) => PhotonNetwork.Sent.Count(r => r.Method == m && r.Target == (others ? RpcTarget.Others : RpcTarget.All));
    static SlowProjectile[] Shots => UnityEngine.Object.FindObjectsOfType<SlowProjectile>().Where(p => !p.exploded).ToArray();
    [Fact] public void Load() {
        var log = new StringWriter(); var old = Console.Out; Console.SetOut(log); try { Play(""); } finally { Console.SetOut(old); }
        A.Contains("0.7.18 loaded", log.ToString());
        A.Contains(RoleMenu.Roles, r => r.Id == Plugin.Id && r.Name == "Great Wizard"); A.True(Harmony.HasAnyPatches(Plugin.Id));
    }
    [Theory, InlineData(T, "role none"), InlineData(T, "unload"), InlineData(F, "")]
    public void Role_(bool on, string off) {
        s = Play(Role + ";look 60;key down;wait 0.4", on);
        A.Equal(on, s.State().Contains("Roll Loaded"));
        Do(off + ";wait 0.1"); Has(Hidden); A.Equal(off != "unload", RoleMenu.Roles.Any(r => r.Id == Plugin.Id));
    }
    [Fact] public void Switch() {
        s = Play(Role + ";key down;wait 0.6;key up");
        var seen = new[] { GUI.Drawn.Single() }.Concat(Enumerable.Range(0, 4).Select(_ => { Do(Tap); return GUI.Drawn.Single(); }));
        A.Equal(new[] { "Roll", "Zero Gravity", "Void", "Holly Flush", "Roll" }, seen);
    }
    [Fact] public void FullStaysPartialDrops() {
        s = Play(Role + ";look 60;key down;wait 0.2;key up"); Has("colour=normal gauge=0% | enemies"); Do(Charge); Has("colour=charged");
    }
    [Fact] public void Cast() {
        s = Play(Role + Charge + ";hold;interact"); A.Empty(Shots); Has("mana=10/10 colour=charged");
        Do("drop;interact"); var p = Shots.Single(); A.Same(Host, p.playerCausingHurt); A.True(p.direction.z > .99f); A.InRange(p.transform.position.y, 1f, 1.4f);
        for (int i = 0; i < 9; i++) Do(Charge + ";interact");
        Do("wait 3.1" + Charge + ";interact"); A.Empty(Shots); Has("mana=0/10");
    }
    [Fact] public void VoidSparesCaster() {
        s = Play(Role + ";multiplayer" + Tap + Tap + Charge + ";interact;wait 1.2");
        A.Equal(new[] { s.World.Guest }, UnityEngine.Object.FindObjectsOfType<SlowWalkerAttack>().Single().playersPulled.Distinct());
        A.Equal((100, 90), (Host.playerHealth.health, s.World.Guest.playerHealth.health));
    }
    [Fact] public void HollyFlush() {
        s = Play(Role + ";multiplayer;hurt Guest 40" + Tap + Tap + Tap + ";wait 780" + Charge); Has("colour=holy ready gauge=100%");
        Do("interact"); Has("mana=9/10 colour=holy charging gauge=0% | enemies: Grunt dead, Brute dead, Watcher 100hp | players: Host 100hp, Guest 85hp, Fallen 25hp");
        A.True(Sent("TeleportEffectRPC", F) >= 6);
        Host.transform.position = new Vector3(0, 0, 20); Do("wait 0.5"); Has("Watcher dead");
        Do("wait 78"); Has("gauge=10%");
    }
    [Fact] public void Mana() {
        s = Play(Role + Charge + ";interact;wait 19"); Has("mana=9/10"); Do("wait 1.5"); Has("mana=10/10");
        Do(Charge + ";interact;level"); Has("mana=10/10");
    }
    [Fact] public void Hud() {
        s = Play(Role + ";look 60;key down;wait 0.1"); Has("spell=Roll mana=10/10 colour=normal gauge=0%");
        Do("wait 0.3;key up;look 0"); Has("colour=charged");
        Do(Tap + Tap + Tap + ";wait 78"); Has("spell=Holly Flush mana=10/10 colour=holy charging gauge=10%");
        RoleMenu.InputBlocked = T; Do("wait 0.1"); Has(Hidden);
    }
    [Fact] public void ChargeEffects() {
        s = Play(Role + Tap + Tap + ";look 60;key down;wait 0.1"); Has("effects: Void Charge | charge sounds: Staff Sound 0, Staff Sound 2 (loop) |");
        Do("wait 0.3"); Has("Void Loaded, Void Active | charge sounds: Staff Sound 0, Staff Sound 1,");
        A.InRange(GameObject.Find("HostGreatWizard Body Charge Effects").transform.position.y, 1f, 1.5f);
    }
    [Theory, InlineData(F), InlineData(T)]
    public void GuestEffects(bool native) {
        var log = new StringWriter(); s = Play("multiplayer;" + Role + Charge + ";wait 1.2", T, native, T, log);
        A.Equal(native, Sent("GrabLinkClimbRPC") > 0); A.Equal(!native, Sent("TeleportEffectRPC") > 0);
        if (!native) return; Do("guestgrab"); Host.physGrabber.Grab(s.World.Crate); A.Contains("refused", log.ToString()); A.Equal(1, Sent("GrabClimbEndedRPC"));
    }
    [Theory, InlineData(T, 20), InlineData(F, 60)]
    public void StaffPower(bool role, int left) {
        s = Play((role ? Role : "") + ";staff roll;interact;wait 1.5");
        A.Equal(left, s.World.Enemies[0].GetComponent<EnemyHealth>().healthCurrent);
    }
    [Theory, InlineData(T, "", F), InlineData(F, "", T), InlineData(T, "hold;", T)]
    public void Gamepad(bool suppress, string before, bool tumbles) {
        s = Play(Role + ";" + before + "pad down L1;pad up L1", suppress: suppress); A.Equal(tumbles, Host.isTumbling);
        if (tumbles) return; A.Equal("Zero Gravity", GUI.Drawn.Single()); Do("pad down L1;look 60;wait 0.4;pad up L1"); Has("colour=charged");
    }
    [Theory, InlineData("prompt on"), InlineData("machine")]
    public void InteractGate(string thing) {
        s = Play(Role + Charge + ";" + thing + ";interact"); A.Empty(Shots); Has("mana=10/10 colour=charged");
    }
    [Theory, InlineData("", "newrun", "spell=Roll mana=10/10 colour=normal gauge=0% |"), InlineData("", "menu", Hidden), InlineData(";multiplayer", "losehost", Hidden)]
    public void Reset(string room, string command, string expect) {
        s = Play(Role + room + Tap + Charge + ";interact;wait 3.1" + Charge); Has("spell=Zero Gravity mana=9/10 colour=charged");
        Do(command); Has(expect);
    }
}

public class Rules {
    WizardRules r = new(); WizardInput i = new();
    void C(bool on, double d = .3) => r.TickCharge(T, on, d, .3); bool R() => r.Reserve(T, T, .3);
    void Cast() { C(F); C(T); R(); r.Commit(); r.EndCast(); }
    static World W() => Play("").World;
    [Fact] public void SwitchNotBusy() {
        C(T, .1); r.Switch(T, T); A.Equal((Spell.ZeroGravity, 0d), (r.Selected, r.Charge)); C(T); A.True(R()); r.Switch(T, T); A.Equal(Spell.ZeroGravity, r.Selected);
    }
    [Fact] public void ReserveAbortCommit() {
        C(T, .2); C(T, double.NaN); A.Equal(.2, r.Charge); C(T); A.True(R()); A.False(R()); r.EndCast(); A.Equal((.3, 10), (r.Charge, r.Mana));
        R(); r.Commit(); r.Commit(); r.EndCast(); A.Equal((0d, 9), (r.Charge, r.Mana));
        C(T); A.Equal(0, r.Charge); C(F); C(T); A.Equal(.3, r.Charge);
    }
    [Fact] public void ManaSpendRecover() {
        r.Recover(100); Cast(); Cast();
        r.Recover(19.9); A.Equal(8, r.Mana); r.Recover(.2); A.Equal(9, r.Mana); r.Recover(40); A.Equal(10, r.Mana);
        for (int k = 0; k < 11; k++) Cast(); A.Equal(0, r.Mana); A.False(r.CanChargeSelected);
    }
    [Fact] public void HolyGauge() {
        for (int k = 0; k < 3; k++) r.Switch(T, T);
        r.TickLevel(779); r.TickLevel(double.PositiveInfinity); A.False(r.CanChargeSelected);
        r.TickLevel(5); A.Equal(1, r.HolyProgress);
        Cast(); A.Equal((0d, 9), (r.HolyProgress, r.Mana)); r.TickLevel(780); A.True(r.HolyAvailable);
    }
    [Theory, InlineData(310f, F), InlineData(300f, T), InlineData(float.NaN, F)]
    public void LookUp(float x, bool up) => A.Equal(up, WizardRules.IsLookingUp(x));
    [Theory, InlineData(2, T, T), InlineData(0, T, F), InlineData(0, F, T)]
    public void IgnoreCaster(int s, bool area, bool ignored) => A.Equal(ignored, WizardRules.IgnoreCaster((Spell)s, area));
    [Fact] public void InputTapHoldCast() {
        bool S(bool key, bool up = F, bool e = F) => i.Step(r, T, key, up, e, .1, .3);
        S(T); S(F); A.Equal(Spell.ZeroGravity, r.Selected);
        for (int k = 0; k < 6; k++) S(T); S(F); A.Equal(Spell.ZeroGravity, r.Selected);
        S(T, T); S(T, T); S(T, T); A.True(S(T, T, T));
        r.Commit(); r.EndCast(); S(F); A.Equal((Spell.ZeroGravity, 9), (r.Selected, r.Mana));
    }
    [Fact] public void CancelBlocksUntilKeysUp() {
        i.Cancel(r); i.Step(r, T, T, T, T, .3, .3); i.Step(r, T, F, T, T, .3, .3); i.Step(r, T, T, T, F, .3, .3); A.Equal(0, r.Charge);
        i.Step(r, T, F, F, F, .1, .3); i.Step(r, T, T, T, F, .3, .3); A.Equal(.3, r.Charge);
    }
    [Fact] public void FireGate() {
        var g = new InteractionFireGate(); A.False(g.IsBlocked(100, 0)); g.Observe(10, 1);
        A.Equal(new[] { T, T, F, T, F }, new[] { g.IsBlocked(10, 9), g.IsBlocked(11, 9), g.IsBlocked(12, 9), g.IsBlocked(50, 1.15f), g.IsBlocked(50, 1.2f) });
    }
    [Fact] public void GuestPulse() {
        var p = new GuestChargePulse();
        A.Equal(new[] { F, T, F, T, F, T, F, T }, new[] { p.Step(T, F, F, 0), p.Step(T, F, T, 0), p.Step(T, F, T, .5), p.Step(T, T, T, .6),
            p.Step(T, T, T, 1.5), p.Step(T, T, T, 1.6), p.Step(F, T, T, 1.7), p.Step(T, F, T, 1.8) });
    }
    [Fact] public void StaffLedger() {
        var e = W().Enemies; var h = new GameObject("h").AddComponent<HurtCollider>(); h.enemyDamage = 30; h.enemyKill = T;
        A.False(BeginEnemyHit(h, e[0]).Active);
        h.gameObject.AddComponent<WizardStaffHitSource>().Ledger = new();
        var st = BeginEnemyHit(h, e[0]); A.Equal((80, F), (h.enemyDamage, h.enemyKill));
        Restore(h, st); A.Equal((30, T), (h.enemyDamage, h.enemyKill));
        BeginEnemyHit(h, e[0]); A.Equal(0, h.enemyDamage); BeginEnemyHit(h, e[1]); A.Equal(80, h.enemyDamage);
    }
    [Fact] public void VoidOnlyCaster() {
        var c = W().Host; var o = PlayerAvatar.Spawn("Guest", Vector3.one, F);
        var f = new GameObject("f").AddComponent<SlowWalkerAttack>(); var list = new[] { c, o }.ToList();
        A.Same(list, FilterPlayers(list, f));
        f.gameObject.AddComponent<WizardVoidOwner>().Caster = c;
        A.Equal(new[] { o }, FilterPlayers(list, f)); A.Equal(2, list.Count);
        var shot = new GameObject("p").AddComponent<SlowProjectile>(); shot.gameObject.AddComponent<WizardVoidOwner>().Caster = c;
        var sp = new GameObject("s", typeof(SlowWalkerAttack)); var h = sp.AddComponent<HurtCollider>();
        TrackSpawn(sp, shot); TrackSpawn(sp, shot);
        A.Equal(new[] { c }, h.ignorePlayers); A.Same(c, sp.GetComponent<WizardVoidOwner>().Caster);
    }
    [Fact] public void ChargeAudioSlots() {
        var w = W(); var t = w.Staffs["Roll"].GetComponent<ItemStaff>();
        var a = new HostChargeAudio(new[] { t.soundChargeStart, t.soundChargeFull, t.soundChargeLoop, t.soundLoadedLoop, t.soundLoadedLowLoop });
        var root = GameObject.Find("HostGreatWizard Local Staff Audio").transform;
        string On() => string.Concat(Enumerable.Range(0, 5).Where(k => root.Find("Staff Sound " + k).GetComponent<AudioSource>().isPlaying));
        A.Equal("0", On()); a.Tick(F, T); A.Equal("02", On()); a.Tick(T, T); A.Equal("0123", On());
        w.Run(1.2f); a.Tick(T, T); A.Equal("23", On()); a.Tick(T, F); A.Equal("234", On());
        for (int k = 0; k < 90; k++) { a.Tick(T, T); w.Run(World.Frame); }
        A.Equal("4", On()); a.Dispose(); A.Equal("", On());
    }
    [Fact] public void SinglePlayerRpc() {
        W(); var o = new GameObject("r"); var r = o.AddComponent<Rpcs>(); var n = new NativeNetwork();
        n.Rpc(o, "Ping", T, 5); A.Equal(0, r.got); n.Rpc(o, "Ping", F, 5); A.Equal(5, r.got); A.Throws<MissingMethodException>(() => n.Rpc(o, "Pong", F));
    }
    [Theory, InlineData(100, T), InlineData(100.01, F), InlineData(double.NaN, F), InlineData(-1, F)]
    public void HolyWithin(double d, bool inside) => A.Equal(inside, HolyRules.Within(d));
}

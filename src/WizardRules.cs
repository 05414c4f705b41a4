using System;

namespace HostGreatWizard;

// Order is fixed: SpellNames and the 3-slot native arrays are indexed by (int)Spell.
internal enum Spell { Roll, ZeroGravity, Void, HollyFlush }

// The wizard's state for one room or run: selected spell, charge, cast reservation, mana and the
// Holly Flush gauge. Invalid (NaN, infinite, zero or negative) deltas add nothing anywhere.
internal sealed class WizardRules {
    internal const int MaxMana = 10;
    internal const double ChargeTime = .3;
    internal const double SecondsPerManaBar = 20d;
    internal const double HolyFillSeconds = 13 * 60d;
    internal const float LookUpDegrees = 50f;
    private double holySeconds, regenSeconds;
    // locked: a cast or cancel cleared the charge and no charge may start until the charge input
    // (key held while looking up) is seen off. held: that input as last reported.
    private bool locked, held, pending;

    internal Spell Selected { get; private set; }
    internal double Charge { get; private set; }
    internal bool Busy { get; private set; }
    internal int Mana { get; private set; } = MaxMana;
    internal bool HolySelected => Selected == Spell.HollyFlush;
    internal double HolyProgress => holySeconds / HolyFillSeconds;
    internal bool HolyAvailable => holySeconds >= HolyFillSeconds;
    internal bool CanChargeSelected => Mana >= 1 && (!HolySelected || HolyAvailable);
    // The lock waits for a release that has already been reported; a release tick clears it.
    // While the input is still on, a lock stays and no release tick is asked for.
    internal bool NeedsRelease => locked && !held;

    internal static double ChargeSeconds(Spell spell) { return ChargeTime; }
    // Unity's euler x is 360 minus the upward pitch, so 300 is 60 degrees up; exactly 50 is not enough.
    internal static bool IsLookingUp(float eulerX) {
        float pitch = eulerX % 360f;
        if (pitch > 180f) pitch -= 360f; else if (pitch < -180f) pitch += 360f;
        return pitch < -LookUpDegrees;
    }
    // Direct hits never strike the caster (the projectile starts at the hand); area damage spares
    // the caster only for Void, whose field the caster is shielded from.
    internal static bool IgnoreCaster(Spell spell, bool area) { return !area || spell == Spell.Void; }
    private static bool Valid(double delta) { return delta > 0 && !double.IsInfinity(delta); }
    private double Full(double duration) { return Valid(duration) ? duration : ChargeSeconds(Selected); }

    internal void CancelCharge() { Charge = 0; locked = true; }
    // charging: key held while looking up. A tick with charging false is a release: it clears
    // the lock and drops a partial charge, while a full charge stays ready.
    internal void TickCharge(bool allowed, bool charging, double delta, double duration) {
        if (!allowed) return;
        double full = Full(duration);
        held = charging;
        if (!charging) { locked = false; if (Charge < full) Charge = 0; return; }
        if (locked || Busy || !CanChargeSelected || !Valid(delta)) return;
        Charge = Math.Min(full, Charge + delta);
    }
    // tapped: the switch key was tapped and released. Cycles to the next spell, dropping any charge.
    internal void Switch(bool allowed, bool tapped) {
        if (!allowed || !tapped || Busy) return;
        Selected = (Spell)(((int)Selected + 1) % 4); Charge = 0;
    }
    // pressed: interact was pressed. True when a full charge of a castable spell may fire now.
    internal bool Reserve(bool allowed, bool pressed, double duration) {
        if (!allowed || !pressed || Busy || !CanChargeSelected || Charge < Full(duration)) return false;
        Busy = pending = true; return true;
    }
    // Spends once per reservation; the charge input must be released before the next charge.
    internal void Commit() {
        if (!pending) return;
        pending = false; Mana = Math.Max(0, Mana - 1); Charge = 0; locked = true;
        if (HolySelected) holySeconds = 0;
    }
    internal void EndCast() { Busy = pending = false; }
    internal void BeginLevel() { Mana = MaxMana; regenSeconds = 0; Charge = 0; }
    internal void TickLevel(double delta) { if (Valid(delta)) holySeconds = Math.Min(HolyFillSeconds, holySeconds + delta); }
    // One bar every SecondsPerManaBar; time spent at full mana is not banked.
    internal void Recover(double delta) {
        if (Mana >= MaxMana) { regenSeconds = 0; return; }
        if (!Valid(delta)) return;
        regenSeconds += delta;
        int bars = (int)Math.Min(MaxMana - Mana, Math.Floor(regenSeconds / SecondsPerManaBar));
        Mana += bars; regenSeconds = Mana >= MaxMana ? 0 : regenSeconds - bars * SecondsPerManaBar;
    }
}

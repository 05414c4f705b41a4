using System.Linq;
using UnityEngine;

namespace HostGreatWizard {
    public sealed partial class Plugin {
        /// <summary>
        /// Takes each native staff's projectile, charge effects and charge sounds from the game's items. What was
        /// found is kept; while a staff is still missing the items are searched again every 5 seconds.
        /// </summary>
        private void FindSpellSources() {
            if (projectiles.All(prefab => prefab != null) && voidOnHit != null || Time.unscaledTime < nextCatalog) return;
            nextCatalog = Time.unscaledTime + 5f;
            foreach (var item in REPOLib.Modules.Items.AllItems) {
                var staff = item && item.prefab != null && item.prefab.IsValid() ? item.prefab.Prefab.GetComponent<ItemStaff>() : null;
                int index = staff is ItemStaffTorque ? 0 : staff is ItemStaffZeroGravity ? 1 : staff is ItemStaffVoid ? 2 : -1;
                if (index < 0 || projectiles[index] != null) continue;
                projectiles[index] = staff.projectilePrefab; chargeSources[index] = staff.chargeParticles; loadedSources[index] = staff.loadedParticles;
                // The slots HostChargeAudio plays: start, rise to full, looking-up loop, full loop, full loop once low is loaded.
                chargeAudioSources[index] = new[] { staff.soundChargeStart, staff.soundChargeFull, staff.soundChargeLoop, staff.soundLoadedLoop, staff.soundLoadedLowLoop };
                if (staff is ItemStaffVoid voidStaff) { voidOnHit = voidStaff.onHitPrefab; voidActiveSource = voidStaff.activeParticles; }
            }
        }
    }
}

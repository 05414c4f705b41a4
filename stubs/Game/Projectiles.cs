// Stand-in for the game's staff projectiles (Assembly-CSharp): the slow projectile, hurt colliders and the
// void field that pulls players in.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// Flies along its launch direction; on reaching an enemy or the end of its lifetime it hurts what its
// colliders reach, explodes and leaves its on-hit prefab. The host runs the flight.
public class SlowProjectile : MonoBehaviour {
    public GameObject hurtCollider;
    public HurtCollider areaOfEffectHurtCollider;
    public PlayerAvatar playerCausingHurt;
    public float investigateRadiusOnHit = 10f;
    public PrefabRef prefabToInstantiateOnHit;
    public GameObject explosionPrefab, impactPrefab, spawner;
    public Vector3 direction;
    public bool exploded;
    private bool launched;
    private float age;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpawner(GameObject spawner) { this.spawner = spawner; }
    public void Launch(Vector3 direction) {
        this.direction = direction.normalized; launched = true; age = 0f;
        if (this.direction != Vector3.zero) transform.rotation = Quaternion.LookRotation(this.direction);
    }
    // 12 units a second for at most 3 s; an enemy center within 1 unit is reached.
    private void Update() {
        if (!launched || exploded || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        age += Time.deltaTime;
        transform.position += direction * 12f * Time.deltaTime;
        if (age >= 3f || FindObjectsOfType<Enemy>().Any(enemy => enemy.Alive && Vector3.Distance(enemy.Center, transform.position) <= 1f)) Hit();
    }
    private void Hit() {
        Vector3 position = transform.position;
        var direct = hurtCollider ? hurtCollider.GetComponent<HurtCollider>() : null;
        if (direct) direct.HurtInRadius();
        if (areaOfEffectHurtCollider && areaOfEffectHurtCollider != direct) areaOfEffectHurtCollider.HurtInRadius();
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view) view.RPC("ExplosionRPC", RpcTarget.All, position);
        else ExplosionRPC(position, default);
        DestroyLogic();
    }
    // Every client shows the burst and the impact mark.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplosionRPC(Vector3 position, PhotonMessageInfo info) {
        exploded = true;
        if (explosionPrefab) Effect(Instantiate(explosionPrefab, position, Quaternion.identity));
        if (impactPrefab) Effect(Instantiate(impactPrefab, position, transform.rotation));
    }
    // A projectile removed before it exploded still leaves its burst; the on-hit prefab stays in the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyLogic() {
        if (!exploded && explosionPrefab) Effect(Instantiate(explosionPrefab, transform.position, Quaternion.identity));
        if (prefabToInstantiateOnHit != null && prefabToInstantiateOnHit.IsValid())
            Instantiate(prefabToInstantiateOnHit.Prefab, transform.position, Quaternion.identity).SetActive(true);
        exploded = true;
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view && view.ViewID > 0) PhotonNetwork.Destroy(gameObject); else Destroy(gameObject);
    }
    private static void Effect(GameObject effect) { effect.SetActive(true); Destroy(effect, 3f); }
}

// Hurts the enemies and players within radius, each at most once per cooldown of 1 s; a collider on a
// lasting object (hurtOnUpdate) keeps hurting every frame.
public class HurtCollider : MonoBehaviour {
    public float radius = 1f;
    public bool enemyLogic = true, deathPit, enemyKill, hurtOnUpdate;
    public Enemy enemyHost;
    public int enemyDamage = 10, playerDamage = 10;
    public List<PlayerAvatar> ignorePlayers = new List<PlayerAvatar>();
    public PlayerAvatar playerCausingHurtOverride;
    private Dictionary<Component, float> lastHurt = new Dictionary<Component, float>();
    // A clone must not share its prefab's record of whom it hurt.
    private void Awake() { lastHurt = new Dictionary<Component, float>(); }
    private void Update() { if (hurtOnUpdate) HurtInRadius(); }
    public void HurtInRadius() {
        Vector3 center = transform.position;
        foreach (var enemy in FindObjectsOfType<Enemy>())
            if (enemy.Alive && Vector3.Distance(enemy.Center, center) <= radius && Ready(enemy)) EnemyHurt(enemy, (enemy.Center - center).normalized);
        foreach (var player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(radius, center))
            if (!ignorePlayers.Contains(player) && Ready(player) && playerDamage > 0 && player.playerHealth) player.playerHealth.Hurt(playerDamage, false);
    }
    private bool Ready(Component target) {
        if (lastHurt.TryGetValue(target, out float at) && Time.time < at + 1f) return false;
        lastHurt[target] = Time.time; return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy enemy, Vector3 hurtDirection) {
        if (!enemyLogic || !enemy || enemy == enemyHost || !enemy.HasHealth) return false;
        var health = enemy.GetComponent<EnemyHealth>();
        if (!health || health.dead) return false;
        if (enemyKill || deathPit) health.healthCurrent = 0;
        else if (enemyDamage <= 0) return false;
        health.Hurt(enemyKill || deathPit ? 0 : enemyDamage, hurtDirection);
        return true;
    }
}

public class SemiAreaOfEffect : MonoBehaviour {}

// The void field: pulls the players in range (6) toward its center at 3 units a second for 4 s, then collapses.
public class SlowWalkerAttack : MonoBehaviour {
    public readonly List<PlayerAvatar> playersPulled = new List<PlayerAvatar>();
    private float age;
    private void Update() {
        SuckInListPlayerUpdate();
        if ((age += Time.deltaTime) >= 4f) Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SuckInListPlayerUpdate() {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(6f, transform.position);
        foreach (var player in players) {
            Vector3 center = transform.position; center.y = player.transform.position.y;
            player.transform.position = Vector3.MoveTowards(player.transform.position, center, 3f * Time.deltaTime);
            if (!playersPulled.Contains(player)) playersPulled.Add(player);
        }
    }
}

// Stand-in for the game's staff projectiles (Assembly-CSharp): the slow projectile, hurt colliders and the
// void field that pulls players in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// Flies along its launch direction; on reaching an enemy or the end of its lifetime it hurts what its
// colliders reach, alerts nearby enemies, explodes and leaves its on-hit prefab. The host runs the flight.
public class SlowProjectile : MonoBehaviour {
    public GameObject hurtCollider;
    public HurtCollider areaOfEffectHurtCollider;
    public PlayerAvatar playerCausingHurt;
    public float investigateRadiusOnHit = 10f;
    public PrefabRef prefabToInstantiateOnHit;
    public GameObject explosionPrefab, impactPrefab;
    public float speed = 12f, lifetime = 3f, hitReach = 1f;
    public GameObject spawner;
    public Vector3 direction;
    public bool launched, exploded;
    private float age;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpawner(GameObject spawner) { this.spawner = spawner; }
    public void Launch(Vector3 direction) {
        this.direction = direction.normalized; launched = true; age = 0f;
        if (this.direction != Vector3.zero) transform.rotation = Quaternion.LookRotation(this.direction);
    }
    private void Update() {
        if (!launched || exploded || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        age += Time.deltaTime;
        transform.position += direction * speed * Time.deltaTime;
        bool reached = false;
        foreach (var enemy in FindObjectsOfType<Enemy>())
            if (enemy.Alive && Vector3.Distance(enemy.Center, transform.position) <= hitReach) { reached = true; break; }
        if (reached || age >= lifetime) Hit();
    }
    public void Hit() {
        if (exploded) return;
        Vector3 position = transform.position;
        var direct = hurtCollider ? hurtCollider.GetComponent<HurtCollider>() : null;
        if (direct) direct.HurtInRadius();
        if (areaOfEffectHurtCollider && areaOfEffectHurtCollider != direct) areaOfEffectHurtCollider.HurtInRadius();
        foreach (var enemy in FindObjectsOfType<Enemy>())
            if (enemy.Alive && Vector3.Distance(enemy.Center, position) <= investigateRadiusOnHit) enemy.Investigate(position);
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view) view.RPC("ExplosionRPC", RpcTarget.All, position);
        else ExplosionRPC(position, default(PhotonMessageInfo));
        DestroyLogic();
    }
    // Every client shows the burst and the impact mark.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplosionRPC(Vector3 position, PhotonMessageInfo info) {
        exploded = true;
        if (explosionPrefab) Effect(Object.Instantiate(explosionPrefab, position, Quaternion.identity));
        if (impactPrefab) Effect(Object.Instantiate(impactPrefab, position, transform.rotation));
    }
    // A projectile removed before it exploded still leaves its burst; the on-hit prefab stays in the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyLogic() {
        if (!exploded && explosionPrefab) Effect(Object.Instantiate(explosionPrefab, transform.position, Quaternion.identity));
        if (prefabToInstantiateOnHit != null && prefabToInstantiateOnHit.IsValid())
            Object.Instantiate(prefabToInstantiateOnHit.Prefab, transform.position, Quaternion.identity).SetActive(true);
        exploded = true;
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view && view.ViewID > 0) PhotonNetwork.Destroy(gameObject); else Destroy(gameObject);
    }
    private static void Effect(GameObject effect) { effect.SetActive(true); Destroy(effect, 3f); }
}

// Hurts the enemies and players within radius, each at most once per cooldown; a collider on a lasting
// object (hurtOnUpdate) keeps hurting every frame.
public class HurtCollider : MonoBehaviour {
    public float radius = 1f, hurtCooldown = 1f;
    public bool enemyLogic = true, deathPit, enemyKill, hurtOnUpdate;
    public Enemy enemyHost;
    public int enemyDamage = 10, playerDamage = 10, hits;
    public List<PlayerAvatar> ignorePlayers = new List<PlayerAvatar>();
    public PlayerAvatar playerCausingHurtOverride;
    private Dictionary<Component, float> lastHurt = new Dictionary<Component, float>();
    // A clone must not share its prefab's record of whom it hurt.
    private void Awake() { lastHurt = new Dictionary<Component, float>(); }
    private void Update() { if (hurtOnUpdate) HurtInRadius(); }
    public int HurtInRadius() {
        int count = 0; Vector3 center = transform.position;
        foreach (var enemy in FindObjectsOfType<Enemy>())
            if (enemy.Alive && Vector3.Distance(enemy.Center, center) <= radius && Ready(enemy) && EnemyHurt(enemy, (enemy.Center - center).normalized)) count++;
        foreach (var player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(radius, center))
            if (!ignorePlayers.Contains(player) && Ready(player) && PlayerHurt(player)) count++;
        hits += count;
        return count;
    }
    private bool Ready(Component target) {
        if (lastHurt.TryGetValue(target, out float at) && Time.time < at + hurtCooldown) return false;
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
    public bool PlayerHurt(PlayerAvatar player) {
        if (playerDamage <= 0 || !player.playerHealth) return false;
        player.playerHealth.Hurt(playerDamage, false);
        return true;
    }
}

public class SemiAreaOfEffect : MonoBehaviour {}

// The void field: pulls the players in range toward its center for a few seconds, then collapses.
public class SlowWalkerAttack : MonoBehaviour {
    public float range = 6f, pullSpeed = 3f, lifetime = 4f;
    public readonly List<PlayerAvatar> playersPulled = new List<PlayerAvatar>();
    private float age;
    private void Update() {
        SuckInListPlayerUpdate();
        if ((age += Time.deltaTime) >= lifetime) Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SuckInListPlayerUpdate() {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(range, transform.position);
        foreach (var player in players) {
            Vector3 center = transform.position; center.y = player.transform.position.y;
            player.transform.position = Vector3.MoveTowards(player.transform.position, center, pullSpeed * Time.deltaTime);
            if (!playersPulled.Contains(player)) playersPulled.Add(player);
        }
    }
}

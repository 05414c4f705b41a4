// Stand-in for the game's enemies (Assembly-CSharp): an enemy under its spawn parent, with health that dies at
// zero and a center that projectiles aim for.
using UnityEngine;

public class EnemyParent : MonoBehaviour {
    public bool Spawned;
}

public class Enemy : MonoBehaviour {
    public bool HasHealth;
    public Transform CenterTransform;
    private void Awake() { HasHealth = GetComponent<EnemyHealth>(); }
    public Vector3 Center { get { return CenterTransform ? CenterTransform.position : transform.position; } }
    public bool Alive { get { var health = GetComponent<EnemyHealth>(); return gameObject.activeInHierarchy && (!health || !health.dead); } }
    // Spawns an enemy the way the level's enemy director does: a spawned parent holding the body, whose
    // center sits one unit up.
    public static Enemy Spawn(string name, Vector3 position, int health) {
        var parent = new GameObject("Enemy " + name).AddComponent<EnemyParent>();
        parent.transform.position = position;
        var body = new GameObject(name);
        body.transform.SetParent(parent.transform, false);
        body.AddComponent<EnemyHealth>().healthCurrent = health;
        var enemy = body.AddComponent<Enemy>();
        var center = new GameObject("Center");
        center.transform.SetParent(body.transform, false);
        center.transform.localPosition = Vector3.up;
        center.AddComponent<SphereCollider>().radius = 0.5f;
        center.layer = LayerMask.NameToLayer("Enemy");
        enemy.CenterTransform = center.transform;
        parent.Spawned = true;
        return enemy;
    }
}

public class EnemyHealth : MonoBehaviour {
    public int healthCurrent = 100;
    public bool dead, deadImpulse;
    private void Awake() { var enemy = GetComponent<Enemy>(); if (enemy) enemy.HasHealth = true; }
    // Damage lowers the current health; at zero the enemy dies, and on its next frame it despawns.
    public void Hurt(int damage, Vector3 hurtDirection) {
        if (dead) return;
        if (damage > 0) healthCurrent = Mathf.Max(0, healthCurrent - damage);
        if (healthCurrent > 0) return;
        dead = deadImpulse = true;
        Debug.Log(name + " died.");
    }
    private void Update() {
        if (!deadImpulse) return;
        deadImpulse = false;
        var parent = GetComponentInParent<EnemyParent>();
        if (parent) parent.Spawned = false;
        gameObject.SetActive(false);
    }
}

// Stand-in for the host game (Assembly-CSharp), written for this project: enemies and their director.
using System.Collections.Generic;
using UnityEngine;

public enum EnemyState { None, Spawn, Roaming, Investigate, Chase, Stunned, Despawn }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();

    private void Awake() => instance = this;

    // Enemies within radius of a noise go to investigate it.
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        foreach (EnemyParent parent in enemiesSpawned)
            if (parent && parent.Enemy && parent.Enemy.CenterTransform
                && Vector3.Distance(parent.Enemy.CenterTransform.position, position) <= radius)
                parent.Enemy.Investigate(position);
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public Difficulty difficulty;
    public string enemyName;
    public GameObject EnableObject;
    public Enemy Enemy;

    private void Awake() { if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Add(this); }
    private void OnDestroy() { if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Remove(this); }

    public void Despawn()
    {
        if (Enemy) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject) EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Spawn;
    public EnemyParent EnemyParent;
    public Vector3 InvestigatePosition;

    // Spawning ends after the first frame.
    private void Update() { if (CurrentState == EnemyState.Spawn) CurrentState = EnemyState.Roaming; }

    public void Investigate(Vector3 position)
    {
        if (CurrentState is not (EnemyState.Roaming or EnemyState.Investigate)) return;
        InvestigatePosition = position;
        CurrentState = EnemyState.Investigate;
    }
}

public class EnemyRigidbody : MonoBehaviour { public Enemy enemy; }

public class EnemyHealth : MonoBehaviour
{
    /// <summary>Full health; healthCurrent is what is left.</summary>
    public int health = 100;
    public int healthCurrent;
    private bool dead, deadImpulse;
    private Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        healthCurrent = health;
    }

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || deadImpulse || _damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent == 0) deadImpulse = true;
    }

    // The frame after the killing blow the enemy is dead and despawns.
    private void Update()
    {
        if (!deadImpulse) return;
        deadImpulse = false;
        dead = true;
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }
}

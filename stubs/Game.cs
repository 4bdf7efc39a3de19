/*
 * Stand-in for the game's own classes that the plug-in uses, in the global namespace as the game
 * declares them. Plain behaviour: enough for the plug-in's code to run against a level that Host
 * builds. The stock Duck's logic here just chases the local player.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    public static Camera MainCamera() => PlayerAvatar.instance != null ? PlayerAvatar.instance.GetComponentInChildren<Camera>() : null;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName = "Player";
    public bool isDisabled;
    public PlayerHealth playerHealth;
    public Transform playerTransform;

    void Awake()
    {
        playerHealth = GetComponent<PlayerHealth>();
        playerTransform = transform;
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    void Awake() => Instance = this;

    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (GameObject spawn in enemySetup.spawnObjects)
            if (SemiFunc.IsMultiplayer()) PhotonNetwork.InstantiateRoomObject("Enemies/" + spawn.name, position, Quaternion.identity);
            else Object.Instantiate(spawn, position, Quaternion.identity);
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool levelIsShop;

    void Awake() => instance = this;
}

public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new List<GameObject>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();

    void Awake() => instance = this;
}

public class GrabForce : ScriptableObject
{
    public float amount = 1f;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool isEnemy, isPlayer;
    public Rigidbody rb;

    void Awake() => rb = GetComponent<Rigidbody>();
}

// Not spawned at first; spawns a few seconds later and despawns when its time is up or it dies.
public class EnemyParent : MonoBehaviour
{
    public bool Spawned;
    public float DespawnedTimer = 3f;
    public float SpawnedTimer;
    EnemyHealth _health;

    void Awake() => _health = GetComponentInChildren<EnemyHealth>(true);

    void Update()
    {
        if (!Spawned && (DespawnedTimer -= Time.deltaTime) <= 0f)
        {
            Spawned = true;
            SpawnedTimer = 20f;
            _health.healthCurrent = _health.health;
            _health.dead = false;
        }
        else if (Spawned && ((SpawnedTimer -= Time.deltaTime) <= 0f || _health.dead))
        {
            Spawned = false;
            DespawnedTimer = 10f;
        }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 30;
    public int healthCurrent = 30;
    public bool dead;
    public bool objectHurt, objectHurtStun = true, impactHurt;
    public float objectHurtMultiplier = 0.5f;
    public int impactLightDamage = 1, impactMediumDamage = 3, impactHeavyDamage = 10;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent -= _damage;
        if (healthCurrent > 0) return;
        healthCurrent = 0;
        dead = true;
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyNavMeshAgent NavMeshAgent;
    public bool stunned;
    EnemyRigidbody _body;

    void Awake()
    {
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        _body = GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyRigidbody>(true);
    }

    public bool IsStunned() => stunned;

    public void EnemyTeleported(Vector3 teleportPosition) => _body.transform.position = teleportPosition;
}

// Walks in a straight line toward its destination at its speed, unless its enemy is stunned.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 2f;
    Vector3? _destination;
    Enemy _enemy;

    void Awake() => _enemy = GetComponent<Enemy>();

    public void OverrideAgent(float speed, float acceleration, float time) => this.speed = speed;
    public void SetDestination(Vector3 position) => _destination = position;
    public bool HasPath() => _destination.HasValue;
    public void ResetPath() => _destination = null;
    public void Warp(Vector3 position, bool teleport) => transform.position = position;

    void Update()
    {
        if (!(_destination is Vector3 d) || _enemy.IsStunned()) return;
        transform.position = Vector3.MoveTowards(transform.position, d, speed * Time.deltaTime);
        if ((transform.position - d).sqrMagnitude < 1e-6f) _destination = null;
    }
}

// Follows its agent unless it is held.
public class EnemyRigidbody : MonoBehaviour
{
    public bool grabbed;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 0.5f, grabTimeMax = 3f;
    public bool hasShakeRelease = true, grabOverride, stunFromFall = true;
    EnemyNavMeshAgent _agent;

    void Awake() => _agent = GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyNavMeshAgent>(true);

    void Update()
    {
        if (!grabbed) transform.position = _agent.transform.position;
    }
}

public class EnemyDuck : MonoBehaviour
{
    public PlayerAvatar playerTarget;
    Enemy _enemy;

    void Awake() => _enemy = GetComponent<Enemy>();

    void Update()
    {
        if (PlayerAvatar.instance != null) OnVision();
        if (playerTarget != null) _enemy.NavMeshAgent.SetDestination(playerTarget.transform.position);
    }

    void OnVision() => playerTarget = PlayerAvatar.instance;
}

public class EnemyDuckAnim : MonoBehaviour { }

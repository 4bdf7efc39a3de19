/*
 * Replaces an enemy's behaviour with a custom brain. JasonBrain gathers the enemy's components
 * from its EnemyParent root and hides the stock meshes behind a camera-facing sprite. On the
 * master client or in single player, it steers the nav agent between wandering and following a
 * spotted player, and it sends each voice line to the other clients by RPC. JasonImpact sits on
 * the enemy rigidbody and turns hard hits from thrown objects into delayed damage. DuckPatches
 * skips a set of EnemyDuck methods for any duck that a brain registers in Awake and removes in
 * OnDestroy, so the stock duck logic and the brain never both run.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace YeahOkay
{
    public class JasonBrain : MonoBehaviour
    {
        internal static readonly List<JasonBrain> All = new List<JasonBrain>();
        /// <summary>
        /// DuckPatches.Prefix reads this set, and membership alone is what stops the stock duck
        /// methods for this enemy.
        /// </summary>
        internal static readonly HashSet<EnemyDuck> Ducks = new HashSet<EnemyDuck>();

        internal EnemyParent parent;
        internal EnemyHealth health;

        Enemy _enemy;
        EnemyRigidbody _body;
        EnemyNavMeshAgent _agent;
        EnemyDuck _duck;
        PhotonView _view;
        Transform _sprite;
        /// <summary>
        /// Local position and scale of the sprite as authored; LateUpdate builds the bob and spawn
        /// rise from these each frame.
        /// </summary>
        Vector3 _spriteBase;
        Vector3 _spriteScale;
        Material _material;
        /// <summary>
        /// Stock mesh renderers, hidden again on every LateUpdate.
        /// </summary>
        readonly List<Renderer> _vanillaRenderers = new List<Renderer>();

        PlayerAvatar _target;
        float _nextLook;
        float _repath;
        float _wanderWait;
        float _nextSay;
        float _stuckTimer;
        /// <summary>
        /// Seconds of red tint left; set to 0.2 when health drops and decayed in LateUpdate.
        /// </summary>
        float _flash;
        /// <summary>
        /// -1 means health has not been sampled yet, so the first frame never counts as damage.
        /// </summary>
        int _lastHealth = -1;
        Vector3 _lastPos;
        Vector3 _lastVisualPos;
        bool _wasDead;
        float _spawnedAt;
        bool _wasSpawned;

        internal bool Alive => parent != null && parent.Spawned && health != null && !health.dead;

        /// <summary>
        /// Falls back to this transform when no EnemyRigidbody was found.
        /// </summary>
        Vector3 Position => _body != null ? _body.transform.position : transform.position;

        void Awake()
        {
            // Searches start from the EnemyParent root so the brain can sit anywhere beneath it;
            // without a parent, its own object is searched.
            parent = GetComponentInParent<EnemyParent>();
            GameObject host = parent != null ? parent.gameObject : gameObject;
            _enemy = host.GetComponentInChildren<Enemy>(true);
            health = host.GetComponentInChildren<EnemyHealth>(true);
            _body = host.GetComponentInChildren<EnemyRigidbody>(true);
            _duck = host.GetComponentInChildren<EnemyDuck>(true);
            _view = GetComponent<PhotonView>();

            // The renderer named JasonSprite becomes the sprite, and the last one wins if several
            // share the name. Only mesh and skinned mesh renderers are collected for hiding, so
            // other renderer kinds are left visible.
            foreach (Renderer r in host.GetComponentsInChildren<Renderer>(true))
            {
                if (r.gameObject.name == "JasonSprite")
                {
                    _sprite = r.transform;
                    _spriteBase = _sprite.localPosition;
                    _spriteScale = _sprite.localScale;
                    // Renderer.material returns a per-renderer instance, so the damage tint
                    // changes only this enemy.
                    _material = r.material;
                }
                else if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    _vanillaRenderers.Add(r);
                }
            }

            if (_duck != null) Ducks.Add(_duck);
            All.Add(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
            if (_duck != null) Ducks.Remove(_duck);
        }

        void Update()
        {
            if (parent == null || health == null) return;
            // Retried every frame until the Enemy exposes a non-null agent, because all movement
            // logic waits on it.
            if (_agent == null && _enemy != null) _agent = _enemy.NavMeshAgent;

            bool spawned = parent.Spawned;
            // Runs on the frame Spawned turns true: it drops any old target, applies the
            // configured health and stamps the time the sprite's rise-in animation starts from.
            if (spawned && !_wasSpawned)
            {
                _spawnedAt = Time.time;
                _target = null;
                health.health = YeahOkayPlugin.Health.Value;
                health.healthCurrent = YeahOkayPlugin.Health.Value;
            }
            _wasSpawned = spawned;

            // Any drop from last frame's health starts the flash, whatever caused the damage.
            if (_lastHealth >= 0 && health.healthCurrent < _lastHealth) _flash = 0.2f;
            _lastHealth = health.healthCurrent;

            bool mc = SemiFunc.IsMasterClientOrSingleplayer();

            bool dead = health.dead;
            // Fires once per death, on the frame dead turns true, and only on the master client.
            if (dead && !_wasDead && mc) YeahOkayPlugin.OnKilled();
            _wasDead = dead;

            if (mc)
            {
                // After the kill, the despawn timer is held at 99999 or more; while spawned and
                // not killed, the spawn timer never falls below 60.
                if (YeahOkayPlugin.Killed) parent.DespawnedTimer = Mathf.Max(parent.DespawnedTimer, 99999f);
                else if (spawned) parent.SpawnedTimer = Mathf.Max(parent.SpawnedTimer, 60f);
            }

            // Only the master client moves the enemy; other clients just draw the sprite and play
            // lines received by RPC.
            if (!spawned || dead || !mc || _agent == null) return;
            if (_body != null && _body.grabbed) return;
            if (_enemy != null && _enemy.IsStunned()) return;

            // A disabled or dead target is dropped, and the enemy goes back to idle scanning on
            // this same frame.
            if (_target != null &&
                (_target.isDisabled || (_target.playerHealth != null && _target.playerHealth.health <= 0)))
                _target = null;

            if (_target == null) UpdateIdle();
            else UpdateFollow();
        }

        void UpdateIdle()
        {
            _agent.OverrideAgent(YeahOkayPlugin.WanderSpeed.Value, 30f, 0.3f);

            // Scans at most five times a second. The first player in PlayerGetAll order that
            // passes CanSpot becomes the target and hears a line at once.
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.2f;
                foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                {
                    if (p == null || p.isDisabled || !CanSpot(p)) continue;
                    _target = p;
                    Say();
                    YeahOkayPlugin.Log.LogInfo($"Jason found {p.playerName}.");
                    return;
                }
            }

            // A new wander point is picked only when the agent has no path and the random 0.5–3 s
            // pause is over. Truck points are skipped and points are snapped to navmesh within 2
            // m; a failed pick still waits out the pause.
            if (!_agent.HasPath() && Time.time >= _wanderWait)
            {
                List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
                if (points != null && points.Count > 0)
                {
                    LevelPoint lp = points[Random.Range(0, points.Count)];
                    if (lp != null && !lp.Truck && NavMesh.SamplePosition(lp.transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                        _agent.SetDestination(hit.position);
                }
                _wanderWait = Time.time + Random.Range(0.5f, 3f);
            }
        }

        void UpdateFollow()
        {
            _agent.OverrideAgent(YeahOkayPlugin.FollowSpeed.Value, 30f, 0.3f);

            Vector3 target = _target.playerTransform != null ? _target.playerTransform.position : _target.transform.position;
            // Only horizontal distance counts, so a floor above or below the player does not add
            // to it.
            Vector3 flat = Position - target;
            flat.y = 0f;
            float dist = flat.magnitude;

            // Inside FollowDistance the path is cleared so the enemy stops near the player.
            // Otherwise the destination is refreshed at most every 0.2 s, snapped within 4 m, or
            // taken raw when no navmesh is close.
            if (dist <= YeahOkayPlugin.FollowDistance.Value) _agent.ResetPath();
            else if (Time.time >= _repath)
            {
                _repath = Time.time + 0.2f;
                _agent.SetDestination(NavMesh.SamplePosition(target, out NavMeshHit hit, 4f, NavMesh.AllAreas) ? hit.position : target);
            }

            // Stuck threshold scales with frame time: at 60 fps, 0.0004*0.0167*60 ≈ 0.0004, so
            // moving under about 0.02 m in a frame counts. It is checked only when more than 1 m
            // beyond follow distance.
            if (dist > YeahOkayPlugin.FollowDistance.Value + 1f &&
                (Position - _lastPos).sqrMagnitude < 0.0004f * Time.deltaTime * 60f) _stuckTimer += Time.deltaTime;
            else _stuckTimer = 0f;
            _lastPos = Position;

            float catchUp = YeahOkayPlugin.CatchUpDistance.Value;
            // A CatchUpDistance of 0 disables teleporting. The stuck timer resets only on success,
            // so a failed attempt is retried next frame.
            if (catchUp > 0f && (dist > catchUp || _stuckTimer > 6f) && TryCatchUp(target)) _stuckTimer = 0f;

            if (Time.time >= _nextSay) Say();
        }

        bool CanSpot(PlayerAvatar p)
        {
            // The eye sits at 80% of the configured height and the aim 1.2 m above the player
            // root. Inside NoticeRange a player is spotted through walls; beyond SpotRange, never.
            Vector3 eye = Position + Vector3.up * (YeahOkayPlugin.Height.Value * 0.8f);
            Vector3 aim = p.playerTransform.position + Vector3.up * 1.2f;
            Vector3 d = aim - eye;
            float dist = d.magnitude;
            if (dist <= YeahOkayPlugin.NoticeRange.Value) return true;
            if (dist > YeahOkayPlugin.SpotRange.Value) return false;

            // RaycastAll hits come back unordered, so any collider on the line that belongs to
            // neither this enemy nor a player blocks sight. Triggers are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, d / dist, dist, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<EnemyParent>() == parent) continue;
                if (hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
                return false;
            }
            return true;
        }

        bool TryCatchUp(Vector3 center)
        {
            Camera cam = SemiFunc.MainCamera();
            // Up to 12 random points 8–16 m around the player, each snapped within 3 m, are tried.
            // Points the local main camera can see are rejected, and false comes back if all fail.
            for (int i = 0; i < 12; i++)
            {
                Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(8f, 16f);
                if (!NavMesh.SamplePosition(center + new Vector3(ring.x, 0f, ring.y), out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
                if (cam != null && YeahOkayPlugin.CanSee(cam, hit.position + Vector3.up * 0.3f)) continue;

                _agent.Warp(hit.position, true);
                _enemy.EnemyTeleported(hit.position);
                return true;
            }
            return false;
        }

        void Say()
        {
            List<AudioClip> clips = YeahOkayPlugin.Clips;
            // Clamps the range, so a min of 0.2 and a max of 0.1 become 0.5 and 0.5. The next line
            // is due after this clip's length plus the gap, so lines never overlap; with no clips,
            // it just waits max.
            float min = Mathf.Max(0.5f, YeahOkayPlugin.MinSayInterval.Value);
            float max = Mathf.Max(min, YeahOkayPlugin.MaxSayInterval.Value);
            if (clips.Count == 0)
            {
                _nextSay = Time.time + max;
                return;
            }
            int pick = Random.Range(0, clips.Count);
            _nextSay = Time.time + clips[pick].length + Random.Range(min, max);
            PlayLine(pick);

            // The clip is picked only here, and its index is sent so every client plays the same
            // clip. In single player or with view id 0, it plays locally only.
            if (SemiFunc.IsMultiplayer() && _view != null && _view.ViewID != 0)
                _view.RPC("JasonSayRPC", RpcTarget.Others, pick);
        }

        [PunRPC]
        public void JasonSayRPC(int index)
        {
            PlayLine(index);
        }

        void PlayLine(int index)
        {
            // An out-of-range index, such as one from an RPC, is ignored.
            if (index < 0 || index >= YeahOkayPlugin.Clips.Count) return;
            Transform emitter = _body != null ? _body.transform : transform;
            ModAudio.Play(YeahOkayPlugin.Clips[index], emitter, emitter.position,
                YeahOkayPlugin.Volume.Value, YeahOkayPlugin.SoundRange.Value, 1f);
        }

        void LateUpdate()
        {
            // Renderers are disabled every frame, so one re-enabled elsewhere is hidden again by
            // the next LateUpdate.
            for (int i = 0; i < _vanillaRenderers.Count; i++)
            {
                Renderer r = _vanillaRenderers[i];
                if (r != null && r.enabled) r.enabled = false;
            }

            if (_sprite == null) return;

            Camera cam = SemiFunc.MainCamera();
            if (cam == null) cam = Camera.main;
            if (cam != null)
            {
                // Turns only around the vertical axis, since y is zeroed so the sprite stays
                // upright. It is skipped when the camera is almost directly above.
                Vector3 toCam = _sprite.position - cam.transform.position;
                toCam.y = 0f;
                if (toCam.sqrMagnitude > 0.001f) _sprite.rotation = Quaternion.LookRotation(toCam);
            }

            Vector3 pos = Position;
            // Speed is horizontal distance moved since last frame; above 0.3 m/s the sprite bobs
            // by |sin(12t)|, up to 15% of its height.
            float speed = Time.deltaTime > 0f ? new Vector2(pos.x - _lastVisualPos.x, pos.z - _lastVisualPos.z).magnitude / Time.deltaTime : 0f;
            _lastVisualPos = pos;

            float height = _spriteScale.y;
            float step = speed > 0.3f ? Mathf.Abs(Mathf.Sin(Time.time * 12f)) * height * 0.15f : 0f;
            // Rise goes from 0 to 1 over 0.3 s after spawn. At 0.15 s it is 0.5: scale is halved
            // and the sprite sits a quarter of its height below base.
            float rise = Mathf.Clamp01((Time.time - _spawnedAt) / 0.3f);
            _sprite.localPosition = _spriteBase + new Vector3(0f, -height * 0.5f * (1f - rise) + step, 0f);
            _sprite.localScale = new Vector3(_spriteScale.x * rise, _spriteScale.y * rise, 1f);

            if (_material != null)
            {
                // The tint fades linearly from (1, 0.3, 0.3) to white over 0.2 s.
                _flash = Mathf.Max(0f, _flash - Time.deltaTime);
                _material.color = Color.Lerp(Color.white, new Color(1f, 0.3f, 0.3f), _flash / 0.2f);
            }
        }
    }

    public class JasonImpact : MonoBehaviour
    {
        const float MinSpeed = 4f;

        EnemyHealth _health;
        EnemyRigidbody _body;
        float _lastHit;
        /// <summary>
        /// Starts at -99 so the first 1.5 s of play are not treated as recently held.
        /// </summary>
        float _lastHeld = -99f;
        /// <summary>
        /// -1 means no damage is pending.
        /// </summary>
        float _applyAt = -1f;
        int _pendingDamage;
        int _healthAtHit;
        Vector3 _pendingDir;

        void Awake()
        {
            _body = GetComponent<EnemyRigidbody>();
            _health = GetComponentInParent<EnemyParent>() != null ? GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyHealth>(true) : null;
        }

        void Update()
        {
            if (_body != null && _body.grabbed) _lastHeld = Time.time;

            // After the 0.15 s delay, damage lands only if health has not dropped since the hit,
            // so a hit already counted some other way is not applied twice.
            if (_applyAt > 0f && Time.time >= _applyAt)
            {
                _applyAt = -1f;
                if (_health != null && !_health.dead && _health.healthCurrent >= _healthAtHit)
                {
                    YeahOkayPlugin.Log.LogInfo($"[Jason] fallback impact damage {_pendingDamage}.");
                    _health.Hurt(_pendingDamage, _pendingDir);
                }
            }
        }

        void OnCollisionEnter(Collision c)
        {
            float scale = YeahOkayPlugin.ImpactDamage.Value;
            if (scale <= 0f || _health == null || _health.dead) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // A 0.4 s cooldown is enforced, and only one pending hit is held at a time.
            if (Time.time - _lastHit < 0.4f || _applyAt > 0f) return;

            float speed = c.relativeVelocity.magnitude;
            if (speed < MinSpeed) return;

            float mass;
            PhysGrabObject grab = c.collider.GetComponentInParent<PhysGrabObject>();
            // Thrown objects use their rigidbody mass, while enemies, players and objects without
            // a rigidbody are ignored. With no grab object, a hit counts only if this enemy was
            // held within 1.5 s and speed is at least 6; mass is then taken as 2.
            if (grab != null)
            {
                if (grab.isEnemy || grab.isPlayer || grab.rb == null) return;
                mass = grab.rb.mass;
            }
            else if (Time.time - _lastHeld <= 1.5f && speed >= MinSpeed + 2f) mass = 2f;
            else return;

            // Damage is (speed − 2) × mass clamped to 0.5–8 × scale: speed 6, mass 1, scale 1
            // gives 4.
            int damage = Mathf.RoundToInt((speed - MinSpeed / 2f) * Mathf.Clamp(mass, 0.5f, 8f) * scale);
            if (damage <= 0) return;

            _lastHit = Time.time;
            _pendingDamage = damage;
            _healthAtHit = _health.healthCurrent;
            // Points opposite the first contact normal, or up when there is no contact.
            _pendingDir = c.contactCount > 0 ? -c.GetContact(0).normal : Vector3.up;

            _applyAt = Time.time + 0.15f;
        }
    }

    [HarmonyPatch]
    internal static class DuckPatches
    {
        /// <summary>
        /// Names that EnemyDuck does not declare are silently left out by TargetMethods.
        /// </summary>
        static readonly string[] Skip = { "Update", "FixedUpdate", "OnVision", "OnInvestigate", "OnHurt", "OnGrabbed", "OnObjectHurt", "TargetPositionLogic", "IdleBreakerSet" };

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in Skip)
            {
                MethodInfo m = AccessTools.DeclaredMethod(typeof(EnemyDuck), name);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// One prefix serves every patched method: it returns false to skip the original for
        /// registered ducks and lets all other ducks run normally.
        /// </summary>
        static bool Prefix(EnemyDuck __instance)
        {
            return !JasonBrain.Ducks.Contains(__instance);
        }
    }
}

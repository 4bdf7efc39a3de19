/*
 * Sets up the plugin: it binds the settings, loads a sprite and voice clips from the plugin's
 * folder, applies Harmony patches and registers an EnemyClone of the game's Duck enemy that
 * Customise reshapes. On the host or in singleplayer, Update follows the current level each frame.
 * It rolls once per level whether and when the creature appears, then calls TrySpawn until the
 * wanted number is placed or the creature has been killed. OnKilled, DebugSpawn and DebugKill
 * share the static Killed flag with that loop. CanSee is a camera line-of-sight test used by other
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Networking = UnityEngine.Networking;
using UnityEngine;
using UnityEngine.AI;

namespace YeahOkay
{
    [BepInPlugin(Guid, "Yeah Okay", "2.0.0")]
    public class YeahOkayPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "com.owner.yeahokay";

        /// <summary>
        /// Assigned in Awake, so the static methods below can only log once Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Bound in Awake. Height, Health and GrabForceNeeded are applied to the template inside
        /// Customise, so a template built before a change keeps the old values, while the spawning
        /// values are read each time Update or TrySpawn uses them.
        /// </summary>
        internal static ConfigEntry<float> SpawnChance;
        internal static ConfigEntry<float> SpawnDelayMin;
        internal static ConfigEntry<float> SpawnDelayMax;
        internal static ConfigEntry<float> MinSpawnDistance;
        internal static ConfigEntry<int> Health;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<float> GrabForceNeeded;
        internal static ConfigEntry<float> ImpactDamage;
        internal static ConfigEntry<float> WanderSpeed;
        internal static ConfigEntry<float> FollowSpeed;
        internal static ConfigEntry<float> SpotRange;
        internal static ConfigEntry<float> NoticeRange;
        internal static ConfigEntry<float> FollowDistance;
        internal static ConfigEntry<float> CatchUpDistance;
        internal static ConfigEntry<float> MinSayInterval;
        internal static ConfigEntry<float> MaxSayInterval;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> SoundRange;

        /// <summary>
        /// Filled by separate LoadClip coroutines in the order their loads finish, so the order is
        /// not fixed and a failed file just leaves fewer entries.
        /// </summary>
        internal static readonly List<AudioClip> Clips = new List<AudioClip>();
        internal static Texture2D Sprite;

        /// <summary>
        /// ResourcePath is a const, so it is already available here even though it is declared
        /// below this static initialiser.
        /// </summary>
        internal static readonly EnemyClone Clone = new EnemyClone(
            ResourcePath, "Jason", typeof(EnemyDuck), Customise);

        internal const string ResourcePath = "Enemies/Enemy - Jason (YeahOkay)";

        private static string _dir;

        /// <summary>
        /// Per-level state: a new LevelGenerator instance resets the roll, the spawn count and
        /// Killed.
        /// </summary>
        private static LevelGenerator _lastLevel;
        private static bool _rolled;
        private static bool _spawnThisLevel;
        private static float _spawnAt;
        private static int _spawned;

        /// <summary>
        /// Set by OnKilled and cleared on a new level or by DebugSpawn; while true, Update places
        /// no more spawns.
        /// </summary>
        internal static bool Killed;

        private void Awake()
        {
            Log = Logger;
            // Assets are read from the folder holding this plugin's DLL.
            _dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            SpawnChance = Config.Bind("Spawning", "SpawnChance", 0.2f,
                new ConfigDescription("Chance he turns up in a level. 0.2 = about 1 in 5 levels.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SpawnDelayMin = Config.Bind("Spawning", "SpawnDelayMin", 120f,
                "Earliest he shows up, seconds into the level.");
            SpawnDelayMax = Config.Bind("Spawning", "SpawnDelayMax", 300f,
                "Latest he shows up, seconds into the level.");
            MinSpawnDistance = Config.Bind("Spawning", "MinSpawnDistance", 14f,
                "He spawns at least this far (metres) from every player.");

            Health = Config.Bind("Guy", "Health", 60,
                new ConfigDescription("How much damage kills him. Slams, throws and weapons do the game's normal enemy damage.",
                    new AcceptableValueRange<int>(1, 2000)));
            GrabForceNeeded = Config.Bind("Guy", "GrabForceNeeded", 0.1f,
                "How strong a grab beam must be to pick him up. Near 0 = anyone can hold him.");
            ImpactDamage = Config.Bind("Guy", "ImpactDamage", 1f,
                "Scales the extra damage from thrown objects and slams (fallback in case the game's own damage doesn't land). 0 = off.");
            Height = Config.Bind("Guy", "Height", 0.5f, "How tall he is, in metres. Really small.");
            WanderSpeed = Config.Bind("Guy", "WanderSpeed", 1.6f, "Speed while he hasn't found anyone yet.");
            FollowSpeed = Config.Bind("Guy", "FollowSpeed", 4.2f, "Speed once he is following someone. Walking is about 3-4, sprinting about 7.");
            SpotRange = Config.Bind("Guy", "SpotRange", 16f, "He notices a player he can see within this many metres.");
            NoticeRange = Config.Bind("Guy", "NoticeRange", 3.5f, "He notices a player through walls this close.");
            FollowDistance = Config.Bind("Guy", "FollowDistance", 1.3f, "How close he stands next to the player he follows.");
            CatchUpDistance = Config.Bind("Guy", "CatchUpDistance", 45f,
                "If he falls this far behind he pops out of sight near them. 0 = never.");

            MinSayInterval = Config.Bind("Sound", "MinSayInterval", 3.5f, "Min seconds between 'yeah, okay' while following.");
            MaxSayInterval = Config.Bind("Sound", "MaxSayInterval", 8f, "Max seconds between 'yeah, okay' while following.");
            Volume = Config.Bind("Sound", "Volume", 1f, "Voice volume.");
            SoundRange = Config.Bind("Sound", "Range", 25f,
                "How far away (m) you can hear him. Fades with distance and is muffled by walls.");

            // May be null if loading fails; Customise then falls back to a fixed aspect ratio.
            Sprite = LoadTexture("yeah.png");
            // The four voice files are expected to be named with the numbers 1 to 4.
            for (int i = 1; i <= 4; i++)
                StartCoroutine(LoadClip("yeah" + i + ".ogg"));

            new Harmony(Guid).PatchAll(typeof(YeahOkayPlugin).Assembly);
            Log.LogInfo("Yeah Okay loaded.");
        }

        private static Texture2D LoadTexture(string file)
        {
            try
            {
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // file's image, and the true flag asks for mipmaps.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(_dir, file)));
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                return tex;
            }
            catch (Exception e)
            {
                Log.LogError("Failed to load " + file + ": " + e);
                return null;
            }
        }

        private IEnumerator LoadClip(string file)
        {
            // UnityWebRequest needs a URI, so the local path is turned into a file URI.
            string uri = new Uri(Path.Combine(_dir, file)).AbsoluteUri;
            using (Networking.UnityWebRequest req = Networking.UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                // Yielding here suspends the coroutine until the load finishes, so Awake returns
                // without waiting for the clips.
                yield return req.SendWebRequest();
                if (req.result != Networking.UnityWebRequest.Result.Success)
                {
                    Log.LogError("Failed to load " + file + ": " + req.error);
                    yield break;
                }
                AudioClip clip = Networking.DownloadHandlerAudioClip.GetContent(req);
                clip.name = file;
                Clips.Add(clip);
            }
        }

        // Turns the game's Duck clone into our guy.
        private static void Customise(GameObject template)
        {
            // Runs on the template before any spawn; throwing here stops the customisation if the
            // Duck's parts are missing.
            EnemyClone.HideVanillaVisuals(template, typeof(EnemyDuckAnim));

            EnemyDuck duck = template.GetComponentInChildren<EnemyDuck>(true);
            EnemyRigidbody body = template.GetComponentInChildren<EnemyRigidbody>(true);
            if (duck == null || body == null)
                throw new Exception("Duck enemy is missing EnemyDuck or EnemyRigidbody.");

            // The brain goes on the object carrying the PhotonView if one exists, otherwise on the
            // duck object itself.
            PhotonView view = duck.GetComponent<PhotonView>() ?? duck.GetComponentInParent<PhotonView>();
            GameObject brainHost = view != null ? view.gameObject : duck.gameObject;
            brainHost.AddComponent<JasonBrain>();

            float h = Height.Value;
            // Width follows the sprite's aspect ratio: a 256x512 image at Height 0.5 gives w =
            // 0.25, and with no sprite w = 0.3.
            float w = Sprite != null ? h * Sprite.width / Sprite.height : h * 0.6f;

            // Nothing of the Duck's body is needed, so it is all replaced with our sprite.
            Vector3 center = EnemyClone.ReplaceBodyCollider(body, new Vector3(w * 0.8f, h * 0.95f, 0.3f), out _);

            GameObject sprite = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's own collider is removed so only the replacement body collider takes part
            // in physics.
            UnityEngine.Object.DestroyImmediate(sprite.GetComponent<Collider>());
            sprite.name = "JasonSprite";
            sprite.transform.SetParent(body.transform, false);
            // The quad is raised half its height above the centre that ReplaceBodyCollider
            // returned.
            sprite.transform.localPosition = center + new Vector3(0f, h * 0.5f, 0f);
            sprite.transform.localScale = new Vector3(w, h, 1f);
            Renderer r = sprite.GetComponent<Renderer>();
            r.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = Sprite };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // If no EnemyHealth is found, Health is not applied and only the grab settings are
            // changed.
            EnemyHealth health = template.GetComponentInChildren<EnemyHealth>(true);
            if (health != null)
                health.health = Health.Value;
            MakeGrabbableAndHurtable(body, health);

            body.gameObject.AddComponent<JasonImpact>();
        }

        // Makes throwing and slamming him hurt, and makes any grab beam able to hold him.
        private static void MakeGrabbableAndHurtable(EnemyRigidbody body, EnemyHealth health)
        {
            try
            {
                // The game's original values are logged before they are overwritten, for
                // comparison in the log.
                Log.LogInfo("[Jason] vanilla grab: force=" + (body.grabForceNeeded != null ? body.grabForceNeeded.amount.ToString() : "null") +
                    string.Format(" time={0} timeMax={1} shakeRelease={2} override={3} ", body.grabTimeNeeded, body.grabTimeMax, body.hasShakeRelease, body.grabOverride) +
                    string.Format("stunFromFall={0}", body.stunFromFall));
                if (health != null)
                    Log.LogInfo(string.Format("[Jason] vanilla hurt: objectHurt={0} x{1} stun={2} ", health.objectHurt, health.objectHurtMultiplier, health.objectHurtStun) +
                        string.Format("impactHurt={0} dmg={1}/{2}/{3}", health.impactHurt, health.impactLightDamage, health.impactMediumDamage, health.impactHeavyDamage));

                // A fresh GrabForce asset is made so the shared one on the Duck is not changed;
                // negative settings are clamped to 0.
                GrabForce force = ScriptableObject.CreateInstance<GrabForce>();
                force.amount = Mathf.Max(0f, GrabForceNeeded.Value);
                body.grabForceNeeded = force;
                body.grabTimeNeeded = 0f;
                body.hasShakeRelease = false;

                if (health != null)
                {
                    health.objectHurt = true;
                    // Max keeps the game's own values whenever they are already higher than these
                    // floors.
                    health.objectHurtMultiplier = Mathf.Max(health.objectHurtMultiplier, 1f);
                    health.impactHurt = true;
                    health.impactLightDamage = Mathf.Max(health.impactLightDamage, 2);
                    health.impactMediumDamage = Mathf.Max(health.impactMediumDamage, 6);
                    health.impactHeavyDamage = Mathf.Max(health.impactHeavyDamage, 15);
                }
            }
            catch (Exception e) { Log.LogError("Could not tune Jason's grab/hurt settings: " + e); }
        }

        // ----------- spawning -----------

        private void Update()
        {
            // Everything runs inside a try so an exception is logged instead of escaping Update
            // every frame.
            try
            {
                // Called every frame, before the level checks, so the template can be built as
                // soon as the game has loaded the Duck.
                Clone.EnsureBuilt();

                if (Input.GetKeyDown(KeyCode.F6))
                    Log.LogInfo(DebugSpawn());
                if (Input.GetKeyDown(KeyCode.F7))
                    Log.LogInfo(DebugKill());

                LevelGenerator level = LevelGenerator.Instance;
                if (level == null)
                {
                    // Clearing this makes re-entering the same LevelGenerator instance count as a
                    // new level.
                    _lastLevel = null;
                    return;
                }
                if (level != _lastLevel)
                {
                    _lastLevel = level;
                    _rolled = false;
                    _spawned = 0;
                    Killed = false;
                }

                // Only the host or singleplayer rolls and spawns; the level must be a normal
                // playable one and the template must be ready.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !IsInLevel() || !Clone.Ready)
                    return;

                if (!_rolled)
                {
                    _rolled = true;
                    // ChaosLink.Active forces a spawn regardless of SpawnChance.
                    _spawnThisLevel = UnityEngine.Random.value < SpawnChance.Value || ChaosLink.Active;
                    float min = Mathf.Max(0f, SpawnDelayMin.Value);
                    // A max below min is raised to min; with min 200 and max 100 the delay is
                    // always 200 s, or 100 s with a ChaosLink.Multiplier of 2.
                    float max = Mathf.Max(min, SpawnDelayMax.Value);
                    _spawnAt = Time.time + UnityEngine.Random.Range(min, max) / ChaosLink.Multiplier;
                    Log.LogInfo(_spawnThisLevel ? "Jason will show up in " + (_spawnAt - Time.time).ToString("0") + "s." : "No Jason this level.");
                }

                if (!_spawnThisLevel || Killed || Time.time < _spawnAt)
                    return;

                // With ChaosLink active the count is the rounded multiplier, at least 1; a
                // multiplier of 2.6 wants 3 spawns.
                int want = ChaosLink.Active ? Mathf.Max(1, Mathf.RoundToInt(ChaosLink.Multiplier)) : 1;
                if (_spawned < want)
                {
                    // _spawnAt is left unchanged after a success, so when more than one is wanted
                    // the next one is placed on the following frame.
                    if (TrySpawn(MinSpawnDistance.Value))
                        _spawned++;
                    else
                        _spawnAt = Time.time + 2f;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e);
            }
        }

        private static bool IsInLevel()
        {
            // Requires a generated level in the main game state, not the shop, with a local player
            // present.
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
                return false;
            if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
                return false;
            if (RunManager.instance != null && RunManager.instance.levelIsShop)
                return false;
            return PlayerAvatar.instance != null;
        }

        private static bool TrySpawn(float minDistance)
        {
            List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
            if (points == null || points.Count == 0)
                return false;

            // Up to 30 random path points are tried; false means none passed, and the caller
            // decides when to retry.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                LevelPoint point = points[UnityEngine.Random.Range(0, points.Count)];
                // Truck points are skipped.
                if (point == null || point.Truck)
                    continue;

                // Snaps the point to the NavMesh within 2 m and discards it if there is no NavMesh
                // nearby.
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    continue;

                bool tooClose = false;
                // The point must be at least minDistance from every player, not just the nearest
                // one.
                foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                    if (player != null && Vector3.Distance(player.transform.position, hit.position) < minDistance)
                    {
                        tooClose = true;
                        break;
                    }
                if (tooClose)
                    continue;

                LevelGenerator.Instance.EnemySpawn(Clone.Setup, hit.position);
                Log.LogInfo("Jason spawned.");
                return true;
            }
            return false;
        }

        internal static void OnKilled()
        {
            // Repeat calls do nothing, so the message is logged once per death.
            if (Killed)
                return;
            Killed = true;
            Log.LogInfo("Jason was killed. He stays dead for the rest of the level.");
        }

        // ----------- F6 / F7 -----------

        internal static string DebugSpawn()
        {
            if (!IsInLevel())
                return "Not in a level.";
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return "Only the host can spawn him.";
            if (!Clone.EnsureBuilt())
                return "Jason not built yet (vanilla Duck not loaded?). See log.";

            // Clearing Killed also lets Update's automatic spawning resume if this level's roll
            // chose to spawn.
            Killed = false;
            // Uses a 6 m minimum instead of MinSpawnDistance so a manual spawn is more likely to
            // find a point.
            return TrySpawn(6f) ? "Jason spawning (takes a few seconds)." : "No spawn point found, try again.";
        }

        internal static string DebugKill()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return "Only the host can kill him.";

            int n = 0;
            foreach (JasonBrain brain in JasonBrain.All)
                if (brain != null && brain.Alive)
                {
                    // The damage is far above the 2000 cap on Health, so one hit kills whatever
                    // the setting.
                    brain.health.Hurt(100000, Vector3.up);
                    n++;
                }
            return n > 0 ? "Killed Jason." : "He is not out.";
        }

        // ----------- helpers -----------

        internal static bool CanSee(Camera cam, Vector3 point)
        {
            Vector3 vp = cam.WorldToViewportPoint(point);
            // Points behind the camera are rejected, and the view is allowed a 10% margin past
            // each screen edge.
            if (vp.z <= 0f || vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.1f)
                return false;

            Vector3 dir = point - cam.transform.position;
            float dist = dir.magnitude;
            // The ray stops 0.3 m short of the point so the target's own collider is not hit; any
            // other non-player hit on the line blocks the view, and hitting a player does not.
            foreach (RaycastHit hit in Physics.RaycastAll(cam.transform.position, dir / dist, dist - 0.3f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<PlayerAvatar>() == null)
                    return false;
            return true;
        }
    }
}

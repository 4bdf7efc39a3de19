/*
 * Stand-in for what runs around the plug-in in the game: Unity's frame loop and the game's level
 * loading. Used by the example and the tests. A level is a 60 x 60 m walkable floor with three
 * walls, a dozen path points (one at the truck), the local player at the truck looking along +z,
 * and an EnemyDirector that holds the stock Duck.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

public static class Host
{
    public const float Fps = 60f;

    // One frame: time, Update, coroutines, LateUpdate, then the destroys that are due.
    public static void Frame(float dt = 1f / Fps) => Engine.Frame(dt);

    public static void Run(float seconds)
    {
        for (int i = (int)Math.Round(seconds * Fps); i > 0; i--) Frame();
    }

    // The key counts as pressed during the next frame.
    public static void Press(KeyCode key) => Input.Down.Add(key);

    // Returns the local player.
    public static PlayerAvatar LoadLevel(bool shop = false, bool inRoom = false, bool master = true, bool duck = true)
    {
        foreach (GameObject go in Engine.Objects.Where(o => !o.kept && o.transform.parent == null).ToArray())
            Object.DestroyImmediate(go);
        PhotonNetwork.InRoom = inRoom;
        PhotonNetwork.IsMasterClient = master;
        NavMesh.Areas.Clear();
        NavMesh.Areas.Add((new Vector3(-30f, 0f, -30f), new Vector3(30f, 0f, 30f)));

        GameObject level = Make("Level", null, Vector3.zero, typeof(GameDirector), typeof(RunManager), typeof(EnemyDirector), typeof(LevelGenerator));
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        RunManager.instance.levelIsShop = shop;
        AddWall(new Vector3(0f, 1.5f, 0f), new Vector3(16f, 3f, 0.3f));
        AddWall(new Vector3(-14f, 1.5f, -10f), new Vector3(0.3f, 3f, 10f));
        AddWall(new Vector3(14f, 1.5f, 10f), new Vector3(0.3f, 3f, 10f));
        float[] points = { 0, -24, -20, -20, 20, -20, -20, 0, 20, 0, -20, 20, 0, 20, 20, 20, -8, -10, 8, -10, -8, 10, 8, 10 };
        for (int i = 0; i < points.Length; i += 2)
            Make("Path Point", level.transform, new Vector3(points[i], 0f, points[i + 1]), typeof(LevelPoint)).GetComponent<LevelPoint>().Truck = i == 0;
        LevelGenerator.Instance.LevelPathPoints = level.GetComponentsInChildren<LevelPoint>().ToList();
        LevelGenerator.Instance.Generated = true;

        if (duck)
        {
            // Prefabs sit under an inactive object, so they never wake, as assets do in Unity.
            GameObject assets = Make("Assets", null, Vector3.zero);
            assets.SetActive(false);
            EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.spawnObjects.Add(Duck(assets.transform));
            EnemyDirector.instance.enemiesDifficulty2.Add(setup);
        }
        PlayerAvatar.instance = AddPlayer("Player", new Vector3(0f, 0f, -18f));
        Make("Camera", PlayerAvatar.instance.transform, new Vector3(0f, 1.6f, 0f), typeof(Camera));
        return PlayerAvatar.instance;
    }

    public static PlayerAvatar AddPlayer(string name, Vector3 position)
    {
        GameObject go = Make(name, null, position, typeof(PlayerHealth), typeof(PlayerAvatar));
        Box(go, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));
        PlayerAvatar player = go.GetComponent<PlayerAvatar>();
        player.playerName = name;
        GameDirector.instance.PlayerList.Add(player);
        return player;
    }

    public static BoxCollider AddWall(Vector3 center, Vector3 size) => Box(Make("Wall", null, Vector3.zero), center, size);

    static GameObject Duck(Transform assets)
    {
        GameObject root = Make("Enemy - Duck", assets, Vector3.zero, typeof(EnemyParent));
        Make("Enemy", root.transform, Vector3.zero, typeof(Enemy), typeof(EnemyHealth), typeof(EnemyDuck), typeof(PhotonView), typeof(EnemyNavMeshAgent));
        GameObject body = Make("Rigidbody", root.transform, Vector3.zero, typeof(EnemyRigidbody), typeof(Rigidbody), typeof(PhysGrabObject));
        body.GetComponent<PhysGrabObject>().isEnemy = true;
        Box(body, new Vector3(0f, 0.4f, 0f), new Vector3(0.6f, 0.8f, 0.8f));
        GameObject anim = Make("Visuals", body.transform, Vector3.zero, typeof(EnemyDuckAnim));
        Make("Mesh", anim.transform, Vector3.zero, typeof(SkinnedMeshRenderer));
        Make("Beak", anim.transform, new Vector3(0f, 0.6f, 0.3f), typeof(MeshRenderer));
        return root;
    }

    static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        (box.center, box.size) = (center, size);
        return box;
    }

    static GameObject Make(string name, Transform parent, Vector3 localPosition, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }
}

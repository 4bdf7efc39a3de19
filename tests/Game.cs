/*
 * Starts the plug-in as BepInEx does, on a new level, with its .cfg in a fresh folder. The
 * template is built once, with the default settings, before the first test.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using YeahOkay;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Game
{
    static GameObject _manager;

    static Game()
    {
        Start();
        Host.Frame();
    }

    internal static PlayerAvatar Start(string cfg = "", bool inRoom = false, bool master = true, bool duck = true, bool shop = false)
    {
        if (_manager) Object.DestroyImmediate(_manager);
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/" + YeahOkayPlugin.Guid + ".cfg", cfg);
        (ChaosLink.Active, ChaosLink.Multiplier) = (false, 1f);
        YeahOkayPlugin.Clips.Clear();
        ManualLogSource.Lines.Clear();
        UnityEngine.Random.InitState(1);
        PlayerAvatar player = Host.LoadLevel(shop, inRoom, master, duck);
        _manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(_manager);
        _manager.AddComponent<YeahOkayPlugin>();
        return player;
    }

    internal static bool Logged(string text) => Count(text) > 0;
    internal static int Count(string text) => ManualLogSource.Lines.Count(l => l.Contains(text));

    internal static void Press(KeyCode key)
    {
        Host.Press(key);
        Host.Frame();
    }

    // F6, then the few seconds the game takes to spawn him.
    internal static JasonBrain Spawn()
    {
        Press(KeyCode.F6);
        Host.Run(4f);
        return JasonBrain.All.Single(b => b.Alive);
    }

    // Spawns him while the player is out of play, then puts both where the test wants them.
    internal static JasonBrain Meet(Vector3 jasonAt, Vector3 playerAt, string cfg = "", bool inRoom = false)
    {
        PlayerAvatar player = Start(cfg, inRoom);
        player.isDisabled = true;
        JasonBrain jason = Spawn();
        Place(jason, jasonAt);
        player.transform.position = playerAt;
        player.isDisabled = false;
        return jason;
    }

    internal static void Place(JasonBrain jason, Vector3 at)
    {
        EnemyNavMeshAgent agent = jason.GetComponent<EnemyNavMeshAgent>();
        agent.ResetPath();
        agent.Warp(at, true);
        jason.parent.GetComponentInChildren<EnemyRigidbody>().transform.position = at;
    }

    internal static Vector3 Position(JasonBrain jason) => jason.parent.GetComponentInChildren<EnemyRigidbody>().transform.position;
}

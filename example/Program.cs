/*
 * The start: plays the game's part with the stand-ins. It loads a level, adds the plug-in as
 * BepInEx does, runs at 60 fps for the seconds given (30 by default), presses F6 after 1 s and
 * F7 5 s before the end, and prints a status line each second. The plug-in prints its own log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using YeahOkay;
using Object = UnityEngine.Object;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 30f;
int frames = (int)(seconds * Host.Fps);
FieldInfo target = typeof(JasonBrain).GetField("_target", BindingFlags.Instance | BindingFlags.NonPublic);
HashSet<AudioSource> heard = new HashSet<AudioSource>();
List<string> said = new List<string>();

// A fixed seed, so that each run plays the same way.
UnityEngine.Random.InitState(2);
Host.LoadLevel();
GameObject manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<YeahOkayPlugin>();

for (int frame = 1; frame <= frames; frame++)
{
    if (frame == (int)Host.Fps) Host.Press(KeyCode.F6);
    if (frame == frames - 5 * (int)Host.Fps) Host.Press(KeyCode.F7);
    Host.Frame();
    foreach (AudioSource line in Object.FindObjectsOfType<AudioSource>())
        if (heard.Add(line)) said.Add(line.clip.name);
    if (frame % (int)Host.Fps != 0) continue;

    JasonBrain jason = JasonBrain.All.FirstOrDefault();
    string status = jason == null ? "not out"
        : $"at {jason.parent.GetComponentInChildren<EnemyRigidbody>().transform.position}, " +
          $"health {jason.health.healthCurrent}/{jason.health.health}{(jason.Alive ? "" : " (not spawned)")}, " +
          $"following {(target.GetValue(jason) is PlayerAvatar p ? p.playerName : "nobody")}";
    Console.WriteLine($"[{frame / Host.Fps:0}s] Jason {status}{(said.Count > 0 ? ", said " + string.Join(", ", said) : "")}");
    said.Clear();
}

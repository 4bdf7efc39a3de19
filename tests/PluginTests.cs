/*
 * Jobs 1, 2, 3, 15 and 16: loading, settings, building Jason, F6 and F7.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using YeahOkay;

/// <summary>
/// Each fact begins with Game.Start, which makes a fresh temp folder, writes the given settings
/// file and resets the shared static lists, so no fact sees another's settings, clips or log lines.
/// </summary>
public class PluginTests
{
    [Fact]
    public void LoadWritesSettingsReadsAssetsAndPatches()
    {
        Game.Start();
        // Start wrote the settings file empty, so one frame must run before reading it for the
        // count below to find the written defaults.
        Host.Frame();
        string cfg = File.ReadAllText("BepInEx/config/" + YeahOkayPlugin.Guid + ".cfg");
        // Description and "Default value" lines start with '#', and section headers hold no " = ",
        // so only the 18 setting entries are counted.
        Assert.Equal(18, cfg.Split('\n').Count(l => !l.StartsWith('#') && l.Contains(" = ")));
        Assert.Contains("## Chance he turns up in a level. 0.2 = about 1 in 5 levels.\n# Default value: 0.2", cfg);
        Assert.Equal((256, 512), (YeahOkayPlugin.Sprite.width, YeahOkayPlugin.Sprite.height));
        // Lengths are rounded to two places and sorted, so the order the four clips load in does
        // not matter.
        Assert.Equal(new[] { 0.6f, 0.8f, 1f, 1.2f }, YeahOkayPlugin.Clips.Select(c => MathF.Round(c.length, 2)).OrderBy(l => l));
        // The plug-in's guid must appear among the Harmony owners of EnemyDuck.Update, showing its
        // patch was applied there.
        Assert.Contains(YeahOkayPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyDuck), "Update")).Owners);
        Assert.True(Game.Logged("Yeah Okay loaded."));
    }

    [Fact]
    public void MissingClipIsLoggedAndLeftOut()
    {
        // The clip is renamed, not deleted, and the finally block moves it back even if Start
        // throws, so later facts still find all four files.
        string clip = Path.Combine(AppContext.BaseDirectory, "yeah3.ogg");
        File.Move(clip, clip + ".away");
        try
        {
            Game.Start();
            Host.Frame();
        }
        finally
        {
            File.Move(clip + ".away", clip);
        }
        // Loading goes on past the missing file: the other three clips are kept and one error line
        // names the lost one.
        Assert.Equal(3, YeahOkayPlugin.Clips.Count);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.StartsWith("[Error") && l.Contains("Failed to load yeah3.ogg"));
    }

    [Fact]
    public void EditedSettingsAreUsedAndClamped()
    {
        // Health = 100 is used as written, and SpawnChance = 5 still leads to a scheduled spawn,
        // as the log line shows.
        Game.Start("[Guy]\nHealth = 100\n\n[Spawning]\nSpawnChance = 5\n");
        Assert.Equal(100, Game.Spawn().health.healthCurrent);
        Assert.True(Game.Logged("Jason will show up in"));
    }

    [Fact]
    public void JasonIsBuiltFromTheDuck()
    {
        Game.Start();
        // The single spawn object is the same one Photon's default prefab pool holds under the
        // plug-in's resource path, so instantiating by that path yields this template.
        GameObject template = YeahOkayPlugin.Clone.Setup.spawnObjects.Single();
        Assert.Same(template, ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[YeahOkayPlugin.ResourcePath]);
        // Inactive renderers are included; only the one named JasonSprite may stay enabled, so the
        // duck's own meshes are hidden.
        Assert.All(template.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.name == "JasonSprite", r.enabled));
        Assert.False(template.GetComponentInChildren<EnemyDuckAnim>(true).enabled);
        Transform sprite = template.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.enabled).transform;
        // 0.25 by 0.5 keeps the 1:2 shape of the 256 by 512 sprite.
        Assert.Equal((0.25f, 0.5f), (sprite.localScale.x, sprite.localScale.y));

        EnemyRigidbody body = template.GetComponentInChildren<EnemyRigidbody>(true);
        Assert.Single(body.GetComponentsInChildren<BoxCollider>(true));
        Assert.NotNull(body.GetComponent<JasonImpact>());
        Assert.NotNull(template.GetComponentInChildren<PhotonView>(true).GetComponent<JasonBrain>());
        Assert.Equal((60, true), (template.GetComponentInChildren<EnemyHealth>(true).health, template.GetComponentInChildren<EnemyHealth>(true).objectHurt));
        Assert.Equal((0.1f, 0f, false), (body.grabForceNeeded.amount, body.grabTimeNeeded, body.hasShakeRelease));
    }

    [Fact]
    public void TheCloneIsBuiltOnlyFromALoadedDuckAndAFailureIsFinal()
    {
        int calls = 0;
        // quiet counts how often its builder runs, and broken throws from its builder so the
        // failure path can be checked.
        EnemyClone quiet = new EnemyClone("Enemies/A", "A", typeof(EnemyDuck), _ => calls++);
        EnemyClone broken = new EnemyClone("Enemies/B", "B", typeof(EnemyDuck), _ => throw new Exception("no parts"));
        // With no duck in the level, EnsureBuilt returns false without ever calling the builder.
        Game.Start(duck: false);
        Assert.False(quiet.EnsureBuilt());
        Assert.Equal(0, calls);

        Game.Start();
        // Both calls return true while the builder runs once, so a built clone is not built again.
        Assert.True(quiet.EnsureBuilt() && quiet.EnsureBuilt());
        Assert.Equal(1, calls);
        Assert.False(broken.EnsureBuilt());
        Assert.True(Game.Logged("Could not build B from Enemy - Duck: no parts"));
        Assert.False(broken.EnsureBuilt());
    }

    [Fact]
    public void F6SpawnsHimAwayFromThePlayer()
    {
        PlayerAvatar player = Game.Start();
        // Killed is set beforehand to show that F6 clears it.
        YeahOkayPlugin.Killed = true;
        JasonBrain jason = Game.Spawn();
        Assert.True(Game.Logged("Jason spawning (takes a few seconds)."));
        Assert.False(YeahOkayPlugin.Killed);
        Assert.True(Vector3.Distance(Game.Position(jason), player.transform.position) >= 6f);
    }

    [Fact]
    public void F6AnswersWhyItCannotSpawn()
    {
        Game.Start(inRoom: true, master: false);
        Game.Press(KeyCode.F6);
        Assert.True(Game.Logged("Only the host can spawn him."));

        Game.Start();
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        Game.Press(KeyCode.F6);
        Assert.True(Game.Logged("Not in a level."));

        Game.Start();
        // A player standing on every level path point leaves no point far enough away, which gives
        // the third message.
        foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            Host.AddPlayer("Crowd", point.transform.position);
        Game.Press(KeyCode.F6);
        Assert.True(Game.Logged("No spawn point found, try again."));
    }

    [Fact]
    public void F7KillsHim()
    {
        Game.Start();
        JasonBrain jason = Game.Spawn();
        Game.Press(KeyCode.F7);
        Assert.True(Game.Logged("Killed Jason."));
        Assert.True(jason.health.dead);
    }

    [Fact]
    public void F7AnswersWhenItCannotKill()
    {
        Game.Start();
        Game.Press(KeyCode.F7);
        Assert.True(Game.Logged("He is not out."));

        Game.Start(inRoom: true, master: false);
        Game.Press(KeyCode.F7);
        Assert.True(Game.Logged("Only the host can kill him."));
    }
}

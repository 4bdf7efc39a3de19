/*
 * Jobs 4, 5, 6 and 14: the per-level spawn, ChaosLink, the network spawn and death, with the
 * rules they rest on.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using YeahOkay;

public class SpawnTests
{
    /// <summary>
    /// SpawnChance 1 forces a spawn, and a delay between 2 and 3 seconds means nothing is out at
    /// 1.9 s but he is by 3.1 s.
    /// </summary>
    const string Soon = "[Spawning]\nSpawnChance = 1\nSpawnDelayMin = 2\nSpawnDelayMax = 3\n";

    /// <summary>
    /// Every EnemyParent in the scene; the facts compare their number with the spawns they expect.
    /// </summary>
    static EnemyParent[] Spawned() => Object.FindObjectsOfType<EnemyParent>();

    [Fact]
    public void HeSpawnsOncePerLevelAfterTheDelayAwayFromEveryPlayer()
    {
        Game.Start(Soon);
        // The second player is 8 units from the origin, and the chosen point must still be at
        // least 14 units from both players.
        PlayerAvatar second = Host.AddPlayer("Second", new Vector3(0f, 0f, 8f));
        Host.Run(1.9f);
        Assert.Empty(Spawned());
        Host.Run(1.2f);
        Vector3 at = Spawned().Single().transform.position;
        Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && Vector3.Distance(p.transform.position, at) < 0.01f);
        Assert.All(SemiFunc.PlayerGetAll(), p => Assert.True(Vector3.Distance(p.transform.position, at) >= 14f));
        // Five more seconds with no second "Jason spawned." line shows the spawn happens once per
        // level.
        Host.Run(5f);
        Assert.Equal(1, Game.Count("Jason spawned."));
    }

    [Fact]
    public void NothingSpawnsInTheShopOutsideTheMainStateOrOnAClient()
    {
        Game.Start(Soon, shop: true);
        Host.Run(4f);
        Game.Start(Soon);
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        Host.Run(4f);
        Game.Start(Soon, inRoom: true, master: false);
        Host.Run(4f);
        Assert.Empty(Spawned());
        Assert.False(Game.Logged("Jason will show up in"));
    }

    [Fact]
    public void ADelayMaxBelowMinIsRaisedToMin()
    {
        // Max 1 lies below min 3, so the delay becomes exactly 3 s, as the log line shows.
        Game.Start("[Spawning]\nSpawnChance = 1\nSpawnDelayMin = 3\nSpawnDelayMax = 1\n");
        Host.Frame();
        Assert.True(Game.Logged("Jason will show up in 3s."));
    }

    [Fact]
    public void WithNoFittingPointHeIsTriedAgainTwoSecondsLater()
    {
        Game.Start("[Spawning]\nSpawnChance = 1\nSpawnDelayMin = 2\nSpawnDelayMax = 2\n");
        // The try at 2 s finds every point crowded; the crowd is then removed, and the retry at 4
        // s (2 s later) succeeds, so nothing is out at 3.9 s and one spawn is out at 4.1 s.
        var crowd = LevelGenerator.Instance.LevelPathPoints.Select(p => Host.AddPlayer("Crowd", p.transform.position)).ToList();
        Host.Run(2.5f);
        crowd.ForEach(p => SemiFunc.PlayerGetAll().Remove(p));
        Host.Run(1.4f);
        Assert.Empty(Spawned());
        Host.Run(0.2f);
        Assert.Single(Spawned());
    }

    [Fact]
    public void ChaosLinkForcesHimAndMultiplies()
    {
        // SpawnChance 0 would never spawn, but with ChaosLink active he is forced; the 4 s delay
        // divided by the multiplier 2 gives 2 s, and two of him appear.
        Game.Start("[Spawning]\nSpawnChance = 0\nSpawnDelayMin = 4\nSpawnDelayMax = 4\n");
        (ChaosLink.Active, ChaosLink.Multiplier) = (true, 2f);
        Host.Run(1.9f);
        Assert.True(Game.Logged("Jason will show up in 2s."));
        Assert.Empty(Spawned());
        Host.Run(0.2f);
        Assert.Equal(2, Spawned().Length);
    }

    [Fact]
    public void InARoomTheHostSpawnsHimThroughTheNetwork()
    {
        Game.Start(inRoom: true);
        // A nonzero ViewID shows the view was allocated through the network.
        Assert.NotEqual(0, Game.Spawn().GetComponent<PhotonView>().ViewID);
    }

    [Fact]
    public void OnceKilledHeStaysDeadForTheLevel()
    {
        // The F6 spawn plus 25 s and 15 s passes the 40 s level delay, yet only one "Jason
        // spawned." line appears, so killing him stops the level's own spawn; a new level spawns
        // again after 40.1 s.
        Game.Start("[Spawning]\nSpawnChance = 1\nSpawnDelayMin = 40\nSpawnDelayMax = 40\n");
        JasonBrain jason = Game.Spawn();
        Host.Run(25f);
        Assert.True(jason.Alive);

        Game.Press(KeyCode.F7);
        Host.Run(15f);
        Assert.Equal(1, Game.Count("Jason was killed. He stays dead for the rest of the level."));
        Assert.True(jason.parent.DespawnedTimer >= 99990f && !jason.parent.Spawned);
        Assert.Equal(1, Game.Count("Jason spawned."));

        Host.LoadLevel();
        Host.Run(40.1f);
        Assert.Equal(2, Game.Count("Jason spawned."));
    }
}

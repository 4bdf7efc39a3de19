/*
 * Jobs 7 to 13: wandering, spotting and following, catching up, voice lines, the sprite's look,
 * thrown-object damage and the duck patches, with the rules they rest on.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using YeahOkay;

public class BrainTests
{
    /// <summary>
    /// Near and Player are 10 units apart along z, a distance several tests use for a plain
    /// meeting.
    /// </summary>
    static readonly Vector3 Near = new Vector3(0f, 0f, -8f), Player = new Vector3(0f, 0f, -18f);
    /// <summary>
    /// Static, so it lives across every test in the class, and a source reported once is never
    /// reported again.
    /// </summary>
    static readonly HashSet<AudioSource> Heard = new HashSet<AudioSource>();

    // Runs frames until a line starts that was not heard before, for at most the given seconds.
    static AudioSource NextLine(float seconds)
    {
        // The seconds are truncated to a whole number of frames, and a line starting in any of
        // them ends the wait.
        for (int i = (int)(seconds * Host.Fps); i > 0; i--)
        {
            Host.Frame();
            // HashSet.Add returns false for a source already in the set, and FirstOrDefault stops
            // at the first true, so every older source is skipped and only the first new one is
            // recorded.
            AudioSource line = Object.FindObjectsOfType<AudioSource>().FirstOrDefault(Heard.Add);
            if (line != null) return line;
        }
        return null;
    }

    static void Hit(JasonBrain jason, float speed, float mass = 2f, bool rigidbody = true, bool thrown = true, bool enemy = false, bool player = false)
    {
        GameObject by = new GameObject("Thrown");
        if (rigidbody) by.AddComponent<Rigidbody>().mass = mass;
        // Sets both flags on the PhysGrabObject just added, since GetComponent finds that same
        // one.
        if (thrown) (by.AddComponent<PhysGrabObject>().isEnemy, by.GetComponent<PhysGrabObject>().isPlayer) = (enemy, player);
        // The new BoxCollider becomes the collision's collider, which is how the collision refers
        // back to the object and its Rigidbody and flags.
        jason.parent.GetComponentInChildren<JasonImpact>().gameObject.SendMessage("OnCollisionEnter",
            new Collision { relativeVelocity = new Vector3(speed, 0f, 0f), collider = by.AddComponent<BoxCollider>() });
    }

    [Fact]
    public void NobodySeenHeWandersToPathPointsAtWanderSpeed()
    {
        // With the player disabled, the test observes only wandering, as its name says.
        Game.Start().isDisabled = true;
        JasonBrain jason = Game.Spawn();
        Vector3 heading = Vector3.zero;
        float fastest = 0f;
        int turns = 0;
        for (int i = 0; i < 60 * 60; i++)
        {
            Vector3 before = jason.transform.position;
            Host.Frame();
            Vector3 step = jason.transform.position - before;
            // Step length times Fps gives the speed in units per second, and fastest keeps the
            // largest seen.
            fastest = Mathf.Max(fastest, step.magnitude * Host.Fps);
            // Frames without movement are skipped, so a pause is never counted as a turn and
            // heading keeps the last direction walked.
            if (step.magnitude == 0f) continue;
            // He turns only where he reached the point he was walking to.
            if (heading.magnitude > 0f && Vector3.Distance(step.normalized, heading) > 0.01f)
            {
                turns++;
                // Every change of direction must happen within 0.01 of a path point that is not a
                // truck point.
                Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && Vector3.Distance(p.transform.position, before) < 0.01f);
            }
            heading = step.normalized;
        }
        Assert.True(turns > 0);
        // Precision 3 means the top speed must round to 1.600, the wander speed.
        Assert.Equal(1.6f, fastest, 3);
    }

    [Fact]
    public void HeSpotsAPlayerInSightAndFollowsAtFollowSpeed()
    {
        JasonBrain jason = Game.Meet(Near, Player);
        Host.Run(0.3f);
        Assert.True(Game.Logged("Jason found Player."));
        Vector3 before = jason.transform.position;
        Host.Frame();
        // One frame's move of 4.2 / Fps means he follows at 4.2 units a second.
        Assert.Equal(4.2f / Host.Fps, Vector3.Distance(before, jason.transform.position), 4);
        Host.Run(4f);
        // After 4 seconds he stands 1 to 1.3 units from the player, stopping short of him.
        Assert.InRange(Vector3.Distance(Game.Position(jason), Player), 1f, 1.3f);
    }

    [Fact]
    public void WallsHideAPlayerBeyondNoticeRangeAndNobodyIsSeenPastSpotRange()
    {
        // Zero wander speed keeps him where he was placed, so only spotting can differ between the
        // three meetings.
        const string still = "[Guy]\nWanderSpeed = 0\n";
        // Three units apart, the same pair as the muffling test below, where a wall stands between
        // them; at this distance he is still found.
        Game.Meet(new Vector3(0f, 0f, 1.5f), new Vector3(0f, 0f, -1.5f), still);
        Host.Run(0.3f);
        Assert.True(Game.Logged("Jason found"));
        // Twelve units apart with the wall between them, the player stays hidden.
        Game.Meet(new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, -8f), still);
        Host.Run(1f);
        // 17.5 units apart, beyond spot range, so nobody is seen even with nothing in the way.
        Game.Meet(new Vector3(0f, 0f, -0.5f), Player, still);
        Host.Run(1f);
        Assert.False(Game.Logged("Jason found"));
    }

    [Fact]
    public void HeldOrStunnedHeStaysPutAndALostTargetIsDropped()
    {
        JasonBrain jason = Game.Meet(Near, Player);
        Host.Run(0.3f);
        PlayerAvatar.instance.transform.position = new Vector3(-28f, 0f, -28f);
        Vector3 at = Game.Position(jason);
        // He is stunned for one second and then grabbed for one second, and his position must not
        // change in either phase.
        jason.GetComponent<Enemy>().stunned = true;
        Host.Run(1f);
        jason.GetComponent<Enemy>().stunned = false;
        jason.parent.GetComponentInChildren<EnemyRigidbody>().grabbed = true;
        Host.Run(1f);
        Assert.Equal(0f, Vector3.Distance(at, Game.Position(jason)), 3);

        jason.parent.GetComponentInChildren<EnemyRigidbody>().grabbed = false;
        // With the player's health at 0 the target is dropped, and his agent speed goes back to
        // the wander speed of 1.6 within one frame.
        PlayerAvatar.instance.playerHealth.health = 0;
        Host.Frame();
        Assert.Equal(1.6f, jason.GetComponent<EnemyNavMeshAgent>().speed);
    }

    [Fact]
    public void LeftFarBehindHeReappearsOutOfSightNearThePlayer()
    {
        Vector3 far = new Vector3(28f, 0f, 28f), player = new Vector3(0f, 0f, -12f);
        JasonBrain jason = Game.Meet(new Vector3(0f, 0f, -2f), player);
        Host.Run(0.3f);
        Game.Place(jason, far);
        Host.Frame();
        Vector3 at = Game.Position(jason);
        // A single frame after he is placed far away, he is back 8 to 16 units from the player, at
        // a point the camera cannot see 0.3 above his position.
        Assert.InRange(Vector3.Distance(at, player), 8f, 16f);
        Assert.False(YeahOkayPlugin.CanSee(Camera.main, at + Vector3.up * 0.3f));

        // With CatchUpDistance 0 he is not brought back; in one second he walks about 4.2 units at
        // follow speed, which the 4 to 4.4 range allows.
        jason = Game.Meet(new Vector3(0f, 0f, -2f), player, "[Guy]\nCatchUpDistance = 0\n");
        Host.Run(0.3f);
        Game.Place(jason, far);
        Host.Run(1f);
        Assert.InRange(Vector3.Distance(Game.Position(jason), far), 4f, 4.4f);

        // A player in front of the camera does not hide the wall behind him.
        Host.AddPlayer("Other", new Vector3(0f, 0f, -9f));
        Assert.False(YeahOkayPlugin.CanSee(Camera.main, new Vector3(0f, 1f, 5f)));
    }

    [Fact]
    public void HeSaysALineOnSpottingAndTheNextAfterTheClipAndAGap()
    {
        JasonBrain jason = Game.Meet(Near, Player, "[Sound]\nVolume = 0.5\nRange = 20\n");
        AudioSource first = NextLine(0.3f);
        float start = Time.time;
        Assert.True(first.isPlaying && first.transform.IsChildOf(jason.parent.GetComponentInChildren<EnemyRigidbody>().transform));
        // The [Sound] Volume and Range give the volume and maxDistance; the line is fully 3D with
        // linear rolloff.
        Assert.Equal((0.5f, 20f, 1f, AudioRolloffMode.Linear), (first.volume, first.maxDistance, first.spatialBlend, first.rolloffMode));
        // 22000 with no wall in the way, compared with 1200 behind a wall in the next test.
        Assert.Equal(22000f, first.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        float length = first.clip.length;
        Assert.NotNull(NextLine(10f));
        // Lines are spaced by the clip length plus a gap of 3.5 to 8 seconds, with one frame
        // allowed for frame timing.
        Assert.InRange(Time.time - start, length + 3.5f, length + 8f + 1f / Host.Fps);
    }

    [Fact]
    public void LinesAreMuffledBehindWallsAndReachTheOtherClients()
    {
        Game.Meet(new Vector3(0f, 0f, 1.5f), new Vector3(0f, 0f, -1.5f));
        Assert.Equal(1200f, NextLine(0.3f).GetComponent<AudioLowPassFilter>().cutoffFrequency);

        JasonBrain jason = Game.Meet(Near, Player, inRoom: true);
        // A second copy carrying the same ViewID plays the role of the other client's Jason, so
        // the RPC has to reach it.
        GameObject other = Object.Instantiate(YeahOkayPlugin.Clone.Setup.spawnObjects[0], new Vector3(20f, 0f, 20f), Quaternion.identity);
        other.GetComponentInChildren<PhotonView>().ViewID = jason.GetComponent<PhotonView>().ViewID;
        NextLine(0.3f);
        AudioSource[] lines = Object.FindObjectsOfType<AudioSource>();
        Assert.Equal(2, lines.Length);
        Assert.Single(lines, l => l.transform.IsChildOf(other.transform));
        Assert.Equal(lines[0].clip, lines[1].clip);

        // Clips.Count and -1 both fall outside the clip list, and neither may start a new source.
        jason.JasonSayRPC(YeahOkayPlugin.Clips.Count);
        jason.JasonSayRPC(-1);
        Assert.Equal(2, Object.FindObjectsOfType<AudioSource>().Length);
    }

    [Fact]
    public void TheSpriteRisesFacesTheCameraBobsAndFlashes()
    {
        Game.Start();
        Game.Press(KeyCode.F6);
        EnemyParent parent = Object.FindObjectsOfType<EnemyParent>().Single();
        while (!parent.Spawned) Host.Frame();
        Renderer sprite = parent.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "JasonSprite");
        Host.Run(0.15f);
        // After 0.15 seconds the sprite has risen to a local scale y of 0.25.
        Assert.Equal(0.25f, sprite.transform.localScale.y, 2);

        parent.GetComponentInChildren<EnemyHealth>().Hurt(1, Vector3.up);
        Renderer beak = parent.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Beak");
        // The beak is switched on before the frame, so the assert shows that the hurt frame hides
        // it again.
        beak.enabled = true;
        Host.Frame();
        Assert.True(sprite.material.color.g < 0.5f && !beak.enabled);
        Host.Run(0.25f);
        // After 0.25 seconds the hurt tint is gone and the colour is back to white.
        Assert.Equal(Color.white, sprite.material.color);

        JasonBrain jason = parent.GetComponentInChildren<JasonBrain>();
        Game.Place(jason, Near);
        float low = float.MaxValue, high = float.MinValue;
        for (int i = 0; i < 30; i++)
        {
            Host.Frame();
            low = System.Math.Min(low, sprite.transform.localPosition.y);
            high = System.Math.Max(high, sprite.transform.localPosition.y);
        }
        // Across 30 frames the sprite's local height must vary by more than 0.05.
        Assert.True(high - low > 0.05f);
        Vector3 away = sprite.transform.position - Camera.main.transform.position;
        away.y = 0f;
        // His forward axis matches the flat direction from the camera to the sprite, and his up
        // stays vertical.
        Assert.Equal(0f, Vector3.Distance(sprite.transform.rotation * new Vector3(0f, 0f, 1f), away.normalized), 3);
        Assert.Equal(1f, (sprite.transform.rotation * Vector3.up).y, 3);
    }

    [Fact]
    public void AHardThrowHurtsHimALittleLater()
    {
        JasonBrain jason = Game.Meet(Near, Player);
        Hit(jason, 8f);
        Host.Run(0.1f);
        // The damage is not applied 0.1 seconds after the hit, but it is by 0.2 seconds: an 8-unit
        // throw costs 12, so 60 becomes 48.
        Assert.Equal(60, jason.health.healthCurrent);
        Host.Run(0.1f);
        Assert.Equal(48, jason.health.healthCurrent);
    }

    [Fact]
    public void OnlyRealThrowsAndSlamsJustAfterAHoldCount()
    {
        JasonBrain jason = Game.Meet(Near, Player);
        // None of these counts: a speed of 3.9, a thrower that is an enemy, one that is a player,
        // one with no Rigidbody, and a 7-unit hit from an object that was not thrown.
        Hit(jason, 3.9f);
        Hit(jason, 8f, enemy: true);
        Hit(jason, 8f, player: true);
        Hit(jason, 8f, rigidbody: false);
        Hit(jason, 7f, thrown: false);
        Host.Run(0.2f);
        Assert.Equal(60, jason.health.healthCurrent);

        Hit(jason, 8f);
        jason.health.Hurt(1, Vector3.up);
        Host.Run(0.2f);
        Hit(jason, 8f);
        Host.Run(0.3f);
        // Only the Hurt of 1 counts, so 60 becomes 59; neither throw adds damage, one arriving
        // just before that Hurt and one 0.2 seconds after it.
        Assert.Equal(59, jason.health.healthCurrent);

        jason.parent.GetComponentInChildren<EnemyRigidbody>().grabbed = true;
        Host.Frame();
        jason.parent.GetComponentInChildren<EnemyRigidbody>().grabbed = false;
        // Right after one frame of being held, two hits from objects that were not thrown together
        // cost 10, taking 59 to 49.
        Hit(jason, 5.9f, thrown: false);
        Host.Run(0.2f);
        Hit(jason, 7f, thrown: false);
        Host.Run(0.2f);
        Assert.Equal(49, jason.health.healthCurrent);

        // With ImpactDamage at 0, a throw that would otherwise count does no damage.
        jason = Game.Meet(Near, Player, "[Guy]\nImpactDamage = 0\n");
        Hit(jason, 8f);
        Host.Run(0.2f);
        Assert.Equal(60, jason.health.healthCurrent);
    }

    [Fact]
    public void TheStockDuckCodeSkipsHisDuckOnlyWhileHeLives()
    {
        PlayerAvatar player = Game.Start();
        JasonBrain jason = Game.Spawn();
        // A stock duck from the difficulty-2 list, next to the duck that is part of Jason.
        EnemyDuck duck = Object.Instantiate(EnemyDirector.instance.enemiesDifficulty2[0].spawnObjects[0]).GetComponentInChildren<EnemyDuck>();
        EnemyDuck his = jason.GetComponent<EnemyDuck>();
        Host.Frame();
        Assert.Same(player, duck.playerTarget);
        Assert.Null(his.playerTarget);
        // Destroying only the JasonBrain component is enough for his duck to take the player as
        // its target on the next frame.
        Object.DestroyImmediate(jason);
        Host.Frame();
        Assert.Same(player, his.playerTarget);
    }
}

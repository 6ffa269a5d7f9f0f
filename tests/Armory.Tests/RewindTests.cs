// The game's Time Machine also rewinds each tracked player's organs and buffs.
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class RewindTests
{
    /// <summary>
    /// Console output is redirected to a StringWriter while the action runs and restored in
    /// finally, even if the action throws, and the captured text is returned.
    /// </summary>
    static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    [Fact]
    public void TheTimeMachineGivesBackTheEyesAndTheBuffThatBlindLuckChanged()
    {
        var world = Play.Start();
        // The buff is applied before two seconds of tracked game time, so the rewind snapshot
        // holds both eyes and this buff value.
        world.buff.ApplyBuff(PlayerBuffType.Money, 1.2f, 600f);
        HostLoop.Run(2f);
        Host.Use(world, Play.Hold(world, "Blind Luck"));
        // Using Blind Luck has removed both eyes.
        Assert.Equal("Body, Mouth", Host.Organs(world.organs));

        Host.Use(world, Play.Hold(world, "Time Machine"));

        Assert.Equal("LeftEye, RightEye, Body, Mouth", Host.Organs(world.organs));
        Assert.Equal(1.2f, world.buff.GetValue(PlayerBuffType.Money));
    }

    [Fact]
    public void APlayerWhoseOrgansMatchTheSnapshotIsLeftAlone()
    {
        var world = Play.Start();
        HostLoop.Run(2f);

        string log = Log(() => Host.Use(world, Play.Hold(world, "Time Machine")));

        Assert.Contains("No organ rollbacks were performed", log);
        Assert.DoesNotContain("ROLLING BACK organs", log);
    }

    [Fact]
    public void LeavingTheGameStateStopsTheTrackersSoNothingIsRewound()
    {
        var world = Play.Start();
        HostLoop.Run(2f);
        // Switching to the Home scene stops the trackers, so removing the organs afterwards leaves
        // nothing for the Time Machine to restore.
        world.game.StartCoroutine(world.game.ServerSetSceneRoutine(GameState.Home));
        HostLoop.Run(0.1f);
        Play.SetOrgans(world, false);

        Host.Use(world, Play.Hold(world, "Time Machine"));

        Assert.Equal("none", Host.Organs(world.organs));
    }

    [Fact]
    public void ApplyingTheOrganSettingsClearsTheOrganHistoryToAFreshSample()
    {
        var world = Play.Start();
        Play.SetOrgans(world, false);
        // Twelve seconds build up a history of missing organs; applying the organ settings resets
        // that history to one fresh sample, so the rewind restores all four organs.
        HostLoop.Run(12f);
        OrganManager.Instance.ServerApplyAllOrganSettings();
        Play.SetOrgans(world, false);

        Host.Use(world, Play.Hold(world, "Time Machine"));

        Assert.Equal("LeftEye, RightEye, Body, Mouth", Host.Organs(world.organs));
    }
}

/*
 * Exercises InstanceRegistry and SingleInstance against the real data folder. Hold opens a
 * number's lock file exclusively, as another running copy would, so the registry counts that
 * number as taken. The tests claim numbers, send arguments over the named pipe and time a send to
 * a number nobody serves. Tests that claim a number release it in finally, so a later test starts
 * without it.
 */
using System.Diagnostics;
using QuaroLio.App.Services;
using Xunit;

namespace QuaroLio.App.Tests;

/// <summary>Numbered copies and the messages between them. One class, so these never run in parallel.</summary>
public class InstanceTests
{
    /// <summary>Holds number n's lock file as another copy would.</summary>
    private static FileStream Hold(int n)
    {
        var dir = Directory.CreateDirectory(Path.Combine(AppPaths.DataDir, "instances")).FullName;
        return new FileStream(Path.Combine(dir, n + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    [Fact]
    public void Numbers_are_claimed_lowest_first_and_run_out_at_16()
    {
        var others = new List<FileStream> { Hold(1) };
        try
        {
            // With 1 held, AnyAlive is true, the claim takes 2, and Alive lists 1 and this copy's
            // 2.
            Assert.True(InstanceRegistry.AnyAlive());
            Assert.True(InstanceRegistry.TryClaimNumber());
            Assert.Equal(2, InstanceRegistry.Number);
            Assert.Equal(new[] { 1, 2 }, InstanceRegistry.Alive().Select(i => i.Number));

            // Release frees 2 so Hold(2) can open it; with 1 to 16 all held, no number is left to
            // claim.
            InstanceRegistry.Release();
            for (int n = 2; n <= 16; n++) others.Add(Hold(n));
            Assert.False(InstanceRegistry.TryClaimNumber());
        }
        finally
        {
            InstanceRegistry.Release();
            others.ForEach(f => f.Dispose());
        }
    }

    [Fact]
    public async Task Arguments_arrive_whole()
    {
        Assert.True(InstanceRegistry.TryClaimNumber());
        using var single = new SingleInstance();
        var received = new TaskCompletionSource<string[]>();
        single.MessageReceived += (_, args) => received.TrySetResult(args);
        single.Start();
        try
        {
            // A path with spaces and non-ASCII characters checks that the length-prefixed strings
            // come through the pipe unchanged.
            var sent = new[] { "/job", @"C:\印刷 ジョブ\見積 書.xps" };
            Assert.True(SingleInstance.SendToAnyRunning(sent, 3000));
            // WhenAny with a 3-second delay keeps the test from hanging when the event is never
            // raised.
            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(3000)));
            Assert.Equal(sent, await received.Task);
        }
        finally { InstanceRegistry.Release(); }
    }

    [Fact]
    public void SendTo_a_number_nobody_serves_fails_in_time()
    {
        var clock = Stopwatch.StartNew();
        // Connect gives up after 300 ms; the 2-second bound leaves slack for a slow machine.
        Assert.False(SingleInstance.SendTo(16, new[] { "/activate" }, 300));
        Assert.True(clock.ElapsedMilliseconds < 2000);
    }
}

/*
 * Checks how inventory match notifications reach InventoryNotificationStore. The first test starts
 * SqsNotificationListener, uploads one matching estimate through InventoryScanner and polls until
 * a separate store instance holds the notification. The second test feeds the store directly and
 * checks that one estimate added several times stays a single entry that keeps its nonzero
 * UploadId. Store contents are shared between instances, so each test clears them first.
 */
using InventoryService.Models;
using InventoryService.Services;
using InventoryShared;
using Xunit;

namespace InventoryService.Tests;

public class CloudNotificationTests
{
    [Fact]
    public async Task AMatchFoundByAnUploadReachesTheStoreThroughTheQueue()
    {
        await using var env = await TestEnvironment.StartAsync();
        // Cleared before listening starts, so nothing left by another test can satisfy the
        // single-entry assertion.
        new InventoryNotificationStore().Clear();
        using var cancellation = new CancellationTokenSource();
        // Started without awaiting; the task is awaited only after cancellation below.
        var listening = new SqsNotificationListener(env.Config).RunAsync(cancellation.Token);

        DbfFile.WriteEstimate(env.Folder, "EST500", "2019", "TOYOTA", "COROLLA", "2T1BURHE0KC500500",
            new object?[] { 1, 1, "FRT BUMPER COVER", "52119-02A90", "PAN", 412.5 });
        await new InventoryScanner(env.Config).ProcessSingleFileAsync(Path.Combine(env.Folder, "EST500.LIN"));

        // A fresh store instance sees what the listener added.
        var store = new InventoryNotificationStore();
        // Polls at most 100 times, 100 ms apart, which is about ten seconds, and stops as soon as
        // one entry appears.
        for (int i = 0; i < 100 && store.Snapshot().Count == 0; i++)
            await Task.Delay(100);
        cancellation.Cancel();
        await listening.WaitAsync(TimeSpan.FromSeconds(10));

        var notification = Assert.Single(store.Snapshot());
        Assert.Equal(("INVENTORY_MATCH_FOUND", "EST500", "2T1BURHE0KC500500", "COROLLA", 1),
            (notification.EventType, notification.EstimateFile, notification.Vin, notification.Model, notification.MatchedPartsCount));
        Assert.NotEqual(0, notification.UploadId);
        Assert.NotEqual(default, notification.ReceivedAt);
    }

    [Fact]
    public void TheSameEstimateCountsOnceAndKeepsItsUploadId()
    {
        var store = new InventoryNotificationStore();
        store.Clear();
        var local = new InventoryMatchNotification { EstimateFile = "EST600", Vin = "VIN600", MatchedPartsCount = 2 };
        var cloud = new InventoryMatchNotification { EstimateFile = "EST600", Vin = "VIN600", MatchedPartsCount = 2, UploadId = 77 };

        store.Add(local);
        store.Add(cloud);
        store.Add(local);
        store.Add(new InventoryMatchNotification { EstimateFile = "EST601", Vin = "VIN600" });

        Assert.Equal(new[] { 77L, 0L }, store.Snapshot().Select(n => n.UploadId));
        store.Clear();
        Assert.Empty(store.Snapshot());
    }
}

using InventoryService.Models;

namespace InventoryShared;

/// <summary>
/// The match notifications waiting for the user. Every instance reads and writes one list for the
/// whole process, so what the SQS listener adds is what the background service counts.
/// </summary>
public class InventoryNotificationStore
{
    private static readonly object Sync = new();
    private static readonly List<InventoryMatchNotification> Notifications = new();

    public void Add(InventoryMatchNotification notification)
    {
        lock (Sync)
        {
            Notifications.Add(notification);
        }
    }

    public void Clear()
    {
        lock (Sync)
        {
            Notifications.Clear();
        }
    }

    public IReadOnlyList<InventoryMatchNotification> Snapshot()
    {
        lock (Sync)
        {
            return Notifications.ToList();
        }
    }
}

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

    /// <summary>
    /// A notification for the same estimate file and VIN as one already held replaces it, so the
    /// local notice of a scan and the cloud one for the same upload count once. A local notice
    /// (no upload id) never replaces a cloud one, whose upload id opens the result's detail.
    /// </summary>
    public void Add(InventoryMatchNotification notification)
    {
        lock (Sync)
        {
            var held = Notifications.FindIndex(n =>
                string.Equals(n.EstimateFile, notification.EstimateFile, StringComparison.OrdinalIgnoreCase)
                && string.Equals(n.Vin, notification.Vin, StringComparison.OrdinalIgnoreCase));
            if (held < 0)
                Notifications.Add(notification);
            else if (notification.UploadId != 0 || Notifications[held].UploadId == 0)
                Notifications[held] = notification;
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

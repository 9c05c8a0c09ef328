namespace WelneLia.Core.State;

/// <summary>
/// The player's inbox: the finance, jobs, school, health and driving services post into the save's
/// notification list, oldest first, and the inbox and phone badge read it back.
/// </summary>
public static class NotificationCenter
{
    public static void Post(SaveModel save, NotificationKind kind, string title, string body)
    {
        save.Notifications.Add(new GameNotification { Kind = kind, Title = title, Body = body, Day = save.Days });
    }

    public static int UnreadCount(SaveModel save) => save.Notifications.Count(n => !n.Read);

    public static void MarkRead(GameNotification notification) => notification.Read = true;

    public static void MarkAllRead(SaveModel save)
    {
        foreach (GameNotification notification in save.Notifications) notification.Read = true;
    }
}

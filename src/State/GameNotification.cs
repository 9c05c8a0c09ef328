namespace WelneLia.Core.State;

/// <summary>What a message in the player's inbox is about; the inbox labels and colours it by kind.</summary>
public enum NotificationKind
{
    Info,
    Bill,
    PayStub,
    Statement,
    School,
    Job,
    Story,
    System,
}

/// <summary>One message in the player's inbox, kept in the save.</summary>
public class GameNotification
{
    public NotificationKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>The save's day count (SaveModel.Days) when it arrived.</summary>
    public int Day { get; set; }
    public bool Read { get; set; }
}

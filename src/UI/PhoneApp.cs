namespace WelneLia.Core.UI;

/// <summary>
/// The phone menu's apps, in tile order: PhoneMenu casts tile indexes 0..7 straight to this.
/// </summary>
public enum PhoneApp
{
    Inbox,
    Banking,
    Map,
    Jobs,
    School,
    Health,
    Drive,
    Budget,
}

namespace WelneLia.Core.Net;

/// <summary>A birth date read against today: an adult, a minor, or not a usable date.</summary>
public enum AgeBand
{
    Invalid,
    Minor,
    Adult,
}

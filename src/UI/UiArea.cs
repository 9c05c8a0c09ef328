namespace WelneLia.Core.UI;

/// <summary>The shell area a screen belongs to; <see cref="Theme.Accent"/> is hue-shifted per area.</summary>
public enum UiArea
{
    Default,
    Home,
    Town,
    School,
    Finance,
    Health,
    Jobs,
}

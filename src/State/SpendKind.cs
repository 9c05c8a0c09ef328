namespace WelneLia.Core.State;

/// <summary>What kind of spending a location action is, for the food budget.</summary>
public enum SpendKind
{
    None,
    Food,
}

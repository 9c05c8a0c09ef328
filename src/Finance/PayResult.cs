namespace WelneLia.Core.Finance;

/// <summary>Whether a payment cleared, what to tell the player, and any fee it cost.</summary>
public readonly record struct PayResult(bool Approved, string Message, decimal Fee = 0m);

/*
 * Pairs a success flag with an optional error message that defaults to null.
 */
namespace WelneLia.Core.Net;

public sealed record AuthResult(bool Success, string Error = null);

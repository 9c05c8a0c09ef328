using System.Collections.Generic;

namespace WelneLia.Core.Finance;

/// <summary>
/// One line of the home-loan affordability check.
/// </summary>
public sealed record AffordabilityLine(string Label, string Need, string Have, bool Ok);

/// <summary>
/// The result of working out whether you qualify for a home loan.
/// </summary>
public sealed record AffordabilityResult(
    bool Pass,
    List<AffordabilityLine> Lines,
    string Summary);

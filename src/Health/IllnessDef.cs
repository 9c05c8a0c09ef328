using WelneLia.Core.Finance;
using WelneLia.Core.State;

namespace WelneLia.Core.Health
{
    /// <summary>An illness you can catch.</summary>
    public sealed record IllnessDef(string Id, string Name, int Days, double PerformancePenalty, double MoodPenalty, string Blurb, int DoctorPrice);

}

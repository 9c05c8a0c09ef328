/*
 * Plain settable data for one document definition; string properties start empty so they are never
 * null before being set.
 */
namespace WelneLia.Core.Driving;

public sealed class DocumentDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Accepted { get; set; } = "";
    public string HowToGet { get; set; } = "";
    public double Fee { get; set; }
    public bool MinorsOnly { get; set; }
    public int NeedsMail { get; set; }
}

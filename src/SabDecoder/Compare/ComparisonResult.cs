/*
 * Collects comparison counts and difference messages; the comparison counts as successful exactly
 * when no difference was added.
 */
namespace SabDecoder.Compare;

public sealed class ComparisonResult
{
    public int FacesCompared { get; set; }
    public int EdgesCompared { get; set; }
    public int VerticesCompared { get; set; }
    public int CoedgesCompared { get; set; }
    public List<string> Differences { get; } = [];
    public bool Success => Differences.Count == 0;

    public void Add(string s) => Differences.Add(s);
}

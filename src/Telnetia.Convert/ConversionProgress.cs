namespace Telnetia.Convert;

/// <summary>How far a check or conversion has got: bodies done of the total (at least 1), and the stage.</summary>
public sealed record ConversionProgress(int Done, int Total, string Stage);

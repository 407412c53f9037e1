namespace SabDecoder.Records;

/// <summary>The header of a SAT text or SAB binary file.</summary>
public sealed class FileHeader
{
    public bool IsBinary { get; init; }
    /// <summary>"ACIS BinaryFile" or "ASM BinaryFile" for binary input; empty for text.</summary>
    public string Magic { get; init; } = "";
    /// <summary>The save version, e.g. 700 for ACIS 7.0 or 22300 for ASM 223.</summary>
    public int VersionNumber { get; init; }
    public int DeclaredRecordCount { get; init; }
    public int DeclaredBodyCount { get; init; }
    public int Flags { get; init; }
    public string ProductId { get; init; } = "";
    public string AcisVersion { get; init; } = "";
    public string Date { get; init; } = "";
    public double UnitsScale { get; init; } = 1.0;
    public double ResAbs { get; init; } = 1e-6;
    public double ResNor { get; init; } = 1e-10;
}

namespace SabDecoder.Model;

/// <summary>The fixed text header that opens a SAB file.</summary>
public sealed class SabHeader
{
    /// <summary>"ACIS BinaryFile" or "ASM BinaryFile".</summary>
    public string Magic { get; set; } = "ACIS BinaryFile";

    /// <summary>Raw header bytes between the magic and byte offset 31.</summary>
    public byte[] RawHeaderBytes { get; set; } = [];

    /// <summary>
    /// The header strings and doubles in the order ReadHeader reads them.
    /// </summary>
    public string ProductId { get; set; } = "";
    public string AcisVersion { get; set; } = "";
    public string Date { get; set; } = "";
    public double UnitsScale { get; set; }
    public double ResAbs { get; set; }
    public double ResNor { get; set; }
    /// <summary>
    /// Byte offset of the first record, just past the last header field.
    /// </summary>
    public int RecordsOffset { get; set; }
}

/*
 * Writes a product tree out as an ISO 10303-21 (STEP) text file. Write first has a StepEmitter
 * turn the root product into entities, then builds the whole file in memory: the header from the
 * options, the DATA section from the emitter's builder, and the closing markers. The text is then
 * written to the stream as UTF-8 in a single call. StepWriteOptions supplies the schema, units and
 * header strings, with defaults used when no options are given.
 */
using System.Globalization;
using System.Text;
using Dwg2Step.Core;

namespace Dwg2Step.Step;

/// <summary>
/// Options controlling the STEP P21 file header and geometry emission.
/// </summary>
public sealed class StepWriteOptions
{
    /// <summary>STEP application protocol.</summary>
    public ApSchema Ap { get; init; } = ApSchema.Ap214;

    /// <summary>Length / angle unit context.</summary>
    public UnitContext Units { get; init; } = UnitContext.MillimetresRadians(1e-7);

    public string Author { get; init; } = "DWG2STEP";
    public string Organization { get; init; } = "";
    public string Originator { get; init; } = "DWG2STEP";
    public string PreprocessorVersion { get; init; } = "0.1";
    public string FileName { get; init; } = "output.stp";
    /// <summary>
    /// When null, WriteHeader stamps the file with the current UTC time.
    /// </summary>
    public DateTime? Timestamp { get; init; }
    public HashSet<Type>? HiddenSurfaceTypes { get; init; }
}

/// <summary>STEP Part-21 writer.</summary>
public sealed class StepWriter
{
    public void Write(IProduct root, Stream output, StepWriteOptions? options = null)
    {
        // A null options argument means every setting takes its default.
        var opts = options ?? new StepWriteOptions();
        var emitter = new StepEmitter(opts);
        emitter.EmitPart(root);

        var sb = new StringBuilder();
        WriteHeader(sb, opts);

        sb.Append("DATA;\n");
        emitter.Builder.WriteDataSection(sb);
        sb.Append("ENDSEC;\n");
        sb.Append("END-ISO-10303-21;\n");

        // The encoder writes no byte order mark, and the stream is neither flushed nor closed
        // here.
        byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(sb.ToString());
        output.Write(bytes, 0, bytes.Length);
    }

    private static void WriteHeader(StringBuilder sb, StepWriteOptions opts)
    {
        // Gives whole seconds with no time zone suffix, using the invariant culture so that the
        // output does not vary with locale.
        string ts = (opts.Timestamp ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        string pre = "DWG2STEP " + opts.PreprocessorVersion;

        sb.Append("ISO-10303-21;\n");
        sb.Append("HEADER;\n");
        // file_description(description, implementation_level)
        sb.Append("FILE_DESCRIPTION((").Append(StepBuilder.Str("DWG to STEP conversion")).Append("),'2;1');\n");
        // FILE_NAME(name, time_stamp, author, organization, preprocessor_ver, originating_system, authorization)
        sb.Append("FILE_NAME(");
        sb.Append(StepBuilder.Str(opts.FileName)).Append(',');
        sb.Append(StepBuilder.Str(ts)).Append(',');
        // Author and organization are each wrapped in parentheses because FILE_NAME takes them as
        // lists, so each becomes a one-element list.
        sb.Append('(').Append(StepBuilder.Str(opts.Author)).Append("),");
        sb.Append('(').Append(StepBuilder.Str(opts.Organization)).Append("),");
        // With the default version "0.1", this field reads "DWG2STEP 0.1".
        sb.Append(StepBuilder.Str(pre)).Append(',');
        sb.Append(StepBuilder.Str(opts.Originator)).Append(',');
        // The authorization field is written as an empty string, which also closes FILE_NAME.
        sb.Append("'');\n");
        sb.Append("FILE_SCHEMA((").Append(StepBuilder.Str(opts.Ap.SchemaIdentifier())).Append("));\n");
        sb.Append("ENDSEC;\n");
    }
}

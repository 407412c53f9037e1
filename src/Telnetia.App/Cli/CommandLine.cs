/*
 * Runs one check or convert command: it validates the arguments, then tests the tier's
 * entitlements, then hands each drawing to RunOneAsync, which tests that the file exists, has a
 * supported extension and is within the size limit before it inspects, checks or converts it with
 * the session's engine. Argument errors are found before any entitlement test, so bad arguments
 * exit with 2 even on a tier without the command line. A failure or exception on one drawing is
 * counted, and the remaining drawings still run.
 */
using System.Globalization;
using Telnetia.App.Services;
using Telnetia.Convert;
using Telnetia.Platform;

namespace Telnetia.App.Cli;

/// <summary>
/// The command line, a thin client of the engine like the window, keeping the same rules: it runs
/// only where the tier allows it, a drawing over the input limit is not converted, an attempt at
/// more than one drawing is recorded and needs the batch entitlement, every written file is recorded.
/// </summary>
public static class CommandLine
{
    const string Usage = """
        usage: Telnetia.App check <drawing> [--all] [--json] [--no-repair]
               Telnetia.App convert <drawing>... [-o <file.stp>] [--no-repair]
        """;

    /// <summary>
    /// Runs one command. Exit code 0 when every drawing was checked or converted, 1 on a failure
    /// or refusal, 2 on bad arguments (with the usage text).
    /// </summary>
    public static async Task<int> RunAsync(AppSession session, string[] args, TextWriter output, TextWriter error)
    {
        // A list pattern whose first element must be "check"; an empty args array matches neither
        // command.
        bool check = args is ["check", ..];
        if (!check && args is not ["convert", ..])
            return BadArguments(error, null);

        var drawings = new List<string>();
        bool all = false, json = false, repair = true;
        string? outputPath = null;
        // Starts at 1 to skip the command word.
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--no-repair": repair = false; break;
                // For convert the guard fails and "--all" falls through to the unknown-option
                // case, and "--json" does the same.
                case "--all" when check: all = true; break;
                case "--json" when check: json = true; break;
                case "-o" when !check:
                    // Refuses a second -o, or an -o with no word after it.
                    if (outputPath is not null || i + 1 == args.Length)
                        return BadArguments(error, "-o takes one file name");
                    // The pre-increment consumes the file name so it is not also taken as a
                    // drawing.
                    outputPath = args[++i];
                    break;
                // Any other word starting with '-' is refused, so a drawing path cannot begin with
                // '-'.
                case var a when a.StartsWith('-'): return BadArguments(error, $"unknown option {a}");
                default: drawings.Add(args[i]); break;
            }
        }
        if (drawings.Count == 0)
            return BadArguments(error, "no drawing given");
        if (check && drawings.Count > 1)
            return BadArguments(error, "check takes one drawing");
        if (outputPath is not null && drawings.Count > 1)
            return BadArguments(error, "-o works with one drawing only");

        var entitlements = session.Entitlements;
        if (!entitlements.Cli)
        {
            error.WriteLine($"The command line is not available on the {session.Tier} tier.");
            return 1;
        }
        if (drawings.Count > 1)
        {
            // Counted on attempt, whether or not the tier allows it.
            await session.Reporter.RecordBatchAttemptAsync(session.Tier, session.Settings.Terms);
            if (!entitlements.Batch)
            {
                error.WriteLine($"Converting more than one drawing at once is not available on the {session.Tier} tier.");
                return 1;
            }
        }

        // The same options are used for every drawing.
        var options = new ConversionOptions { Repair = repair };
        int failures = 0;
        foreach (var drawing in drawings)
        {
            // Catching per drawing lets the loop go on; the message is prefixed with the file name
            // only.
            try
            {
                if (!await RunOneAsync(session, drawing, check, all, json, outputPath, options, output, error))
                    failures++;
            }
            catch (Exception ex)
            {
                error.WriteLine($"{Path.GetFileName(drawing)}: {ex.Message}");
                failures++;
            }
        }
        // For example, three drawings with one failure give exit code 1.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>Checks or converts one drawing; false when it was refused or nothing was done.</summary>
    static async Task<bool> RunOneAsync(AppSession session, string drawing, bool check, bool all, bool json,
        string? outputPath, ConversionOptions options, TextWriter output, TextWriter error)
    {
        string name = Path.GetFileName(drawing);
        if (!File.Exists(drawing))
        {
            error.WriteLine($"{name}: no such file");
            return false;
        }
        if (!ConversionEngine.IsSupported(drawing))
        {
            error.WriteLine($"{name}: not a drawing (expected {string.Join(", ", ConversionEngine.InputExtensions)})");
            return false;
        }
        // The size in bytes is what the tier's input limit is tested against.
        long size = new FileInfo(drawing).Length;
        var entitlements = session.Entitlements;
        if (!entitlements.AllowsInput(size))
        {
            // A cap hit is recorded only on the Free tier; the other tiers just print the message.
            if (session.Tier == Tier.Free)
                await session.Reporter.RecordCapHitAsync(session.Tier, session.Settings.Terms);
            error.WriteLine($"{name}: {Sizes.Format(size)} is over the {session.Tier} tier's input limit of {entitlements.AdvertisedInputText}; not converted");
            return false;
        }

        var info = session.Engine.Inspect(drawing);
        // Check mode returns true even for an empty drawing; the report describes it.
        if (check)
        {
            var report = session.Engine.Check(info, options);
            if (json) output.WriteLine(report.ToJson());
            else output.Write(report.ToText(all));
            return true;
        }
        if (info.IsEmpty)
        {
            // Shows the engine's first warning when there is one.
            error.WriteLine($"{name}: {info.Warnings.FirstOrDefault() ?? "nothing to convert"}");
            return false;
        }

        // Without -o, the engine picks the output path from the drawing's path.
        var result = session.Engine.Convert(info, outputPath ?? ConversionEngine.DefaultOutputPath(drawing), options);
        // Recorded only after Convert returns; if Convert throws, nothing is recorded and the
        // caller counts a failure.
        await session.Reporter.RecordConversionAsync(session.Tier, session.Settings.Terms);
        output.WriteLine($"{name} -> {result.OutputPath}");
        // The invariant culture fixes the separators: N0 writes 1234 as "1,234", and "0.#" writes
        // 12.34 s as "12.3" and 2.0 s as "2".
        output.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"  {result.Bodies:N0} bodies · {result.FacesBuilt:N0} faces built · {result.FacesSkipped:N0} skipped · {result.SolidsFailed:N0} solids failed · {result.RepairNotes:N0} repair notes · {Sizes.Format(result.OutputSize)} · {result.Elapsed.TotalSeconds:0.#} s"));
        if (!options.Repair)
            output.WriteLine("  repairs were off");
        foreach (var warning in result.Report.Warnings)
            output.WriteLine("  " + warning);
        return true;
    }

    static int BadArguments(TextWriter error, string? problem)
    {
        if (problem is not null) error.WriteLine(problem);
        // The raw string literal has no trailing newline, so one is added here.
        error.Write(Usage + Environment.NewLine);
        return 2;
    }
}

/*
 * Maps the three supported ApSchema values to the schema strings written in a STEP FILE_SCHEMA
 * header; any other value throws.
 */
using System;

namespace Dwg2Step.Core;

/// <summary>Schema identifier strings for the FILE_SCHEMA header section.</summary>
public static class ApSchemaExtensions
{
    /// <summary>
    /// An integer cast to ApSchema that matches no named member falls to the discard arm and throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string SchemaIdentifier(this ApSchema ap) => ap switch
    {
        ApSchema.Ap203 => "CONFIG_CONTROL_DESIGN",
        ApSchema.Ap214 => "AUTOMOTIVE_DESIGN { 1 0 10303 214 3 1 1 }",
        ApSchema.Ap242 => "AP242_MANAGED_MODEL_BASED_3D_ENGINEERING_MIM_LF { 1 0 10303 442 1 1 4 }",
        _              => throw new ArgumentOutOfRangeException(nameof(ap)),
    };
}

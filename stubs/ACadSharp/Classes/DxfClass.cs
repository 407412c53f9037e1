// Stand-in for ACadSharp's DxfClass (the ACadSharp package is not served by the registry here).
namespace ACadSharp.Classes;

/// <summary>An entry of the CLASSES section.</summary>
public sealed class DxfClass
{
    /// <summary>DXF group 2, e.g. <c>AcDbPlaneSurface</c>.</summary>
    public string CppClassName { get; set; } = "";
}

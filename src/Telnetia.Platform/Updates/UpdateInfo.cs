/*
 * Holds an available update's version, download address and notes.
 */
namespace Telnetia.Platform.Updates;
public sealed record UpdateInfo(System.Version Version, Uri DownloadUrl, string Notes)
{
    /// <summary>
    /// Shows three parts, such as 1.4.2; throws if Version defines fewer.
    /// </summary>
    public string VersionText => Version.ToString(3);
}

namespace Telnetia.Platform;

/// <summary>
/// What the reports say about the product itself, and where compliance reports go; a null
/// endpoint means nothing is sent.
/// </summary>
public sealed record Product(string Id, string VersionText, Uri? ComplianceEndpoint);

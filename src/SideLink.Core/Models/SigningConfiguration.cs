namespace SideLink.Core.Models;

/// <summary>
/// Target configuration details for IPA bundle signing.
/// </summary>
public record SigningConfiguration
{
    // --- AltSign (Apple ID) Specific Fields ---
    public string AppleId { get; init; }
    public string TeamId { get; init; }
    public string TeamName { get; init; }

    // --- Native P12 / Mobile Provision Fields ---
    public string P12Path { get; init; }
    /// <summary>
    /// The password defaults to "sidelink" unless a caller sets one; it applies only when the P12
    /// fields are used.
    /// </summary>
    public string P12Password { get; init; } = "sidelink";
    public string MobileProvisionPath { get; init; }

    // --- General Metadata ---
    public SigningMethodType Method { get; init; }
    public string CustomBundleId { get; init; }
    
    /// <summary>
    /// Defaults to true, so the bundle identifier is changed unless a caller opts out.
    /// </summary>
    public bool ModifyBundleId { get; init; } = true;
    public string CustomDisplayName { get; init; }
}

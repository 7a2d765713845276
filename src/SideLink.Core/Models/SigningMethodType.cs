namespace SideLink.Core.Models;

/// <summary>
/// How an IPA bundle is signed. Stored as its integer value, so the order of the members must not
/// change.
/// </summary>
public enum SigningMethodType
{
    /// <summary>Signing with an Apple ID account.</summary>
    AppleId,
    /// <summary>Signing with a P12 certificate and a mobile provision.</summary>
    P12Certificate
}

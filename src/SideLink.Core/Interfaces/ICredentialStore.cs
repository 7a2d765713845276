namespace SideLink.Core.Interfaces;

/// <summary>
/// Stores Apple ID passwords encrypted for the current user.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Saves the password encrypted, lists the Apple ID and marks it as the last used one. A blank
    /// Apple ID or password saves nothing.
    /// </summary>
    Task SaveApplePasswordAsync(string appleId, string password);

    /// <summary>
    /// Returns the saved Apple IDs that still have a stored password.
    /// </summary>
    Task<IReadOnlyList<string>> GetAllSavedAppleIdsAsync();

    /// <summary>
    /// Returns the Apple ID saved last, or null when there is none.
    /// </summary>
    Task<string?> GetLastAppleIdAsync();

    /// <summary>
    /// Returns the decrypted password, or null when none is stored or it cannot be decrypted.
    /// </summary>
    Task<string?> GetApplePasswordAsync(string appleId);

    /// <summary>
    /// Deletes the stored password and removes the Apple ID from the list and the last-used mark.
    /// </summary>
    Task DeleteApplePasswordAsync(string appleId);
}

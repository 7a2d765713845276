/*
 * Stores account passwords encrypted with Windows DPAPI in the current-user scope, with one
 * ciphertext file per account in the storage directory. Each file is named by the uppercase hex
 * SHA-256 of the trimmed id. accounts.txt lists saved ids, and last_account.txt holds the most
 * recently saved id. Saving writes all three files, listing keeps only ids whose ciphertext file
 * still exists, and deleting removes the file and prunes both index files. Blocking file and
 * crypto work runs on the thread pool through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SideLink.Core.Interfaces;

namespace SideLink.Infrastructure;

/// <summary>
/// A highly-secure credential store implementation that utilizes the Windows Data Protection API (DPAPI)
/// to encrypt and decrypt account passwords bound specifically to the current logged-in Windows user account.
/// </summary>
public class DpapiCredentialStore : ICredentialStore
{
    /// <summary>
    /// The same extra entropy is passed to Protect and Unprotect. If it changes, existing files no
    /// longer decrypt, and GetApplePasswordAsync returns null for them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SideLink-Credential-Entropy-v1");

    private readonly string _storageDir;
    private readonly ILogger<DpapiCredentialStore> _logger;

    /// <summary>
    /// Creates the directory up front, so later writes assume it exists.
    /// </summary>
    public DpapiCredentialStore(string storageDir, ILogger<DpapiCredentialStore> logger)
    {
        _storageDir = storageDir;
        _logger = logger;

        if (!Directory.Exists(_storageDir))
        {
            Directory.CreateDirectory(_storageDir);
        }
    }

    /// <summary>
    /// Hashing gives fixed-length hex file names whatever characters the id holds. The hash is
    /// case-sensitive, so ids that differ only in case get separate files.
    /// </summary>
    private string GetFilePath(string key)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
        var hashString = Convert.ToHexString(hashBytes);
        return Path.Combine(_storageDir, hashString + ".dat");
    }

    private string GetAccountsListPath() => Path.Combine(_storageDir, "accounts.txt");

    /// <inheritdoc />
    public async Task SaveApplePasswordAsync(string appleId, string password)
    {
        // Blank ids or passwords are ignored silently, and nothing is written.
        if (string.IsNullOrWhiteSpace(appleId) || string.IsNullOrWhiteSpace(password))
        {
            return;
        }

        // The trimmed id is used for the file name and both index files. Lookups and deletes trim
        // the same way, so they find the same file.
        var cleanId = appleId.Trim();

        // Steps run in order: the ciphertext is written first, then last_account.txt, then the
        // accounts.txt list.
        await Task.Run(() =>
        {
            var plainBytes = Encoding.UTF8.GetBytes(password);

            // Encrypt using LocalMachine scope or CurrentUser scope. 
            // CurrentUser is absolutely perfect: bound only to current logged-in Windows User SID.
            var encryptedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);

            var path = GetFilePath(cleanId);
            File.WriteAllBytes(path, encryptedBytes);

            // Track "Last Used Account" on disk
            File.WriteAllText(Path.Combine(_storageDir, "last_account.txt"), cleanId);

            // Track in account list ledger
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var listPath = GetAccountsListPath();
            if (File.Exists(listPath))
            {
                foreach (var line in File.ReadAllLines(listPath))
                {
                    if (!string.IsNullOrWhiteSpace(line)) set.Add(line.Trim());
                }
            }
            set.Add(cleanId);
            File.WriteAllLines(listPath, set);

            // Only the masked id is logged, never the password.
            _logger.LogInformation("Securely stored credentials using Windows DPAPI for account {Account}", MaskAccount(cleanId));
        });
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetAllSavedAppleIdsAsync()
    {
        return await Task.Run<IReadOnlyList<string>>(() =>
        {
            var listPath = GetAccountsListPath();
            if (!File.Exists(listPath)) return Array.Empty<string>();
            try
            {
                var list = new List<string>();
                foreach (var line in File.ReadAllLines(listPath))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var clean = line.Trim();
                        // Ids whose ciphertext file is gone are skipped, so stale lines in
                        // accounts.txt are not returned.
                        if (File.Exists(GetFilePath(clean)))
                        {
                            list.Add(clean);
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                // A read failure is logged and gives an empty list instead of throwing.
                _logger.LogWarning("Failed to read accounts list: {Message}", ex.Message);
                return Array.Empty<string>();
            }
        });
    }

    /// <inheritdoc />
    public async Task<string?> GetLastAppleIdAsync()
    {
        return await Task.Run(() =>
        {
            var path = Path.Combine(_storageDir, "last_account.txt");
            if (!File.Exists(path)) return null;
            try
            {
                var val = File.ReadAllText(path).Trim();
                // A blank or whitespace-only file counts as no last account.
                return string.IsNullOrWhiteSpace(val) ? null : val;
            }
            catch
            {
                return null;
            }
        });
    }

    /// <inheritdoc />
    public async Task<string?> GetApplePasswordAsync(string appleId)
    {
        if (string.IsNullOrWhiteSpace(appleId)) return null;

        // Checks that the file exists before going to the thread pool; a missing file returns null
        // at once.
        var path = GetFilePath(appleId.Trim());
        if (!File.Exists(path)) return null;

        return await Task.Run(() =>
        {
            try
            {
                var encryptedBytes = File.ReadAllBytes(path);
                // Unprotect fails under a different Windows user, with other entropy or on
                // corrupted bytes. Each failure is logged and returns null.
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to decrypt credentials for account: {Message}", ex.Message);
                return null;
            }
        });
    }

    /// <inheritdoc />
    public async Task DeleteApplePasswordAsync(string appleId)
    {
        if (string.IsNullOrWhiteSpace(appleId)) return;
        var cleanId = appleId.Trim();
        var path = GetFilePath(cleanId);
        var lastAccPath = Path.Combine(_storageDir, "last_account.txt");
        var listPath = GetAccountsListPath();

        await Task.Run(() =>
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                _logger.LogInformation("Removed credentials for account {Account}", MaskAccount(cleanId));
            }

            // The last-account file is removed only when it names this id, compared ignoring case.
            if (File.Exists(lastAccPath) && string.Equals(File.ReadAllText(lastAccPath).Trim(), cleanId, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(lastAccPath);
            }

            if (File.Exists(listPath))
            {
                try
                {
                    // Rewrites the list without this id and without blank lines. Any failure while
                    // doing so is swallowed.
                    var filteredLines = File.ReadAllLines(listPath)
                        .Where(l => !string.IsNullOrWhiteSpace(l) && !string.Equals(l.Trim(), cleanId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    File.WriteAllLines(listPath, filteredLines);
                }
                catch { }
            }
        });
    }

    private static string MaskAccount(string account)
    {
        if (account.Length <= 4) return "****";
        return account.Substring(0, 2) + "****" + account.Substring(account.Length - 2);
    }
}

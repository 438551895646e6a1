// Stand-in for Windows.Security.Credentials.PasswordVault and PasswordCredential (the Windows
// Credential Manager), which no package serves for .NET Framework 4.8 under Mono. It holds only the
// members SecureTokenStore calls, and keeps each resource's credentials in a JSON file in the user's
// profile (LocalApplicationData/PasswordVault/<resource>.json) instead of the Windows vault.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Windows.Security.Credentials;

/// <summary>
/// Like the Windows vault, Retrieve of an absent credential throws "Element not found", which is
/// how SecureTokenStore tells a missing token from a stored one.
/// </summary>
public sealed class PasswordVault
{
    private static readonly object Gate = new();

    public PasswordCredential Retrieve(string resource, string userName)
    {
        lock (Gate)
        {
            if (!Load(resource).ContainsKey(userName))
                throw new COMException("Element not found.", unchecked((int)0x80070490));
        }

        return new PasswordCredential(resource, userName, string.Empty);
    }

    public void Add(PasswordCredential credential) =>
        Change(credential.Resource, entries => entries[credential.UserName] = credential.Password);

    public void Remove(PasswordCredential credential) =>
        Change(credential.Resource, entries =>
        {
            if (!entries.Remove(credential.UserName))
                throw new COMException("Element not found.", unchecked((int)0x80070490));
        });

    internal static string? ReadPassword(string resource, string userName)
    {
        lock (Gate)
            return Load(resource).TryGetValue(userName, out var password) ? password : null;
    }

    /// <summary>
    /// A resource left with no credentials loses its file, so clearing leaves nothing behind.
    /// </summary>
    private static void Change(string resource, Action<Dictionary<string, string>> change)
    {
        lock (Gate)
        {
            var entries = Load(resource);
            change(entries);
            var path = PathOf(resource);
            if (entries.Count == 0)
            {
                File.Delete(path);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(entries));
        }
    }

    private static Dictionary<string, string> Load(string resource)
    {
        var path = PathOf(resource);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    private static string PathOf(string resource) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PasswordVault", resource + ".json");
}

/// <summary>
/// As on Windows, a credential that Retrieve returns carries no secret until RetrievePassword reads
/// it from the vault.
/// </summary>
public sealed class PasswordCredential
{
    public PasswordCredential(string resource, string userName, string password)
    {
        Resource = resource;
        UserName = userName;
        Password = password;
    }

    public string Resource { get; }

    public string UserName { get; }

    public string Password { get; private set; }

    public void RetrievePassword() => Password = PasswordVault.ReadPassword(Resource, UserName) ?? string.Empty;
}

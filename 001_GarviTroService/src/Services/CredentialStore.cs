/*
 * Keeps one DeviceCredentials object as JSON in a single file under the common application data
 * folder, encrypted with Windows DPAPI in machine scope. The constructor fixes the path and
 * creates the folder. LoadCredentials and SaveCredentials then read and write that file, so each
 * save replaces the earlier contents.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using GarviTro.Shared.Models;
using Microsoft.Extensions.Logging;

namespace GarviTro.Service.Services;

public class CredentialStore
{
    private readonly string _credentialsPath;
    private readonly ILogger<CredentialStore> _logger;

    public CredentialStore(ILogger<CredentialStore> logger)
    {
        _logger = logger;
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string appDir = Path.Combine(commonAppData, "GarviTro");
        
        if (!Directory.Exists(appDir))
        {
            Directory.CreateDirectory(appDir);
        }
        
        // The path is fixed once here. HasCredentials only checks that the file exists, not that
        // it decrypts.
        _credentialsPath = Path.Combine(appDir, "credentials.dat");
    }

    public bool HasCredentials()
    {
        return File.Exists(_credentialsPath);
    }

    public DeviceCredentials? LoadCredentials()
    {
        // Any failure is logged and turned into null, so callers cannot tell a corrupt or
        // unreadable file from a missing one. Failures include a read error, data protected on
        // another machine, or malformed JSON.
        try
        {
            if (!HasCredentials()) return null;

            byte[] encryptedData = File.ReadAllBytes(_credentialsPath);
            
            // Decrypt using DPAPI LocalMachine scope
            byte[] decryptedData = ProtectedData.Unprotect(
                encryptedData,
                null,
                DataProtectionScope.LocalMachine
            );

            string json = Encoding.UTF8.GetString(decryptedData);
            return JsonSerializer.Deserialize<DeviceCredentials>(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading credentials via DPAPI");
            return null;
        }
    }

    public void SaveCredentials(DeviceCredentials credentials)
    {
        try
        {
            string json = JsonSerializer.Serialize(credentials);
            byte[] plainData = Encoding.UTF8.GetBytes(json);

            // Encrypt using DPAPI LocalMachine scope
            byte[] encryptedData = ProtectedData.Protect(
                plainData,
                null,
                DataProtectionScope.LocalMachine
            );

            // WriteAllBytes overwrites any existing file. Unlike loading, a failure here is logged
            // and then rethrown to the caller.
            File.WriteAllBytes(_credentialsPath, encryptedData);
            _logger.LogInformation("Credentials saved securely.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving credentials via DPAPI");
            throw;
        }
    }
}

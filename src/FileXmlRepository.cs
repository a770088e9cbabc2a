/*
 * Keeps data protection key XML as AES-encrypted files, one file per friendly name, in a
 * ".DataProtectionKeys" folder under the configured data directory. StoreElement checks the name,
 * creates the folder if needed, encrypts through XmlEncryptionHelper and writes the file.
 * GetAllElements decrypts every top-level .xml file and drops those that fail. XmlEncryptionHelper
 * must have its key and IV set before keys are stored, or StoreElement throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _settings;
    private readonly ILogger _logger;

    public FileXmlRepository(IGlobalAppSettingsSnapshot settings, ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var directoryInfo = GetStorageDirectory();

        if (!directoryInfo.Exists)
        {
            // A missing folder yields an empty collection, and reading never creates the folder.
            return [];
        }

        // Files that fail to decrypt come back as null and are filtered out, so the result can be
        // shorter than the file count.
        return directoryInfo
            .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select(f => GetElementFromFile(f.FullName))
            .Where(c => c != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only non-empty names made of letters, digits, '-' and '_' pass, so "key-1_a" is accepted
        // while "../x" or "a.b" throws.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
        {
            throw new InvalidOperationException("friendlyName \"" + friendlyName + "\" is empty or contains invalid characters");
        }

        var storageDirectory = GetStorageDirectory();

        // Create does nothing if the folder already exists.
        storageDirectory.Create();

        var targetFile = Path.Combine(storageDirectory.FullName, friendlyName + ".xml");
        var encryptedBytes = XmlEncryptionHelper.EncryptXml(element);
        // A second key stored under the same friendly name overwrites the earlier file.
        File.WriteAllBytes(targetFile, encryptedBytes);

        _logger.LogInformation("Stored data protection key with name '" + friendlyName + "' in file " + targetFile);
    }

    /// <summary>
    /// A file that cannot be read, for example while it is locked, throws and is kept. On any other
    /// failure the file is deleted and null is returned. A key that cannot be decrypted, for example
    /// after the key pair changes, is permanently lost.
    /// </summary>
    private XElement? GetElementFromFile(string filePath)
    {
        try
        {
            return XmlEncryptionHelper.DecryptXml(File.ReadAllBytes(filePath));
        }
        catch (Exception e) when (e is not IOException and not UnauthorizedAccessException)
        {
            _logger.LogError(e, "Cannot decrypt data protection keys xml file {FilePath}. Upgrading server from version prior to 16.4 may be the cause of this error. To resolve it, please clean your \".DataProtectionKeys\" directory for manual delete friendly names \"Commitments\" and \"Passwords\".", filePath);

            File.Delete(filePath);

            return null;
        }
    }

    /// <summary>
    /// The path is built from the settings on every call rather than cached.
    /// </summary>
    private DirectoryInfo GetStorageDirectory()
    {
        return new DirectoryInfo(Path.Combine(_settings.DataDir(), ".DataProtectionKeys"));
    }
}

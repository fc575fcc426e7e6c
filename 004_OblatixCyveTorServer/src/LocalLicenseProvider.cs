/*
 * Turns license keys into ProductLicense objects and keeps them as one-line files in the machine
 * license folder. A file is chosen either by component type, which maps to a .lic file named after
 * the type, or by a file key joined to the folder path. Parse validates a key and stores it only
 * on success, while GetLicense reads a file back and validates its first line. The static current
 * license information is shared by every instance and replaced by SetupCode, which the id-taking
 * overloads call before validating. Encrypt, Decrypt and product key derivation use DES with the
 * static key and IV.
 */
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Licensing;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.IO;

internal partial class LocalLicenseProvider : LicenseProvider
{
    #region Fields

    private readonly ILogger _logger;

    private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Shared DES key and IV for Encrypt, Decrypt and SetupCode. GetBytesWithPrecedingZero and
    /// SetupCode also read KEY_64.Length, so the key must be set before any of them run.
    /// </summary>
    private static byte[] KEY_64;
    private static byte[] IV_64;

    /// <summary>
    /// The current license information is static, so every provider instance sees it. SetupCode
    /// overwrites it, and EndLog reads its product name.
    /// </summary>
    private static LicenseInformation? _licenseInformation;

    #endregion Fields

    #region Initialization

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalLicenseProvider"/> class.
    /// </summary>

    public LocalLicenseProvider(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger(nameof(LocalLicenseProvider));
    }

    #endregion Initialization

    #region Public methods

    /// <summary>
    /// Creates new license information for the given id and makes it the current one.
    /// </summary>
    /// <param name="id"></param>
    public static void SetupCode(string id)
    {
        // The new information is assigned only after Initialize returns, so if Initialize throws,
        // the previous current information stays in place.
        LicenseInformation licenseInformation = new LicenseInformation();
        licenseInformation.Initialize(id);
        _licenseInformation = licenseInformation;
    }

    public static LicenseInformation? LicenseInformation
    {
        get
        {
            return _licenseInformation;
        }
        set
        {
            _licenseInformation = value;
        }
    }

    /// <summary>
    /// Creates a KeyString from the given license information and password seed.
    /// </summary>
    /// <param name="licenseInfo">Information about the license</param>
    /// <param name="passwordSeed">This is the seed used for password generation.</param>
    /// <param name="generationCount">The number of characters used from the password generation.</param>
    /// <returns>Valid KeyString</returns>
    public virtual string KeyString(LicenseInformation licenseInfo, string passwordSeed, int generationCount)
    {
        if (licenseInfo == null)
        {
            throw new ArgumentNullException(nameof(licenseInfo));
        }
        if (licenseInfo.ID == null)
        {
            throw new InvalidOperationException("Empty ID in license information for offline licensing. " +
                "Can't create a valid license without an ID to identify the machine or company.");
        }
        // A null seed is treated as empty, so the seed bytes become an empty array instead of
        // causing an exception.
        if (passwordSeed == null)
        {
            passwordSeed = "";
        }
        // The password bytes come from the license ID hashed to the license's key length; the seed
        // and generation count only shape the generated text.
        byte[] passwordBytes = prepareInternalHashdata(licenseInfo.ID, licenseInfo.KeyLength);
        byte[] seedBytes = Encoding.UTF8.GetBytes(passwordSeed);
        return generatePassword(licenseInfo, passwordBytes, seedBytes, generationCount);
    }

    public virtual string LicenseKeyFor(string id)
    {
        string? licenseKeyFor = null;
        // Validates in design-time mode with the flag set and returns whatever key the call writes
        // through the ref argument. The result stays null if nothing is written.
        ValidateLicenseKey(id, LicenseUsageMode.Designtime, true, ref licenseKeyFor);
        return licenseKeyFor;
    }

    public virtual void Store(Type type, ProductLicense license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(nameof(license));
        }
        // The path is the machine folder plus the type's full name with a .lic extension, the same
        // path Remove(Type) deletes and the runtime GetLicense falls back to.
        string id = GetId(LicenseManager.CurrentContext, type);
        StoreLicense(id, license.LicenseKey);
    }

    public virtual ProductLicense Parse(Type type, string licenseKey)
    {
        // An invalid key returns null and writes nothing, so an existing stored file is not
        // overwritten by a bad key.
        ProductLicense license = GetLicenseFromKey(licenseKey);
        if (license != null)
        {
            Store(type, license);
        }
        return license;
    }

    public virtual void Store(string fileKey, ProductLicense license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(nameof(license));
        }
        // File keys are relative to the machine license folder; passing a null type asks for the
        // folder without a type.
        string licenseFolderMachine = GetLicenseFolderMachine(LicenseManager.CurrentContext, null);
        string path = Path.Combine(licenseFolderMachine, fileKey);
        StoreLicense(path, license.LicenseKey);
    }

    public virtual ProductLicense Parse(string fileKey, string licenseKey)
    {
        ProductLicense license = GetLicenseFromKey(licenseKey);
        if (license != null)
        {
            Store(fileKey, license);
        }
        return license;
    }

    public virtual void Remove(Type type)
    {
        string id = GetId(LicenseManager.CurrentContext, type);
        LicenseUtilities.DeleteLicense(id);
    }

    public virtual void Remove(string fileKey)
    {
        string licenseFolderMachine = GetLicenseFolderMachine(LicenseManager.CurrentContext, null);
        string path = Path.Combine(licenseFolderMachine, fileKey);
        LicenseUtilities.DeleteLicense(path);
    }

    public ProductLicense GetLicenseFromKey(string licenseKeyString)
    {
        string? licenseKeyFor = null;
        // Uses the usage mode of the current license context, with the flag off and no key
        // collected.
        return ValidateLicenseKey(licenseKeyString, LicenseManager.CurrentContext.UsageMode, false, ref licenseKeyFor);
    }

    public ProductLicense GetLicenseFromKey(string id, string licenseKeyString)
    {
        // Replaces the static current license information for every caller before validation, so
        // validation uses the information for this id.
        SetupCode(id);
        return GetLicenseFromKey(licenseKeyString);
    }

    public virtual ProductLicense GetLicense(string fileKey)
    {
        string licenseFolderMachine = GetLicenseFolderMachine(LicenseManager.CurrentContext, null);
        string path = Path.Combine(licenseFolderMachine, fileKey);
        // A missing file gives a null stored key, which is still passed on to validation.
        string storedLicenseKey = GetStoredLicenseKey(path);
        return GetLicenseFromKey(storedLicenseKey);
    }

    public ProductLicense GetLicense(string id, string fileKey)
    {
        SetupCode(id);
        return GetLicense(fileKey);
    }

    /// <summary>
    /// Returns a license from the given LicenseContext
    /// Also the type requesting the license is checked for validity
    /// </summary>
    /// <param name="context"></param>
    /// <param name="type"></param>
    /// <param name="instance"></param>
    /// <param name="allowExceptions"></param>
    /// <returns></returns>
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        ProductLicense license = null;
        // In runtime mode, the key saved in the context is tried first. Any exception there is
        // swallowed so lookup can fall back to the stored file.
        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            try
            {
                string savedLicenseKey = context.GetSavedLicenseKey(type, null);
                license = ValidateLicenseKey(savedLicenseKey, context, type);
            }
            catch
            {
            }
        }

        if (license == null)
        {
            string id = GetId(context, type);
            string storedLicenseKey = GetStoredLicenseKey(id);
            license = ValidateLicenseKey(storedLicenseKey, context, type);
        }

        // With allowExceptions false, a missing license is reported as a null return rather than a
        // LicenseException.
        if (license == null && allowExceptions)
        {
            throw new LicenseException(type, instance, "Abstract LocalLicenseProvider : Unable to find a valid License for the given component.");
        }

        return license;
    }

    /// <summary>
    /// Returns a license from the given LicenseContext and application domain level assembly
    /// Also the type requesting the license is checked for validity
    /// </summary>
    /// <param name="context"></param>
    /// <param name="assembly"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual ProductLicense GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        if (assembly == null)
        {
            // A null assembly returns null without any lookup.
            return null;
        }
        string savedLicenseKey = LicenseUtilities.GetSavedLicenseKey(assembly, type);
        return ValidateLicenseKey(savedLicenseKey, context, type);
    }
    #endregion Public methods

    #region Helper methods

    /// <summary>
    /// Simple wrapper method to avoid duplicate encryption code.
    /// This is made protected, so that inheriting license providers can override it for their own encryption.
    /// </summary>
    /// <param name="data">The byte[] data to encrypt.</param>
    /// <param name="key">The key used for the encryption</param>
    /// <returns></returns>
    protected internal virtual String Encrypt(byte[] data, BitFiddleKey key)
    {
        byte[] buffer;
        using (DES dES = DES.Create())
        {
            dES.Key = KEY_64;
            dES.IV = IV_64;
            // The ciphertext is turned into bit-fiddled hex using the key, so Decrypt must undo
            // the hex step before decrypting, as it does.
            buffer = dES.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        }
        return LicenseUtilities.ByteToHexBitFiddle(buffer, key);
    }

    /// <summary>
    /// Simple wrapper method to avoid duplicate decryption code.
    /// This is made protected, so that inheriting license providers can override it for their own encryption.
    /// </summary>
    /// <param name="hexStringData"></param>
    /// <param name="keySeed"></param>
    /// <returns></returns>
    protected internal virtual byte[] Decrypt(string hexStringData, BitFiddleKey keySeed)
    {
        byte[] array = LicenseUtilities.FromHexLicenseKeyBitFiddle(hexStringData, keySeed);
        byte[] result;
        using (DES dES = DES.Create())
        {
            dES.Key = KEY_64;
            dES.IV = IV_64;
            result = dES.CreateDecryptor().TransformFinalBlock(array, 0, array.Length);
        }
        return result;
    }

    private static byte[] GetBytesWithPrecedingZero(byte[] originalBytes)
    {
        // Input of exactly KEY_64 length is copied to the start of a new buffer of
        // GetBufferLength(16) bytes, and the remaining bytes stay zero. Input of any other length
        // is returned unchanged as the same array.
        if (originalBytes.Length == KEY_64.Length)
        {
            byte[] hashWithPrecedingZero = new byte[LicenseUtilities.GetBufferLength(16)];
            Array.Copy(originalBytes, 0, hashWithPrecedingZero, 0, originalBytes.Length);
            return hashWithPrecedingZero;
        }
        return originalBytes;
    }

    internal static void SetupCode(LicenseInformation licenseInformation)
    {
        // Hashes the ID to the key length, pads it, and stores its key-string form as HashString
        // before encrypting.
        byte[] hashToBeCrypted = GetBytesWithPrecedingZero(prepareInternalHashdata(licenseInformation.ID, licenseInformation.KeyLength));
        licenseInformation.HashString = LicenseUtilities.ToKeyString(licenseInformation.KeySeed, hashToBeCrypted);

        byte[] initializationVector = new byte[LicenseUtilities.GetBufferLength(16)];
        // The IV is the first KEY_64.Length bytes of the padded hash, so the encryption depends on
        // the ID as well as on the shared key.
        Array.Copy(hashToBeCrypted, 0, initializationVector, 0, KEY_64.Length);

        byte[] encryptedHash;
        using (DES dES = DES.Create())
        {
            dES.Key = KEY_64;
            dES.IV = initializationVector;
            encryptedHash = dES.CreateEncryptor().TransformFinalBlock(hashToBeCrypted, 0, hashToBeCrypted.Length);
        }

        byte[] productKeyBytes = new byte[LicenseUtilities.GetBufferLength(licenseInformation.KeyLength)];
        // The product key is the first KeyLength bytes of the encrypted hash, padded the same way.
        // Array.Copy throws if the ciphertext is shorter than KeyLength.
        Array.Copy(encryptedHash, 0, productKeyBytes, 0, licenseInformation.KeyLength);
        productKeyBytes = GetBytesWithPrecedingZero(productKeyBytes);
        licenseInformation.ProductKey = LicenseUtilities.ToKeyString(licenseInformation.KeySeed, productKeyBytes);
    }

    protected virtual string GetId(LicenseContext context, Type type)
    {
        string licenseFolderMachine = GetLicenseFolderMachine(context, type);
        // Joins with a literal backslash, giving a path such as folder\Namespace.Type.lic.
        return string.Format("{0}\\{1}.lic", licenseFolderMachine, type.FullName);
    }

    protected virtual string GetStoredLicenseKey(string fileKey)
    {
        // Returns null when the file is absent or when an error is reported instead of rethrown.
        // Only the first line is read, which matches the single line StoreLicense writes.
        string storedLicense = null;
        try
        {
            bool fileExists = File.Exists(fileKey);
            if (fileExists)
            {
                Stream stream = new FileStream(fileKey, FileMode.Open, FileAccess.Read, FileShare.Read);
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    storedLicense = streamReader.ReadLine();
                    streamReader.Close();
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are rethrown unless error reporting is on; in that case they are shown
            // through EndLog, and null is returned.
            if (!LicenseUtilities.ReportErrors)
            {
                throw;
            }
            string message = string.Format(MessageStrings.LicenseFileLoadFailed, ex.Message, fileKey);
            EndLog(MessageStrings.LicenseFileLoadFailedMessage, message);
        }
        return storedLicense;
    }

    protected virtual void StoreLicense(string fileKey, string licenseData)
    {
        try
        {
            // A missing license directory is created first so that opening the file can succeed.
            string directoryName = Path.GetDirectoryName(fileKey);
            bool directoryExists = Directory.Exists(directoryName);
            if (!directoryExists)
            {
                Directory.CreateDirectory(directoryName);
            }
            // FileMode.Create truncates any existing license file, and FileShare.None blocks other
            // access while writing. The using declaration flushes and closes the writer at the end
            // of the try block.
            Stream output = new FileStream(fileKey, FileMode.Create, FileAccess.Write, FileShare.None);
            using StreamWriter streamWriter = new StreamWriter(output);
            streamWriter.WriteLine(licenseData);
        }
        catch (Exception ex)
        {
            if (!LicenseUtilities.ReportErrors)
            {
                throw;
            }
            string message = string.Format(MessageStrings.LicenseFileSaveFailed, ex.Message, fileKey);
            EndLog(MessageStrings.LicenseFileSaveFailedMessage, message);
        }
    }

    protected virtual string GetLicenseFolderMachine(LicenseContext context, Type type)
    {
        return LicenseUtilities.GetLicenseFolderMachine(context, type);
    }

    protected virtual void EndLog(string unformattedMessage, string messageToLog)
    {
        // Falls back to the unknown-application name when no current license information is set.
        // The name fills the first placeholder of the unformatted message.
        string applicationName = _licenseInformation != null ? _licenseInformation.ProductName : MessageStrings.ApplicationUnknownName;
        LicenseUtilities.ShowMessage(string.Format(unformattedMessage, applicationName), messageToLog);
    }
    #endregion Helper methods
}

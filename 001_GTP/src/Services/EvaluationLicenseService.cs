/*
 * Issues one machine-bound evaluation licence and reads it back. The licence is stored as two
 * files in hidden folders under the roaming and the local application-data directories.
 * CreateEvaluationLicense refuses if either file exists or a licence loads. Otherwise it builds a
 * licence valid for ten days, and SaveLicenseSecurely writes an AES-encrypted JSON record to the
 * roaming file and a Base64 backup text to the local file. LoadLicenseSecurely needs both files
 * and returns a licence only if the backup matches the record, the machine fingerprint equals the
 * current one and the SHA-256 validation hash recomputes identically. HasValidEvaluationLicense
 * and GetRemainingDays read through GetEvaluationLicense, which turns any exception into null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GTP.Licence;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Service für Evaluierungslizenzverwaltung
/// </summary>
public class EvaluationLicenseService : IEvaluationLicenseService
{
    private readonly ILogger<EvaluationLicenseService> _logger;
    
    /// <summary>
    /// Added to DateTime.Now at creation to give ValidUntil, which GetRemainingDays and
    /// HasValidEvaluationLicense later compare against the current time.
    /// </summary>
    private const int EVALUATION_DAYS = 10;
    /// <summary>
    /// CreateEvaluationLicense appends the generated ID in parentheses, so the owner text differs
    /// for each created licence.
    /// </summary>
    private const string EVALUATION_OWNER_BASE = "Evaluierung - nicht zum Schulbetrieb freigegeben";
    private const string EVALUATION_VERSION = "EVAL";
    private const string EVALUATION_PRODUCT = "Ganztagsplaner 2.0";

    // Speicherpfade
    private readonly string _roamingPath;
    /// <summary>
    /// The folder paths are created and hidden by EnsureDirectoriesExist before the first write;
    /// all paths are fixed in the constructor and shared by save, load and existence checks.
    /// </summary>
    private readonly string _localPath;  
    private readonly string _roamingFile;
    private readonly string _localFile;

    /// <summary>
    /// Only computes paths; nothing touches the disk until a save, load or existence check runs.
    /// </summary>
    public EvaluationLicenseService(ILogger<EvaluationLicenseService> logger)
    {
        _logger = logger;

        // Speicherpfade etablieren
        _roamingPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "Ganztagsplaner", 
            ".system");
        
        // Holds the encrypted JSON record, the primary copy read by LoadLicenseSecurely.
        _roamingFile = Path.Combine(_roamingPath, ".eval_lic");
        
        _localPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
            "Ganztagsplaner", 
            ".validation");
            
        // Holds the three-line Base64 backup text used to cross-check the roaming record.
        _localFile = Path.Combine(_localPath, ".eval_token");
    }

    /// <summary>
    /// Erstellung einer Evaluierungslizenz mit einmaliger eindeutiger ID
    /// </summary>
    public LicenceInformation? CreateEvaluationLicense()
    {
        try
        {
            _logger.LogInformation("Attempting to create evaluation license");
            
            // Überprüfung, ob bereits eine Evaluierungslizenz verwendet wurde
            if (HasEvaluationLicenseBeenUsed())
            {
                // Any leftover file counts, even one holding an expired or unreadable licence, so
                // a second evaluation is not issued on this profile while either file exists.
                _logger.LogWarning("Evaluation license creation denied - license already exists");
                return null;
            }

            // Eindeutige maschinenbezogene ID generieren
            string evaluationId = GenerateUniqueEvaluationId();
            
            // Eindeutiger Evaluierungslizenz-Eigentümer
            string uniqueOwner = $"{EVALUATION_OWNER_BASE} ({evaluationId})";
            
            // ValidUntil uses local time; a licence created at 10:00 expires at 10:00 ten days
            // later.
            var evaluationLicense = new LicenceInformation
            {
                Product = EVALUATION_PRODUCT,
                LicenceOwner = uniqueOwner,
                Version = EVALUATION_VERSION,
                ValidUntil = DateTime.Now.AddDays(EVALUATION_DAYS)
            };

            // Speichern
            SaveLicenseSecurely(evaluationLicense, evaluationId);
            
            _logger.LogInformation("Evaluation license created successfully with ID {EvaluationId}, valid until {ValidUntil}", 
                evaluationId, evaluationLicense.ValidUntil);
            
            return evaluationLicense;
        }
        catch (Exception ex)
        {
            // A failure after the roaming file was written leaves that file in place, so later
            // calls treat the evaluation as already used.
            _logger.LogError(ex, "Error creating evaluation license");
            return null;
        }
    }

    /// <summary>
    /// Liest eine Evaluierungslizenz aus den Speicherorten
    /// </summary>
    public LicenceInformation? GetEvaluationLicense()
    {
        try
        {
            // LoadLicenseSecurely catches its own errors; this catch keeps the null-on-failure
            // contract for anything thrown outside it.
            return LoadLicenseSecurely();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading evaluation license");
            return null;
        }
    }

    /// <summary>
    /// Überprüft, ob eine gültige Evaluierungslizenz vorhanden ist
    /// </summary>
    public bool HasValidEvaluationLicense()
    {
        var license = GetEvaluationLicense();
        // Strict comparison: at the exact ValidUntil instant the licence already counts as
        // invalid.
        return license != null && license.ValidUntil > DateTime.Now;
    }

    /// <summary>
    /// Überprüft, ob eine Evaluierungslizenz bereits verwendet wurde
    /// </summary>
    public bool HasEvaluationLicenseBeenUsed()
    {
        // Überprüfung beider Speicherorte
        if (DoLicenseFilesExist())
        {
            // File existence alone decides here, without decrypting anything.
            return true;
        }

        // Reached only when neither file was found; since the load requires both files, it can
        // only succeed if they appeared after the existence check.
        return GetEvaluationLicense() != null;
    }

    /// <summary>
    /// Überprüft, ob Lizenzdateien existieren
    /// </summary>
    private bool DoLicenseFilesExist()
    {
        try
        {
            bool roamingExists = File.Exists(_roamingFile);
            bool localExists = File.Exists(_localFile);
            
            _logger.LogDebug("License file existence check - RoamingFile: {RoamingExists}, LocalFile: {LocalExists}", 
                roamingExists, localExists);
            
            // One file on its own is enough to block a new evaluation.
            return roamingExists || localExists;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking license file existence");
            // On an I/O error this reports false, and HasEvaluationLicenseBeenUsed then falls back
            // to trying a full load.
            return false;
        }
    }

    /// <summary>
    /// Berechnet die verbleibenden Tage der Evaluierungslizenz
    /// </summary>
    public int GetRemainingDays()
    {
        var license = GetEvaluationLicense();
        if (license == null)
            return 0;

        // TimeSpan.Days truncates toward zero. For example, 9 days 23 hours left gives 9, under
        // one day gives 0, and an expired licence gives a negative value that the clamp turns into
        // 0.
        int days = (license.ValidUntil - DateTime.Now).Days;
        return Math.Max(0, days);
    }

    #region Speicherlogik

    /// <summary>
    /// Stellt sicher, dass die Speicherverzeichnisse existieren
    /// </summary>
    private void EnsureDirectoriesExist()
    {
        // Failures are only logged; the file writes in SaveLicenseSecurely then throw if a folder
        // is missing, and that exception reaches CreateEvaluationLicense.
        try
        {
            // Verzeichnisse erstellen
            Directory.CreateDirectory(_roamingPath);
            // CreateDirectory also creates the Ganztagsplaner parent and does nothing if the
            // folder already exists.
            Directory.CreateDirectory(_localPath);
            
            // Attribut ausgeblendet setzen (Windows-spezifisch)
            var roamingDir = new DirectoryInfo(_roamingPath);
            var localDir = new DirectoryInfo(_localPath);
            
            // Only the Hidden flag is added; other attributes on the folder are kept.
            if ((roamingDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                roamingDir.Attributes |= FileAttributes.Hidden;
            }
            
            if ((localDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                localDir.Attributes |= FileAttributes.Hidden;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating hidden directories");
        }
    }

    /// <summary>
    /// Speichern der Lizenz
    /// </summary>
    private void SaveLicenseSecurely(LicenceInformation license, string evaluationId)
    {
        // Nothing in this method is caught, so any exception propagates to
        // CreateEvaluationLicense's catch.
        EnsureDirectoriesExist();
        
        // CreationDate is read again here, so it is slightly later than the moment ValidUntil was
        // computed. ValidationHash starts blank and is filled afterwards; ComputeValidationHash
        // does not read it, so the order does not change the hash.
        var licenseData = new EvaluationLicenseData
        {
            CreationDate = DateTime.Now,
            ValidUntil = license.ValidUntil,
            LicenseOwner = license.LicenceOwner,
            Product = license.Product,
            Version = license.Version,
            EvaluationId = evaluationId,
            MachineFingerprint = GetMachineFingerprint(),
            ValidationHash = string.Empty
        };

        // Validierungshash erstellen
        licenseData.ValidationHash = ComputeValidationHash(licenseData);

        // Als JSON serialisieren
        var json = JsonSerializer.Serialize(licenseData);
        
        // Mit Verschlüsselung speichern
        var encryptedData = EncryptData(json);

        // Beide Dateien schreiben
        File.WriteAllBytes(_roamingFile, encryptedData);
        
        // Lokalen Backup-Schlüssel erstellen
        var localData = CreateLocalValidationData(licenseData);
        // The local backup repeats the creation ticks, expiry ticks and hash, so ValidateLocalData
        // can detect a roaming file that no longer matches it.
        File.WriteAllText(_localFile, localData);

        // Als versteckt markieren
        SetFileHidden(_roamingFile);
        // Hiding happens after both writes, and a hiding failure only logs a warning without
        // undoing the save.
        SetFileHidden(_localFile);

        _logger.LogDebug("Evaluation license saved securely in both locations");
    }

    /// <summary>
    /// Validierung und Ladung der Lizenz
    /// </summary>
    private LicenceInformation? LoadLicenseSecurely()
    {
        // Missing files, a failed decrypt, bad JSON and failed checks all end in null, so callers
        // see no difference between absence and rejection apart from the log.
        try
        {
            // Überprüfen, ob beide Dateien existieren
            if (!File.Exists(_roamingFile) || !File.Exists(_localFile))
            {
                // Both files are required; one file alone loads as no licence, although
                // HasEvaluationLicenseBeenUsed still counts it as used.
                return null; // Nicht verwendet
            }

            // Hauptlizenz lesen
            byte[] encryptedData = File.ReadAllBytes(_roamingFile);
            // Altered or truncated bytes typically fail the padding check and throw, which the
            // catch below turns into null.
            var decryptedData = DecryptData(encryptedData);
            var licenseData = JsonSerializer.Deserialize<EvaluationLicenseData>(decryptedData);

            // Zwischenüberprüfung mit lokalem Backup
            var localData = File.ReadAllText(_localFile);
            
            // Checks run in order: backup cross-check, then fingerprint, then hash. The first
            // failure returns null with its own warning.
            if (!ValidateLocalData(licenseData!, localData))
            {
                _logger.LogWarning("Evaluation license validation failed - tampering detected");
                return null; // Manipulation erkannt
            }

            // Maschinenspezifische Validierung
            if (licenseData!.MachineFingerprint != GetMachineFingerprint())
            {
                // The fingerprint is rebuilt from machine name, user name and OS version, so a
                // different user account or an OS version change makes the stored licence fail
                // here.
                _logger.LogWarning("Evaluation license machine fingerprint mismatch");
                return null; // Falsche Maschine
            }

            // Hash-Validierung
            var computedHash = ComputeValidationHash(licenseData);
            // Changing CreationDate, ValidUntil, fingerprint, product, version or ID without
            // recomputing the hash fails here; LicenseOwner is not part of the hash input.
            if (licenseData.ValidationHash != computedHash)
            {
                _logger.LogWarning("Evaluation license hash validation failed");
                return null; // Hash stimmt nicht überein
            }

            // Only the public fields are copied out, while creation date, ID, fingerprint and hash
            // stay internal.
            return new LicenceInformation
            {
                Product = licenseData.Product,
                LicenceOwner = licenseData.LicenseOwner,
                Version = licenseData.Version,
                ValidUntil = licenseData.ValidUntil
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading evaluation license");
            return null;
        }
    }

    /// <summary>
    /// Generiert einen eindeutigen Maschinen-Fingerabdruck
    /// </summary>
    private string GetMachineFingerprint()
    {
        // The pipe-joined values pass through ComputeHash, giving a 44-character Base64 string of
        // the 32-byte SHA-256 digest.
        try
        {
            // Mehrere Maschinen-Identifikatoren kombinieren
            string machineName = Environment.MachineName;
            string userName = Environment.UserName; 
            string osVersion = Environment.OSVersion.ToString();
            
            string fingerprint = $"{machineName}|{userName}|{osVersion}";
            return ComputeHash(fingerprint);
        }
        catch
        {
            // Fixed fallback value; if it is returned both at save and at load, the fingerprints
            // still compare equal.
            return "UNKNOWN_MACHINE";
        }
    }

    /// <summary>
    /// Berechnet Validierungshash für Manipulationsprüfung
    /// </summary>
    private string ComputeValidationHash(EvaluationLicenseData data)
    {
        // The round-trip "O" format includes full ticks and the DateTime kind, so the hash only
        // recomputes equal if both dates survive JSON serialization unchanged.
        string input = $"{data.CreationDate:O}|{data.ValidUntil:O}|{data.MachineFingerprint}|{data.Product}|{data.Version}|{data.EvaluationId}";
        return ComputeHash(input);
    }
    
    /// <summary>
    /// Generiert eine eindeutige, zufällige Evaluierungs-ID
    /// </summary>
    private string GenerateUniqueEvaluationId()
    {
        Random random = new Random();
        
        // Verwende Zeitstempel, Maschinenfingerabdruck und Zufallszahlen für die Eindeutigkeit
        long ticks = DateTime.Now.Ticks;
        string machineInfo = GetMachineFingerprint();
        
        // Initialisiere den Zufallszahlengenerator mit kombinierten Daten
        random = new Random((int)(ticks ^ machineInfo.GetHashCode()));
        
        // Erstelle eine 8-stellige alphanumerische ID
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // The 32-character alphabet excludes I, O, 0 and 1. Eight picks give 32^8 = 2^40 possible
        // IDs, and no uniqueness check is made against earlier IDs.
        char[] id = new char[8];
        
        for (int i = 0; i < 8; i++)
        {
            id[i] = chars[random.Next(chars.Length)];
        }
        
        return new string(id);
    }

    /// <summary>
    /// Berechnet SHA256-Hash
    /// </summary>
    private string ComputeHash(string input)
    {
        // The Base64 digest is the format used for both the machine fingerprint and the validation
        // hash.
        using var sha256 = SHA256.Create();
        byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
        return Convert.ToBase64String(hashBytes);
    }

    /// <summary>
    /// Verschlüsselt Daten mit AES
    /// </summary>
    private byte[] EncryptData(string data)
    {
        // Key and IV must stay byte-identical with DecryptData; changing either makes existing
        // roaming files undecryptable, so they load as no licence while still counting as used.
        byte[] key = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_0123456789ABCDEF"); // 32 bytes
        byte[] iv = Encoding.UTF8.GetBytes("InitVector123456");                   // 16 bytes

        // Aes.Create defaults to CBC with PKCS7 padding, so the output is the UTF-8 length rounded
        // up to the next multiple of 16; for example, 300 bytes of JSON become 304.
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        
        using var encryptor = aes.CreateEncryptor();
        byte[] dataBytes = Encoding.UTF8.GetBytes(data);
        return encryptor.TransformFinalBlock(dataBytes, 0, dataBytes.Length);
    }

    /// <summary>
    /// Entschlüsselt Daten mit AES
    /// </summary>
    private string DecryptData(byte[] encryptedData)
    {
        byte[] key = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_0123456789ABCDEF");
        byte[] iv = Encoding.UTF8.GetBytes("InitVector123456");

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        
        using var decryptor = aes.CreateDecryptor();
        // Throws if the padding is wrong or the length is not a multiple of 16;
        // LoadLicenseSecurely catches it.
        byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
        return Encoding.UTF8.GetString(decryptedBytes);
    }

    /// <summary>
    /// Erstellt lokale Validierungsdaten als Backup
    /// </summary>
    private string CreateLocalValidationData(EvaluationLicenseData data)
    {
        // Ticks are written as plain integers for exact comparison. The Base64 hash contains no
        // colon, so the three-part split in ValidateLocalData stays intact.
        string backup = $"{data.CreationDate.Ticks}:{data.ValidUntil.Ticks}:{data.ValidationHash}";
        
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(backup));
        string disguised = Convert.ToBase64String(Encoding.UTF8.GetBytes("SystemValidationData"));
        
        // Zusätzliche Ablenkungsdaten hinzufügen
        string dummyData1 = Convert.ToBase64String(Encoding.UTF8.GetBytes("ConfigurationCache"));
        
        // ValidateLocalData requires exactly three lines and decodes only the middle one; the
        // outer lines are constants it does not check.
        return $"{disguised}\n{encoded}\n{dummyData1}";
    }

    /// <summary>
    /// Validiert lokale Daten gegen Hauptlizenzdaten
    /// </summary>
    private bool ValidateLocalData(EvaluationLicenseData data, string localData)
    {
        try
        {
            var lines = localData.Split('\n');
            if (lines.Length != 3)
                return false;

            var decodedBackup = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
            var parts = decodedBackup.Split(':');
            
            if (parts.Length != 3)
                return false;
                
            // A non-numeric part makes long.Parse throw, which the catch below reports as a failed
            // validation.
            long creationTicks = long.Parse(parts[0]);
            long validUntilTicks = long.Parse(parts[1]);
            string storedHash = parts[2];

            // All three values must match exactly; Ticks compare the raw count and ignore DateTime
            // kind.
            return data.CreationDate.Ticks == creationTicks &&
                   data.ValidUntil.Ticks == validUntilTicks &&
                   data.ValidationHash == storedHash;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Setzt Datei als versteckt
    /// </summary>
    private void SetFileHidden(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // Errors only log a warning; a visible file still loads normally.
            if ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                fileInfo.Attributes |= FileAttributes.Hidden;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not set file hidden: {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Interne Datenstruktur für Evaluierungslizenz
    /// </summary>
    private class EvaluationLicenseData
    {
        /// <summary>
        /// Serialized by property name. If a property is renamed, old files deserialize it as
        /// default, which changes the hash input and fails validation.
        /// </summary>
        public DateTime CreationDate { get; set; }
        public DateTime ValidUntil { get; set; }
        public string LicenseOwner { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string EvaluationId { get; set; } // Eindeutige ID für diese Evaluierung
        /// <summary>
        /// Stored at creation and compared with a freshly computed fingerprint on every load.
        /// </summary>
        public string MachineFingerprint { get; set; }
        /// <summary>
        /// Covers every field except LicenseOwner and itself.
        /// </summary>
        public string ValidationHash { get; set; }
    }
    #endregion
}

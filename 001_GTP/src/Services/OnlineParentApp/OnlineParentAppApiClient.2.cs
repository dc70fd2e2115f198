using System.Text;
using GTP.Data;
using GTP.Data.Services;
using GTP.Entities;
using Microsoft.Extensions.Logging;

namespace GTP.Services.OnlineParentApp;

/// <summary>
/// DTO für Online-Eltern Angebote
/// </summary>
public class PublishedOfferingDto
{
    public int ExternalId { get; set; }
    public string? Acronym { get; set; }
    public string? Name { get; set; }
    public int DayOfWeek { get; set; }
    public int OfferingType { get; set; } // OfferingTypeOnlineParent Enum-Wert als int für JSON
    public bool FullDay { get; set; }
    public string? AdditionalInformation { get; set; }
    public string? Room { get; set; }
    public string? TeacherName { get; set; }
    
    /// <summary>
    /// Liste der SchoolClass-IDs die dieses Angebot belegen dürfen.
    /// Leer = jede Klasse, ausgefüllt = nur Kinder aus diesen Klassen.
    /// </summary>
    public List<int>? AllowedSchoolClassIds { get; set; }
}

/// <summary>
/// DTO für Schülercode-Synchronisation
/// </summary>
public class StudentCodeDto
{
    public string? Code { get; set; }
    public int ExternalStudentId { get; set; }
}

/// <summary>
/// Request DTO für Angebotsveröffentlichung
/// </summary>
public class PublishRequestDto
{
    public List<PublishedOfferingDto>? Offerings { get; set; }
    public List<StudentCodeDto>? StudentCodes { get; set; }
    
    /// <summary>
    /// Mapping von SchoolClass-ID zu Klassen-Name für die Online-App.
    /// </summary>
    public Dictionary<int, string>? SchoolClassNames { get; set; }
    
    // Lokalisierte Labels (vom UI in aktueller Sprache)
    public string? GroupUntil13Label { get; set; }
    public string? LunchLabel { get; set; }
    public string? LearnTimeLabel { get; set; }
    public string? AgLabel { get; set; }
}

/// <summary>
/// DTO für veröffentlichtes Angebot mit Statistik
/// </summary>
public class PublishedOfferingWithStatsDto
{
    public int ExternalId { get; set; }
    public string? Acronym { get; set; }
    public string? Name { get; set; }
    public int DayOfWeek { get; set; }
    public int OfferingType { get; set; }
    public bool FullDay { get; set; }
    public string? AdditionalInformation { get; set; }
    public string? Room { get; set; }
    public string? TeacherName { get; set; }
    public long SelectionsCount { get; set; }
    public List<int>? AllowedSchoolClassIds { get; set; }
}

/// <summary>
/// DTO für Eltern-Auswahl
/// </summary>
public class ParentSelectionDto
{
    public string? StudentCode { get; set; }
    public List<int>? SelectedOfferingIds { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Ergebnis einer Angebots-Publikation
/// </summary>
public class PublishOfferingsResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int Count { get; set; }
    public int StudentCodesCount { get; set; }
    
    /// <summary>
    /// Statistik der vergebenen IDs nach dem Merge.
    /// Zeigt wie viele Angebote hinzugefügt, aktualisiert, gelöscht wurden.
    /// </summary>
    public OfferingSyncStats? OfferingSyncStats { get; set; }
}

/// <summary>
/// Statistik über ID-Vergabe beim Offering-Merge
/// </summary>
public class OfferingSyncStats
{
    /// <summary>Anzahl der komplett neuen Angebote (neue IDs vergeben)</summary>
    public int Added { get; set; }
    
    /// <summary>Anzahl der aktualisierten bestehenden Angebote (ID beibehalten)</summary>
    public int Updated { get; set; }
    
    /// <summary>Anzahl der gelöschten nicht mehr vorhandenen Angebote</summary>
    public int Deleted { get; set; }
    
    /// <summary>Anzahl der unveränderten Angebote</summary>
    public int Unchanged { get; set; }
}

/// <summary>
/// Server-Statistiken
/// </summary>
public class ServerStatsDto
{
    public string? Tenant { get; set; }
    public long PublishedOfferings { get; set; }
    public long ParentSelections { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Ergebnis einer Konfigurations-Synchronisation
/// </summary>
public class ConfigurationSyncResult
{
    public bool Success { get; set; }
    public bool Updated { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Ergebnis des kompletten Angebots-Rückzugs
/// </summary>
public class RetractAllResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int DeletedOfferings { get; set; }
    public int DeletedSelections { get; set; }
    public int DeletedStudentCodes { get; set; }
}

/// <summary>
/// Service für QR-Code-Generierung
/// </summary>
public class QRCodeService
{
    private readonly ILogger<QRCodeService> _logger;

    public QRCodeService(ILogger<QRCodeService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Generiert einen QR-Code als Bitmap
    /// </summary>
    public System.Drawing.Bitmap GenerateQRCodeBitmap(string url, int pixelsPerModule = 20)
    {
        try
        {
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var qrCode = new QRCoder.QRCode(qrCodeData);
            
            return qrCode.GetGraphic(pixelsPerModule);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Generieren des QR-Codes");
            throw;
        }
    }

    /// <summary>
    /// Generiert einen QR-Code als PNG-Datei
    /// </summary>
    public string GenerateQRCodeFile(string url, string outputPath, int pixelsPerModule = 20)
    {
        try
        {
            using var bitmap = GenerateQRCodeBitmap(url, pixelsPerModule);
            bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            _logger.LogInformation("QR-Code gespeichert: {Path}", outputPath);
            return outputPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Speichern des QR-Codes");
            throw;
        }
    }

    /// <summary>
    /// Generiert einen QR-Code als Base64-String
    /// </summary>
    public string GenerateQRCodeBase64(string url, int pixelsPerModule = 20)
    {
        try
        {
            using var bitmap = GenerateQRCodeBitmap(url, pixelsPerModule);
            using var ms = new System.IO.MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Konvertieren des QR-Codes zu Base64");
            throw;
        }
    }
}

/// <summary>
/// Generator für Schülercodes für die Online-Eltern-App
/// </summary>
public static class StudentCodeGenerator
{
    private const string AllowedChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // Ohne 0, O, 1, I

    /// <summary>
    /// Generiert einen Schülercode im Format XXXXX-XXXXX-XXXXX-XXXXX
    /// </summary>
    public static string GenerateCode()
    {
        var parts = new string[4];
        for (int i = 0; i < 4; i++)
        {
            parts[i] = GenerateCodePart();
        }
        return string.Join("-", parts);
    }

    /// <summary>
    /// Generiert einen DETERMINISTISCHEN Schülercode im Format XXXXX-XXXXX-XXXXX-XXXXX
    /// Gleiche Eingaben (studentId + schoolIdentifier) ergeben IMMER den gleichen Code!
    /// </summary>
    public static string GenerateDeterministicCode(int studentId, string schoolIdentifier)
    {
        // Kombiniere alle Werte für einen eindeutigen, aber deterministischen Seed
        var input = $"{schoolIdentifier}-{studentId}";
        
        // SHA256 für gute Verteilung
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
        
        // Nutze die Hash-Bytes als Seed für 4 Code-Teile
        var parts = new string[4];
        for (int i = 0; i < 4; i++)
        {
            var sb = new System.Text.StringBuilder();
            for (int j = 0; j < 5; j++)
            {
                // Extrahiere 5 Zeichen pro Teil aus dem Hash
                int byteIndex = (i * 5 + j) % hash.Length;
                int charIndex = hash[byteIndex] % AllowedChars.Length;
                sb.Append(AllowedChars[charIndex]);
            }
            parts[i] = sb.ToString();
        }
        
        return string.Join("-", parts);
    }

    /// <summary>
    /// Validiert ob ein gegebener String ein gültiger Schülercode ist
    /// </summary>
    public static bool IsValidCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return false;

        // Entferne Leerzeichen
        code = code.Replace(" ", "").ToUpper();

        if (code.Length != 23)
            return false;

        // Prüfe Format
        var parts = code.Split('-');
        if (parts.Length != 4)
            return false;

        foreach (var part in parts)
        {
            if (part.Length != 5)
                return false;
            if (!part.All(c => AllowedChars.Contains(c)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Normalisiert einen Schülercode (entfernt Leerzeichen, uppercase)
    /// </summary>
    public static string NormalizeCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return string.Empty;

        return code.Replace(" ", "").ToUpper();
    }

    /// <summary>
    /// Generiert einen einzelnen Code-Teil aus 5 zufälligen Zeichen
    /// </summary>
    private static string GenerateCodePart()
    {
        var sb = new System.Text.StringBuilder(5);
        for (int i = 0; i < 5; i++)
        {
            int index = System.Security.Cryptography.RandomNumberGenerator.GetInt32(AllowedChars.Length);
            sb.Append(AllowedChars[index]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Generiert einen Code mit Checksumme (letzter Teil enthält Prüfziffern)
    /// </summary>
    public static string GenerateCodeWithChecksum()
    {
        var parts = new string[3];
        for (int i = 0; i < 3; i++)
        {
            parts[i] = GenerateCodePart();
        }

        // Erstelle Checksumme aus den ersten 3 Teilen
        var combined = string.Join("", parts);
        var checksum = CalculateChecksum(combined);
        
        return $"{parts[0]}-{parts[1]}-{parts[2]}-{checksum}";
    }

    /// <summary>
    /// Validiert einen Code mit Checksumme
    /// </summary>
    public static bool ValidateCodeWithChecksum(string code)
    {
        if (!IsValidCode(code))
            return false;

        var parts = NormalizeCode(code).Split('-');
        var firstThree = string.Join("", parts.Take(3));
        var expectedChecksum = CalculateChecksum(firstThree);

        return parts[3] == expectedChecksum;
    }

    /// <summary>
    /// Berechnet eine einfache Checksumme
    /// </summary>
    private static string CalculateChecksum(string data)
    {
        // Einfacher MD5-Hash, gekürzt auf 5 Zeichen
        using var md5 = System.Security.Cryptography.MD5.Create();
        var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
        var sb = new System.Text.StringBuilder(5);
        for (int i = 0; i < 5; i++)
        {
            var index = hash[i] % AllowedChars.Length;
            sb.Append(AllowedChars[index]);
        }
        return sb.ToString();
    }
}

/// <summary>
/// Service zur Verwaltung von Schülercodes für die Online-Eltern-App
/// </summary>
public class StudentCodeManagementService
{
    private readonly ILogger<StudentCodeManagementService> _logger;
    private readonly GTP.Config.IConfigurationService _configurationService;

    public StudentCodeManagementService(
        ILogger<StudentCodeManagementService> logger,
        GTP.Config.IConfigurationService configurationService)
    {
        _logger = logger;
        _configurationService = configurationService;
    }

    /// <summary>
    /// Stellt sicher dass alle Kinder einen eindeutigen Code haben
    /// Verwendet sichere Zufallscodes, die nicht aus studentId + Schulkennung berechnet werden können.
    /// </summary>
    /// <returns>Tuple mit (Anzahl generierte Codes, liste aller Kinder)</returns>
    public async Task<(int GeneratedCount, List<GTP.Entities.Student> AllStudents)> EnsureAllStudentsHaveCodesAsync(
        IDataService dataService)
    {
        var allStudents = (await dataService.GetAllStudentsAsync()).ToList();
        var studentsWithoutCode = allStudents.Where(s => string.IsNullOrEmpty(s.OnlineRegistrationCode)).ToList();

        if (studentsWithoutCode.Any())
        {
            _logger.LogInformation("Generiere sichere Codes für {Count} Kinder ohne Code", studentsWithoutCode.Count);
            
            foreach (var student in studentsWithoutCode)
            {
                // Sicherer Zufallscode, nicht aus ID + Schulkennung berechenbar
                student.OnlineRegistrationCode = StudentCodeGenerator.GenerateCode();
                await dataService.UpdateStudentAsync(student);
            }

            _logger.LogInformation("{Count} sichere Codes generiert", studentsWithoutCode.Count);
            return (studentsWithoutCode.Count, allStudents);
        }

        return (0, allStudents);
    }

    /// <summary>
    /// Lädt die Liste der Kinder die noch nicht online sind (kein registrierter Code)
    /// </summary>
    public async Task<List<GTP.Entities.Student>> GetStudentsNotOnlineAsync(
        IDataService dataService,
        OnlineParentAppApiClient apiClient)
    {
        // Zuerst alle Kinder ohne Code bekommen einen generieren
        var (generated, allStudents) = await EnsureAllStudentsHaveCodesAsync(dataService);

        // Hole registrierte Codes vom Server
        var registeredCodes = await apiClient.GetRegisteredCodesAsync();
        var registeredCodesSet = new HashSet<string>(
            registeredCodes.Select(c => c.ToUpper()),
            StringComparer.OrdinalIgnoreCase);

        // Finde Kinder deren Code nicht in registeredCodes enthalten ist
        var studentsNotOnline = allStudents
            .Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode) && 
                       !registeredCodesSet.Contains(s.OnlineRegistrationCode.ToUpper()))
            .ToList();

        _logger.LogInformation(
            "Codes: {Generated} neu generiert, {Total} total, {Online} bereits online, {NotOnline} noch nicht online",
            generated, allStudents.Count, registeredCodes.Count, studentsNotOnline.Count);

        return studentsNotOnline;
    }
}

using GTP.Entities;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GTP.Services.OnlineParentApp;

/// <summary>
/// Hilfsklasse zur Generierung eindeutiger Student-Codes für die Online-Anmeldung
/// </summary>
public static class StudentCodeGenerator
{
    /// <summary>
    /// Zeichensatz für Code-Generierung (ohne ambige Zeichen wie 0/O, 1/I/l)
    /// </summary>
    private const string AllowedChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    
    /// <summary>
    /// Altpfad aus früherer Träger-übergreifender MVP-Version.
    /// Online-Codes werden mit GenerateUniqueCode erzeugt.
    /// </summary>
    [Obsolete("Online-Anmelde-Codes werden mit GenerateUniqueCode als sichere, eindeutige Zufallscodes erzeugt.", true)]
    public static string GenerateCode()
    {
        // Obsolete with error set to true, so any call to this method fails to compile. Its body
        // matches GenerateSecureRandomCode, but without a collision check.
        var parts = new string[4];
        
        for (int i = 0; i < 4; i++)
        {
            parts[i] = GenerateCodePart();
        }
        
        return string.Join("-", parts);
    }
    
    /// <summary>
    /// Generiert einen deterministischen, aber nicht aus dem echten Studentenamen ableitbaren Code.
    /// Der Code ist lizenznehmerbasiert und bleibt über Export-/Installationswechsel stabil.
    /// </summary>
    public static string GenerateDeterministicCode(int studentId, string schoolIdentifier)
    {
        // For school identifier "ABC" and student 42 the hashed text is "ABC-42". The same pair
        // always yields the same code, and changing the identifier changes every student's code.
        string source = $"{schoolIdentifier}-{studentId}";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        string[] parts = new string[4];

        for (int p = 0; p < 4; p++)
        {
            var sb = new StringBuilder(5);
            for (int i = 0; i < 5; i++)
            {
                // The index only runs from 0 to 19 while SHA-256 gives 32 bytes, so the modulo
                // never wraps and the last 12 bytes go unused.
                int index = (p * 5 + i) % hash.Length;
                // The alphabet has 32 characters and 256 is a multiple of 32, so every character
                // is reached by exactly 8 byte values and the mapping has no bias. For example,
                // byte 33 gives index 1, which is 'B'.
                int charIndex = hash[index] % AllowedChars.Length;
                sb.Append(AllowedChars[charIndex]);
            }
            parts[p] = sb.ToString();
        }

        return string.Join("-", parts);
    }
    
    /// <summary>
    /// Weist einem Schüler deterministisch einen Online-Anmeldecode zu, sofern noch keiner vorhanden ist.
    /// </summary>
    public static string EnsureDeterministicCode(Student student, string schoolIdentifier)
    {
        // Both Ensure methods reject a null student but accept any school identifier.
        if (student == null) throw new ArgumentNullException(nameof(student));

        // An existing code is kept and only normalised, so student ids stay with the codes they
        // already have. A re-run never replaces a stored code.
        if (!string.IsNullOrWhiteSpace(student.OnlineRegistrationCode))
        {
            student.OnlineRegistrationCode = NormalizeCode(student.OnlineRegistrationCode);
            return student.OnlineRegistrationCode;
        }

        // A null school identifier falls back to "GTP", so a null and an explicit "GTP" produce
        // the same codes.
        student.OnlineRegistrationCode = GenerateDeterministicCode(student.Id, schoolIdentifier ?? "GTP");
        return student.OnlineRegistrationCode;
    }

    /// <summary>
    /// Erzeugt einen nicht-deterministischen Online-Anmeldecode mit kryptografisch sicherem Zufall.
    /// Dieser kann nicht rückwärts aus Student-ID und Lizenznehmer berechnet werden.
    /// Die Eindeutigkeit wird mit
    /// <see cref="GenerateUniqueCode(Func{string,bool},int)"/> sichergestellt.
    /// </summary>
    public static string GenerateSecureRandomCode()
    {
        var parts = new string[4];
        for (int p = 0; p < 4; p++)
        {
            var sb = new StringBuilder(5);
            for (int i = 0; i < 5; i++)
            {
                // Each of the 20 positions is drawn on its own from 32 symbols, which gives 32^20,
                // or 2^100, possible codes.
                sb.Append(AllowedChars[RandomNumberGenerator.GetInt32(AllowedChars.Length)]);
            }
            parts[p] = sb.ToString();
        }
        return string.Join("-", parts);
    }

    /// <summary>
    /// Erzeugt einen sicheren Zufallscode und prüft ihn per Callback auf Kollision.
    /// </summary>
    public static string GenerateUniqueCode(Func<string, bool> isTaken, int maxAttempts = 10_000)
    {
        // The uniqueness of the result rests entirely on this callback. The method itself keeps no
        // record of the codes it has issued.
        ArgumentNullException.ThrowIfNull(isTaken);

        // With a maxAttempts of zero or less the loop never runs and the method throws at once.
        for (int i = 0; i < maxAttempts; i++)
        {
            string candidate = GenerateSecureRandomCode();
            if (!isTaken(candidate))
            {
                return candidate;
            }
        }

        // Reaching this line means every one of maxAttempts candidates was reported as taken.
        throw new InvalidOperationException("Es konnte kein eindeutiger Online-Code erzeugt werden (zu viele Kollisionen).");
    }

    /// <summary>
    /// Weist einem Schüler einen eindeutigen Zufallscode zu, sofern noch keiner vorhanden ist.
    /// </summary>
    public static string EnsureUniqueCode(Student student, Func<string, bool> isTaken)
    {
        if (student == null) throw new ArgumentNullException(nameof(student));

        if (!string.IsNullOrWhiteSpace(student.OnlineRegistrationCode))
        {
            student.OnlineRegistrationCode = NormalizeCode(student.OnlineRegistrationCode);
            return student.OnlineRegistrationCode;
        }

        // Unlike EnsureDeterministicCode, the new code depends on nothing about the student, so it
        // cannot be recomputed later and has to be stored.
        student.OnlineRegistrationCode = GenerateUniqueCode(isTaken);
        return student.OnlineRegistrationCode;
    }
    
    /// <summary>
    /// Validiert einen Student-Code
    /// </summary>
    /// <param name="code">Zu validierender Code</param>
    /// <returns>True wenn Code gültig</returns>
    public static bool IsValidCode(string code)
    {
        // Null, empty and whitespace-only input is rejected before any string work is done.
        if (string.IsNullOrWhiteSpace(code))
            return false;
        
        // Entferne Leerzeichen
        code = code.Replace(" ", "").ToUpper();
        
        // Format: XXXXX-XXXXX-XXXXX-XXXXX (4 Gruppen mit je 5 Zeichen)
        if (code.Length != 23) // 20 Zeichen + 3 Bindestriche
            return false;
        
        // Because the length is already fixed at 23, four parts of five characters each can only
        // mean exactly three dashes in the right places.
        var parts = code.Split('-');
        if (parts.Length != 4)
            return false;
        
        // Jeder Part muss 5 Zeichen haben
        foreach (var part in parts)
        {
            if (part.Length != 5)
                return false;
            
            // Alle Zeichen müssen im erlaubten Zeichensatz sein
            if (!part.All(c => AllowedChars.Contains(c)))
                return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Normalisiert einen Code (entfernt Leerzeichen, konvertiert zu Großbuchstaben)
    /// </summary>
    /// <param name="code">Code zum Normalisieren</param>
    /// <returns>Normalisierter Code</returns>
    public static string NormalizeCode(string code)
    {
        // Null or blank input becomes an empty string rather than an exception.
        if (string.IsNullOrWhiteSpace(code))
            return string.Empty;
        
        // Only space characters are removed. Tabs, dashes and other characters stay, so
        // IsValidCode still decides whether the result is well formed.
        return code.Replace(" ", "").ToUpperInvariant();
    }
    
    /// <summary>
    /// Generiert einen Code-Part (5 Zeichen)
    /// </summary>
    private static string GenerateCodePart()
    {
        // Used only by the two obsolete generators. It draws five symbols from the cryptographic
        // random source.
        var chars = new StringBuilder(5);
        
        for (int i = 0; i < 5; i++)
        {
            int index = RandomNumberGenerator.GetInt32(AllowedChars.Length);
            chars.Append(AllowedChars[index]);
        }
        
        return chars.ToString();
    }
    
    /// <summary>
    /// Generiert einen Code mit Prüfsumme im letzten Block
    /// </summary>
    /// <returns>Code mit Prüfsumme</returns>
    [Obsolete("Online-Anmelde-Codes werden mit GenerateUniqueCode als sichere, eindeutige Zufallscodes erzeugt.", true)]
    public static string GenerateCodeWithChecksum()
    {
        // Obsolete with error set to true, so this method cannot be called either. It builds three
        // random groups and appends a checksum group.
        var parts = new string[3];
        
        for (int i = 0; i < 3; i++)
        {
            parts[i] = GenerateCodePart();
        }
        
        // Prüfsumme: MD5-Hash der Codes, erste 5 Zeichen nehmen
        string checksum = CalculateChecksum(string.Join("", parts));
        
        // The fourth group depends only on the first three, which is what ValidateCodeWithChecksum
        // recomputes.
        return $"{parts[0]}-{parts[1]}-{parts[2]}-{checksum}";
    }
    
    /// <summary>
    /// Validiert einen Code mit gültiger Prüfsumme
    /// </summary>
    public static bool ValidateCodeWithChecksum(string code)
    {
        if (!IsValidCode(code))
            return false;
        
        // The checksum input is the first three groups joined without dashes; for AAAAA, BBBBB and
        // CCCCC the input is "AAAAABBBBBCCCCC".
        var parts = NormalizeCode(code).Split('-');
        string expectedChecksum = CalculateChecksum(string.Join("", parts.Take(3)));
        
        // The comparison is ordinal and case-sensitive against the fourth group.
        return parts[3] == expectedChecksum;
    }
    
    /// <summary>
    /// Kalkuliert einen Checksum für Code-Validierung
    /// </summary>
    private static string CalculateChecksum(string data)
    {
        // Only the first 5 of MD5's 16 bytes are used. Each is mapped into the 32-symbol alphabet
        // by modulo, just as in the deterministic code.
        using var md5 = MD5.Create();
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
        
        // Konvertiere zu unseren AllowedChars
        var checksum = new StringBuilder(5);
        for (int i = 0; i < 5; i++)
        {
            int index = hash[i] % AllowedChars.Length;
            checksum.Append(AllowedChars[index]);
        }
        
        return checksum.ToString();
    }
}

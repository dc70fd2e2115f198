/*
 * Turns a URL into a QR code and returns it in one of three forms: a Bitmap, a PNG file on disk,
 * or a Base64 string of the PNG bytes. The file and Base64 methods both build on
 * GenerateQRCodeBitmap. Every method logs an error and rethrows it, so a failure inside
 * GenerateQRCodeBitmap produces two log entries when it is reached through the other two methods.
 */
using Microsoft.Extensions.Logging;
using QRCoder;
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace GTP.Services.OnlineParentApp;

/// <summary>
/// Service für die Erstellung von QR-Codes
/// </summary>
public class QRCodeService
{
    /// <summary>
    /// The logger is the only state the service keeps, so one instance can serve any number of
    /// calls.
    /// </summary>
    private readonly ILogger<QRCodeService> _logger;
    
    public QRCodeService(ILogger<QRCodeService> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Generiert einen QR-Code für eine URL
    /// </summary>
    /// <param name="url">URL, die im QR-Code kodiert werden soll</param>
    /// <param name="pixelsPerModule">Größe der QR-Code-Module in Pixeln (Standard: 20)</param>
    /// <returns>Bitmap des QR-Codes</returns>
    public Bitmap GenerateQRCodeBitmap(string url, int pixelsPerModule = 20)
    {
        try
        {
            // The generator and the QRCode wrapper are disposed at the end of the try block. The
            // returned Bitmap is not, so the caller owns it.
            using var qrGenerator = new QRCodeGenerator();
            // ECC level Q lets a code be read with roughly a quarter of it damaged, at the cost of
            // a larger module grid than levels L or M.
            using var qrCode = new QRCode(qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q));
            // The image side grows linearly with pixelsPerModule: a 25-module grid at the default
            // of 20 gives 500 pixels before any quiet zone is added.
            return qrCode.GetGraphic(pixelsPerModule);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Generieren des QR-Codes");
            // A bare throw keeps the original stack trace after the error has been logged.
            throw;
        }
    }
    
    /// <summary>
    /// Generiert einen QR-Code und speichert ihn als PNG-Datei
    /// </summary>
    /// <param name="url">URL, die im QR-Code kodiert werden soll</param>
    /// <param name="outputPath">Pfad zur Ausgabedatei</param>
    /// <param name="pixelsPerModule">Größe der QR-Code-Module in Pixeln (Standard: 20)</param>
    /// <returns>Pfad zur gespeicherten Datei</returns>
    public string GenerateQRCodeFile(string url, string outputPath, int pixelsPerModule = 20)
    {
        try
        {
            using var bitmap = GenerateQRCodeBitmap(url, pixelsPerModule);
            // An existing file at outputPath is overwritten, and any missing directory or I/O
            // error ends up in the catch below.
            bitmap.Save(outputPath, ImageFormat.Png);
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
    /// Generiert einen QR-Code als Base64-String (für E-Mail-Einbettung)
    /// </summary>
    /// <param name="url">URL, die im QR-Code kodiert werden soll</param>
    /// <param name="pixelsPerModule">Größe der QR-Code-Module in Pixeln (Standard: 20)</param>
    /// <returns>Base64-kodierter QR-Code</returns>
    public string GenerateQRCodeBase64(string url, int pixelsPerModule = 20)
    {
        try
        {
            using var bitmap = GenerateQRCodeBitmap(url, pixelsPerModule);
            using var ms = new MemoryStream();
            // The PNG goes through a MemoryStream, so no temporary file is written. ToArray copies
            // out exactly the bytes that were written.
            bitmap.Save(ms, ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Konvertieren des QR-Codes zu Base64");
            throw;
        }
    }
}

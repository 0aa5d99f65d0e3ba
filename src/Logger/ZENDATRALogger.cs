using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;

/// <summary>
/// The plug-in's debug log: one plain text file under App_Data that is appended to, read and cleared.
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    protected readonly string _filePath;

    public ZENDATRALogger(IHostEnvironment hostEnvironment)
    {
        _filePath = Path.Combine(hostEnvironment.ContentRootPath, "App_Data", GetFileName());
    }

    public string GetFileName() => $"{WooCommerceMigrationDefaults.SystemName}.log";

    public async Task LogMessageAsync(string message)
    {
        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.AppendAllTextAsync(_filePath, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <returns>The error text, or null when the file is cleared</returns>
    public async Task<string> ClearLogFileAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return exception.Message;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <returns>The file's bytes (null when there is no file) and the error text of a failed read</returns>
    public async Task<(byte[] result, string error)> ReadAllBytesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            return File.Exists(_filePath) ? (await File.ReadAllBytesAsync(_filePath), null) : (null, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (null, exception.Message);
        }
        finally
        {
            _fileLock.Release();
        }
    }
}

/// <summary>
/// The REST client's name for the same log.
/// </summary>
public class FNSLogger(IHostEnvironment hostEnvironment) : ZENDATRALogger(hostEnvironment);

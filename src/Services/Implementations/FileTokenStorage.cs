/*
 * Persists one AuthTokens object as camel-cased, indented JSON in a single file at the configured
 * path, encrypting the whole text when EncryptTokens is set. Every public read, write and delete
 * goes through one SemaphoreSlim, so only one file operation of this instance runs at a time. The
 * convenience getters and the validity check all go through GetTokensAsync, and UpdateTokensAsync
 * simply calls SaveTokensAsync. The private helpers retry a sharing or lock violation with growing
 * delays. A file that cannot be parsed, or cannot be decrypted, is deleted and read as holding no
 * tokens.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Auth;
using AuthClient.TokenManagement;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// File-based implementation of token storage.
/// Stores authentication tokens in a JSON file on disk, optionally encrypted.
/// </summary>
public class FileTokenStorage : ITokenStorage
{
    private readonly TokenStorageOptions _options;
    private readonly ILogger<FileTokenStorage> _logger;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// An initial and maximum count of 1 makes this a lock that can be held across await. A method
    /// holding it must not call another method that takes it, which is why UpdateTokensAsync and
    /// the getters delegate without holding it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="FileTokenStorage"/> class
    /// </summary>
    /// <param name="options">Token storage configuration options</param>
    /// <param name="logger">Logger instance for logging</param>
    public FileTokenStorage(
        IOptions<TokenStorageOptions> options,
        ILogger<FileTokenStorage> logger)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // If validation throws, construction stops before any directory is created.
        _options.Validate();

        // The writer and the reader share these settings, so a saved file always round-trips with
        // the same naming policy.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        // Ensure directory exists
        var directory = Path.GetDirectoryName(_options.FilePath);
        // A bare file name yields an empty directory (the working directory), so nothing is
        // created. A creation failure is logged and rethrown, so no instance is built.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            try
            {
                Directory.CreateDirectory(directory);
                _logger.LogInformation("Created directory for token storage: {Directory}", directory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create directory for token storage: {Directory}", directory);
                throw;
            }
        }
    }

    /// <inheritdoc />
    public async Task SaveTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
    {
        if (tokens == null)
        {
            throw new ArgumentNullException(nameof(tokens));
        }

        // The semaphore is acquired outside the try. A cancellation while waiting then throws
        // without reaching the finally, which would otherwise release a slot that was never taken.
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await WriteTokensToFileAsync(tokens, cancellationToken);
            _logger.LogInformation("Tokens saved successfully for user {UserId}", tokens.UserId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save tokens to file");
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<AuthTokens?> GetTokensAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // The read helper already returns null for a missing file. This FileNotFoundException
            // branch covers the file vanishing between that existence check and the actual read.
            return await ReadTokensFromFileAsync(cancellationToken);
        }
        catch (FileNotFoundException)
        {
            _logger.LogDebug("Token file not found at {FilePath}", _options.FilePath);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read tokens from file");
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task UpdateTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
    {
        if (tokens == null)
        {
            throw new ArgumentNullException(nameof(tokens));
        }

        // For file storage, update is the same as save
        await SaveTokensAsync(tokens, cancellationToken);
    }

    /// <inheritdoc />
    public async Task ClearTokensAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // With no file present, clearing does nothing and logs nothing.
            if (File.Exists(_options.FilePath))
            {
                await DeleteFileWithRetryAsync(_options.FilePath, cancellationToken);
                _logger.LogInformation("Tokens cleared successfully");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear tokens");
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<bool> HasValidTokensAsync(CancellationToken cancellationToken = default)
    {
        var tokens = await GetTokensAsync(cancellationToken);
        // Only expiry is checked here, so blank token strings still count as valid.
        return tokens != null && !tokens.IsExpired;
    }

    /// <inheritdoc />
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var tokens = await GetTokensAsync(cancellationToken);
        return tokens?.AccessToken;
    }

    /// <inheritdoc />
    public async Task<string?> GetRefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        var tokens = await GetTokensAsync(cancellationToken);
        return tokens?.RefreshToken;
    }

    private async Task WriteTokensToFileAsync(AuthTokens tokens, CancellationToken cancellationToken)
    {
        const int maxRetries = 3;
        var attempt = 0;

        // Attempts are numbered 0, 1 and 2. A locked file waits 100 ms after attempt 0 and 200 ms
        // after attempt 1. On attempt 2 the filter no longer matches, so the IOException
        // propagates to SaveTokensAsync.
        while (attempt < maxRetries)
        {
            try
            {
                // Serialisation and encryption are redone on each attempt, so every retry writes
                // freshly produced content.
                var jsonContent = JsonSerializer.Serialize(tokens, _jsonOptions);
                var contentToWrite = _options.EncryptTokens
                    ? CryptographyHelper.Encrypt(jsonContent, _options.EncryptionKey!)
                    : jsonContent;

                // The temporary file sits beside the target, so the move stays on the same volume.
                // A leftover .tmp from an earlier failure is overwritten by the next write.
                var tempFile = _options.FilePath + ".tmp";
                await File.WriteAllTextAsync(tempFile, contentToWrite, cancellationToken);

                // Move temp file to actual location (atomic operation)
                File.Move(tempFile, _options.FilePath, overwrite: true);
                return;
            }
            catch (IOException ioEx) when (IsFileLocked(ioEx) && attempt < maxRetries - 1)
            {
                _logger.LogWarning("File is locked, retrying in {Delay}ms (attempt {Attempt}/{MaxRetries})",
                    100 * (attempt + 1), attempt + 1, maxRetries);
                await Task.Delay(100 * (attempt + 1), cancellationToken);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denial is not retried; it is rethrown as an InvalidOperationException
                // that carries the path.
                _logger.LogError(ex, "Access denied to file {FilePath}", _options.FilePath);
                throw new InvalidOperationException($"Access denied to token storage file: {_options.FilePath}", ex);
            }

            attempt++;
        }

        throw new InvalidOperationException($"Failed to write tokens to file after {maxRetries} attempts");
    }

    private async Task<AuthTokens?> ReadTokensFromFileAsync(CancellationToken cancellationToken)
    {
        // A missing file means nothing was saved yet, so null is returned without logging.
        if (!File.Exists(_options.FilePath))
        {
            return null;
        }

        const int maxRetries = 3;
        var attempt = 0;

        while (attempt < maxRetries)
        {
            try
            {
                var content = await File.ReadAllTextAsync(_options.FilePath, cancellationToken);
                
                // An empty or whitespace-only file counts as no tokens and, unlike malformed JSON,
                // is left on disk.
                if (string.IsNullOrWhiteSpace(content))
                {
                    return null;
                }

                var jsonContent = _options.EncryptTokens
                    ? CryptographyHelper.Decrypt(content, _options.EncryptionKey!)
                    : content;

                // A file holding the JSON literal null deserializes to null, which callers see as
                // no tokens.
                return JsonSerializer.Deserialize<AuthTokens>(jsonContent, _jsonOptions);
            }
            catch (IOException ioEx) when (IsFileLocked(ioEx) && attempt < maxRetries - 1)
            {
                _logger.LogWarning("File is locked, retrying in {Delay}ms (attempt {Attempt}/{MaxRetries})",
                    100 * (attempt + 1), attempt + 1, maxRetries);
                await Task.Delay(100 * (attempt + 1), cancellationToken);
            }
            catch (JsonException ex)
            {
                // Malformed JSON is treated as corrupt and deleted, so later reads return null
                // until the next save writes a new file. Because the delete runs while
                // GetTokensAsync holds the semaphore, it cannot race a save from this instance.
                _logger.LogError(ex, "Invalid JSON in token file");
                await DeleteFileWithRetryAsync(_options.FilePath, cancellationToken);
                return null;
            }
            catch (FormatException ex) when (_options.EncryptTokens)
            {
                // A FormatException is caught only while encryption is on; with encryption off it
                // propagates.
                _logger.LogError(ex, "Failed to decrypt token file - invalid format");
                await DeleteFileWithRetryAsync(_options.FilePath, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError(ex, "Access denied to file {FilePath}", _options.FilePath);
                throw new InvalidOperationException($"Access denied to token storage file: {_options.FilePath}", ex);
            }

            attempt++;
        }

        throw new InvalidOperationException($"Failed to read tokens from file after {maxRetries} attempts");
    }

    private async Task DeleteFileWithRetryAsync(string filePath, CancellationToken cancellationToken)
    {
        const int maxRetries = 3;
        var attempt = 0;

        while (attempt < maxRetries)
        {
            try
            {
                // File.Delete does not throw for a file that is already gone. Non-lock
                // IOExceptions, and a lock on the third attempt, propagate to the caller.
                File.Delete(filePath);
                return;
            }
            catch (IOException ioEx) when (IsFileLocked(ioEx) && attempt < maxRetries - 1)
            {
                await Task.Delay(100 * (attempt + 1), cancellationToken);
            }

            attempt++;
        }

        _logger.LogWarning("Failed to delete file {FilePath} after {MaxRetries} attempts", filePath, maxRetries);
    }

    /// <summary>
    /// The Win32 error sits in the low 16 bits of HResult. For example, a sharing violation arrives
    /// as 0x80070020, and 0x80070020 &amp; 0xFFFF = 0x20 = 32.
    /// </summary>
    private static bool IsFileLocked(IOException exception)
    {
        // ERROR_SHARING_VIOLATION (32) or ERROR_LOCK_VIOLATION (33) on Windows
        var errorCode = exception.HResult & 0xFFFF;
        return errorCode == 32 || errorCode == 33;
    }
}

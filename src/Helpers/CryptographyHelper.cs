using System;
using System.Security.Cryptography;
using System.Text;

namespace AuthClient.Helpers;

/// <summary>
/// Помощник для криптографических операций
/// </summary>
public static class CryptographyHelper
{
    /// <summary>
    /// KeySize and BlockSize are in bits. DeriveKey returns 32 bytes, which matches KeySize 256, so
    /// changing one means changing the other.
    /// </summary>
    private const int KeySize = 256;
    private const int BlockSize = 128;
    /// <summary>
    /// Decrypt must use the same PBKDF2 iteration count as Encrypt. Changing it makes every stored
    /// ciphertext undecryptable.
    /// </summary>
    private const int Iterations = 10000;

    /// <summary>
    /// Зашифровать строку с паролем
    /// </summary>
    /// <param name="plainText">Текст для шифрования</param>
    /// <param name="password">Пароль</param>
    /// <returns>Зашифрованный текст в формате Base64</returns>
    public static string Encrypt(string plainText, string password)
    {
        // Empty strings are rejected along with null, and both are reported as
        // ArgumentNullException.
        if (string.IsNullOrEmpty(plainText))
            throw new ArgumentNullException(nameof(plainText));
        if (string.IsNullOrEmpty(password))
            throw new ArgumentNullException(nameof(password));

        // Генерируем соль и IV
        var salt = GenerateSalt();
        // Salt and IV are fresh random values on each call, so encrypting the same text twice
        // gives different output.
        var iv = GenerateIV();

        // Создаём Aes шифровальщик
        using var aes = Aes.Create();
        aes.KeySize = KeySize;
        aes.BlockSize = BlockSize;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        // Создаём ключ
        aes.Key = DeriveKey(password, salt);
        aes.IV = iv;

        // Шифруем
        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // Объединяем salt, iv и зашифрованные данные
        var result = new byte[salt.Length + iv.Length + cipherBytes.Length];
        Array.Copy(salt, 0, result, 0, salt.Length);
        Array.Copy(iv, 0, result, salt.Length, iv.Length);
        Array.Copy(cipherBytes, 0, result, salt.Length + iv.Length, cipherBytes.Length);

        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// Расшифровать строку с паролем
    /// </summary>
    /// <param name="cipherText">Зашифрованный текст в формате Base64</param>
    /// <param name="password">Пароль</param>
    /// <returns>Расшифрованный текст</returns>
    public static string Decrypt(string cipherText, string password)
    {
        if (string.IsNullOrEmpty(cipherText))
            throw new ArgumentNullException(nameof(cipherText));
        if (string.IsNullOrEmpty(password))
            throw new ArgumentNullException(nameof(password));

        // Input that is not valid Base64 throws FormatException here.
        var fullCipherTextBytes = Convert.FromBase64String(cipherText);

        // Anything shorter than salt plus IV cannot be split into its parts.
        if (fullCipherTextBytes.Length < 32) // salt (16) + iv (16)
            throw new ArgumentException("Invalid cipher text");

        // Извлекаем salt, iv и зашифрованные данные
        var salt = new byte[16];
        var iv = new byte[16];
        var cipherBytes = new byte[fullCipherTextBytes.Length - 32];

        Array.Copy(fullCipherTextBytes, 0, salt, 0, 16);
        Array.Copy(fullCipherTextBytes, 16, iv, 0, 16);
        Array.Copy(fullCipherTextBytes, 32, cipherBytes, 0, cipherBytes.Length);

        // Создаём Aes шифровальщик
        using var aes = Aes.Create();
        aes.KeySize = KeySize;
        aes.BlockSize = BlockSize;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        // Создаём ключ
        aes.Key = DeriveKey(password, salt);
        aes.IV = iv;

        // Расшифровываем
        using var decryptor = aes.CreateDecryptor();
        // A wrong password or altered data usually fails padding removal with
        // CryptographicException. This is not certain, and such input can also produce unreadable
        // text.
        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Сгенерировать хеш SHA256 для строки
    /// </summary>
    public static string GenerateSHA256Hash(string input)
    {
        // Output is Base64 of 32 bytes, so it is always 44 characters.
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Генерировать случайную соль
    /// </summary>
    private static byte[] GenerateSalt()
    {
        var salt = new byte[16];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(salt);
        return salt;
    }

    /// <summary>
    /// Генерировать случайный IV
    /// </summary>
    private static byte[] GenerateIV()
    {
        var iv = new byte[16];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(iv);
        return iv;
    }

    /// <summary>
    /// Сгенерировать ключ из пароля и соли используя PBKDF2
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt)
    {
        using var rfc2898 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        // 32 bytes is 256 bits, matching KeySize.
        return rfc2898.GetBytes(32); // 256 бит для Aes-256
    }

    /// <summary>
    /// Сгенерировать случайный ключ шифрования
    /// </summary>
    public static string GenerateRandomKey(int length = 32)
    {
        // length is in bytes. The default of 32 gives 44 Base64 characters.
        var key = new byte[length];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(key);
        return Convert.ToBase64String(key);
    }

    /// <summary>
    /// Проверить сложность пароля
    /// </summary>
    public static bool IsStrongPassword(string password)
    {
        // Length counts UTF-16 characters, not user-visible symbols.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            return false;

        bool hasUpper = false, hasLower = false, hasDigit = false, hasSpecial = false;

        foreach (char c in password)
        {
            // Each character counts toward one class only. Anything not upper case, lower case or
            // a digit counts as special, including spaces and letters without case.
            if (char.IsUpper(c)) hasUpper = true;
            else if (char.IsLower(c)) hasLower = true;
            else if (char.IsDigit(c)) hasDigit = true;
            else hasSpecial = true;
        }

        return hasUpper && hasLower && hasDigit && hasSpecial;
    }
}

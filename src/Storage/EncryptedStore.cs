/*
 * Keeps the application's data in one password-protected file. A PBKDF2-SHA256 key, derived from
 * the password and a per-store salt, encrypts the JSON form of ApplicationData with AES-GCM.
 * OpenOrCreate takes an exclusive lock file beside the data file. It then either derives a key
 * from a fresh salt and saves empty data, or reads, authenticates and decodes the existing file.
 * Save and ExportBackup encode the current data and write it through a temporary file that
 * replaces the target, while ReadBackup decodes another file with that file's own salt and the
 * given password. The key and the lock stay held until Dispose wipes the key.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SkolskaNaplata.Domain;

namespace SkolskaNaplata.Storage;

public sealed class EncryptedStore : IDisposable
{
    private static readonly byte[] Magic = "SKNP0001"u8.ToArray();
    /// <summary>
    /// Header layout: 8 magic bytes, a 16-byte salt at offset 8, a 12-byte nonce at 24 and a
    /// 16-byte tag at 36, for 52 bytes in total.
    /// </summary>
    private const int HeaderSize = 52;
    /// <summary>
    /// AES-GCM ciphertext is as long as the plaintext, so Encode's check against this cap keeps
    /// every written file within the size range that ReadPayload accepts.
    /// </summary>
    private const int MaxFileSize = 8 * 1024 * 1024;
    private const int Iterations = 600_000;
    private readonly byte[] _salt;
    private readonly byte[] _key;
    private readonly FileStream _sessionLock;
    private bool _disposed;

    private EncryptedStore(string path, byte[] salt, byte[] key, FileStream sessionLock, ApplicationData data)
    {
        FilePath = path;
        _salt = salt;
        _key = key;
        _sessionLock = sessionLock;
        Data = data;
    }

    public string FilePath { get; }
    public ApplicationData Data { get; private set; }
    internal object SyncRoot { get; } = new();

    public static string DefaultPath
    {
        get
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Podaci");
            var main = Path.Combine(folder, "skolska-naplata.skn");
            var sample = Path.Combine(folder, "probni-podaci.skn");
            // The sample file is chosen only when the main file is missing and the sample exists.
            return File.Exists(main) || !File.Exists(sample) ? main : sample;
        }
    }

    public static EncryptedStore OpenOrCreate(string path, string password, bool create)
    {
        // Blank passwords are always rejected, but the 12-character minimum applies only on
        // create, so an existing store still opens with a shorter password.
        if (string.IsNullOrWhiteSpace(password) || create && password.Length < 12)
            throw new InvalidOperationException("Za novo skladište izaberite lozinku od najmanje 12 znakova.");
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The lock is opened with FileShare.None before any other check, so a second open of the
        // same path fails here; the stream is kept for the store's lifetime.
        var sessionLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        byte[]? key = null;
        try
        {
            if (create && File.Exists(path)) throw new IOException("Skladište već postoji; otvorite ga postojećom lozinkom.");
            if (!create && !File.Exists(path)) throw new IOException("Datoteka sa podacima nije pronađena.");
            byte[] salt;
            ApplicationData data;
            if (create)
            {
                salt = RandomNumberGenerator.GetBytes(16);
                key = DeriveKey(password, salt);
                data = new ApplicationData();
            }
            else
            {
                var payload = ReadPayload(path);
                // The salt comes from header bytes 8 to 23 of the file.
                salt = payload.AsSpan(8, 16).ToArray();
                key = DeriveKey(password, salt);
                data = Decode(payload, key);
            }
            var store = new EncryptedStore(path, salt, key, sessionLock, data);
            // A new store is written at once so that its salt is persisted before any later Save.
            if (create) store.Save(data);
            return store;
        }
        catch
        {
            // On failure the key is wiped and the lock released before rethrowing, since no store
            // object is returned to own them.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            sessionLock.Dispose();
            throw;
        }
    }

    private static byte[] DeriveKey(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(), salt, Iterations, HashAlgorithmName.SHA256, 32);

    public void Save(ApplicationData data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        DataRules.ValidateSnapshot(data);
        WriteAtomically(FilePath, Encode(data), true);
        // Data changes only after the write has succeeded.
        Data = data;
    }

    public void ExportBackup(string destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureExternalPath(destination);
        WriteAtomically(Path.GetFullPath(destination), Encode(Data), false);
    }

    public ApplicationData ReadBackup(string source, string password)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureExternalPath(source);
        var payload = ReadPayload(source);
        // A backup carries its own salt, so it can be read even if it was made under a different
        // password.
        var key = DeriveKey(password, payload.AsSpan(8, 16).ToArray());
        try { return Decode(payload, key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private void EnsureExternalPath(string path)
    {
        var full = Path.GetFullPath(path);
        // Paths are compared ignoring case.
        if (new[] { FilePath, FilePath + ".previous", FilePath + ".lock" }.Contains(full, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Izaberite zasebnu datoteku za rezervnu kopiju.");
    }

    private byte[] Encode(ApplicationData data)
    {
        var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data);
        try
        {
            if (plain.Length > MaxFileSize - HeaderSize) throw new InvalidOperationException("skladište je dostiglo ograničenje veličine.");
            var payload = new byte[HeaderSize + plain.Length];
            Magic.CopyTo(payload, 0); _salt.CopyTo(payload, 8);
            // Each Encode draws a fresh random nonce, because the same key serves every save.
            RandomNumberGenerator.Fill(payload.AsSpan(24, 12));
            using var aes = new AesGcm(_key, 16);
            // Magic and salt (bytes 0 to 23) are authenticated as associated data, so altering
            // either makes decryption fail.
            aes.Encrypt(payload.AsSpan(24, 12), plain, payload.AsSpan(HeaderSize), payload.AsSpan(36, 16), payload.AsSpan(0, 24));
            return payload;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static ApplicationData Decode(byte[] payload, byte[] key)
    {
        var plain = new byte[payload.Length - HeaderSize];
        try
        {
            using var aes = new AesGcm(key, 16);
            // Decrypt throws on a tag mismatch, for example with a wrong password or a changed
            // file, before any JSON is parsed.
            aes.Decrypt(payload.AsSpan(24, 12), payload.AsSpan(HeaderSize), payload.AsSpan(36, 16), plain, payload.AsSpan(0, 24));
            var data = System.Text.Json.JsonSerializer.Deserialize<ApplicationData>(plain)
                ?? throw new InvalidOperationException("Datoteka sa podacima je prazna.");
            DataRules.ValidateSnapshot(data);
            return data;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static byte[] ReadPayload(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file must hold at least one byte beyond the header.
        if (input.Length <= HeaderSize || input.Length > MaxFileSize) throw new InvalidOperationException("Datoteka ima neispravnu veličinu.");
        var payload = new byte[(int)input.Length]; input.ReadExactly(payload);
        if (!payload.AsSpan(0, 8).SequenceEqual(Magic)) throw new InvalidOperationException("Format datoteke nije podržan.");
        return payload;
    }

    private static void WriteAtomically(string path, byte[] payload, bool keepPrevious)
    {
        var dir = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Odredišni folder ne postoji.");
        // The temporary file is placed in the target's own directory, so Replace or Move stays
        // within one volume.
        var temp = Path.Combine(dir, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(payload); stream.Flush(true); }
            // Only the main store keeps its prior version as .previous; exports overwrite without
            // keeping one.
            if (File.Exists(path)) File.Replace(temp, path, keepPrevious ? path + ".previous" : null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the key is wiped and the lock released once.
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_key);
        _sessionLock.Dispose();
    }
}

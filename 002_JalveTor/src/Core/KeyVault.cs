/*
 * Keeps one key on disk, encrypted with Windows DPAPI for the current user, as key.dat under
 * LicenseStore.NeutralDir. Save checks the key, encrypts it, writes a temporary file and then
 * moves it over key.dat. Load reads and decrypts the file, then checks the key again. Any failure
 * in Load deletes the stored file. Every method catches its own exceptions and reports only
 * through its return value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalveTor.Core;

/// <summary>
/// 정책 키 DPAPI 봉투 로컬 저장 (CurrentUser).
/// - 평문 fallback 없음 — 키는 DPAPI에만.
/// - 키는 로그/예외에 절대 노출하지 않음.
/// </summary>
public static class KeyVault
{
    private const string FileName = "key.dat";

    /// <summary>
    /// Save and Load must pass the same entropy bytes to DPAPI. If they change, existing files no
    /// longer decrypt, and Load then deletes them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PritaTia.Manager.KeyVault.v1");

    public static string KeyPath => Path.Combine(LicenseStore.NeutralDir, FileName);

    public static bool Exists()
    {
        try { return File.Exists(KeyPath); } catch { return false; }
    }

    public static bool Save(string key)
    {
        // IsSaneKey trims before checking, so "  abcd " passes and is stored as "abcd".
        if (!IsSaneKey(key)) return false;
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(key.Trim());
            byte[] enc = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

            Directory.CreateDirectory(LicenseStore.NeutralDir);
            // Writing to a temporary file first means a failed write leaves any existing key.dat
            // untouched.
            string tmp = KeyPath + ".tmp";
            File.WriteAllBytes(tmp, enc);

            try
            {
                File.Move(tmp, KeyPath, overwrite: true);
            }
            catch
            {
                // overwrite 실패 대비. 기존 key.dat가 있으면 지우고 Move.
                if (File.Exists(KeyPath)) File.Delete(KeyPath);
                File.Move(tmp, KeyPath);
            }

            // Success is judged by key.dat existing after the move, not by the move alone.
            return File.Exists(KeyPath);
        }
        catch
        {
            return false;
        }
    }

    public static string? Load()
    {
        try
        {
            if (!File.Exists(KeyPath)) return null;
            byte[] enc = File.ReadAllBytes(KeyPath);
            // An empty file is treated as corrupt.
            if (enc.Length == 0) { Delete(); return null; }

            // This throws if the file was written by another user or with other entropy, and the
            // catch below then deletes the file.
            byte[] raw = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
            string key = Encoding.UTF8.GetString(raw).Trim();

            if (!IsSaneKey(key))
            {
                // 손상: 삭제 후 null 반환
                Delete();
                return null;
            }

            return key;
        }
        catch
        {
            Delete();
            return null;
        }
    }

    public static bool Delete()
    {
        try
        {
            if (File.Exists(KeyPath)) File.Delete(KeyPath);

            string tmp = KeyPath + ".tmp";
            if (File.Exists(tmp)) File.Delete(tmp);

            // 실제로 파일이 없는지 확인
            return !File.Exists(KeyPath);
        }
        catch
        {
            return !Exists();
        }
    }

    private static bool IsSaneKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        string k = key.Trim();
        // For example, "abc" (3 characters) fails, and 129 characters also fail.
        if (k.Length < 4 || k.Length > 128) return false;
        // 키 문자셋: 공백을 제외한 출력 가능한 ASCII만 허용
        foreach (char c in k)
        {
            // '!' through '~' is printable ASCII without the space, so spaces, control characters
            // and letters such as 'é' are rejected.
            bool ok = c >= '!' && c <= '~';
            if (!ok) return false;
        }
        return true;
    }
}

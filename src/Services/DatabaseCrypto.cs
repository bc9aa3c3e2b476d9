/*
 * Seals a SQLite file into a container and opens it again. The container holds an 8-byte marker, a
 * 16-byte salt, a 16-byte IV, the AES ciphertext and a 32-byte HMAC over everything before it.
 * Each Encrypt draws a fresh salt and IV, and both directions derive the cipher and MAC keys from
 * the salt and a built-in passphrase chosen by the backup flag. Decrypt checks marker, length, MAC
 * and SQLite header in turn, and both directions write through a temporary file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AltaVo.Services
{
    /// <summary>
    /// 账套文件与备份文件的加密封装（AES-256-CBC + HMAC-SHA256，先加密后校验）。
    /// 密钥只由程序内的口令和文件自带的随机盐导出，与本机无关，所以备份可以在另一台电脑上恢复。
    /// 账套（backup=false）与备份（backup=true）使用不同的用途口令，互不通用。
    /// 密钥不符或文件损坏时抛出异常，绝不写出半截的 SQLite 文件。
    /// </summary>
    public static class DatabaseCrypto
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AVDBENC1");
        private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterations = 20000;

        public static void Encrypt(string src, string dst, bool backup)
        {
            byte[] plain = File.ReadAllBytes(src);
            byte[] salt = RandomBytes(SaltSize);
            byte[] iv = RandomBytes(IvSize);
            byte[] encKey, macKey;
            DeriveKeys(salt, backup, out encKey, out macKey);

            byte[] cipher;
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(encKey, iv))
            {
                // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext is the
                // plaintext length rounded up to the next multiple of 16 bytes.
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }

            using (var body = new MemoryStream())
            {
                body.Write(Magic, 0, Magic.Length);
                body.Write(salt, 0, salt.Length);
                body.Write(iv, 0, iv.Length);
                body.Write(cipher, 0, cipher.Length);
                byte[] mac;
                using (var hmac = new HMACSHA256(macKey))
                {
                    // The MAC covers marker, salt, IV and ciphertext, so changing any of them
                    // fails verification.
                    mac = hmac.ComputeHash(body.ToArray());
                }
                body.Write(mac, 0, mac.Length);
                WriteReplacing(dst, body.ToArray());
            }
        }

        public static void Decrypt(string src, string dst, bool backup)
        {
            byte[] data = File.ReadAllBytes(src);
            int headerSize = Magic.Length + SaltSize + IvSize;
            // 72 bytes is the smallest possible container: 8 + 16 + 16 header bytes plus the
            // 32-byte MAC.
            if (data.Length < headerSize + MacSize || !StartsWith(data, Magic))
                throw new InvalidDataException("文件不是本软件的加密数据文件：" + src);

            byte[] salt = Slice(data, Magic.Length, SaltSize);
            byte[] iv = Slice(data, Magic.Length + SaltSize, IvSize);
            byte[] encKey, macKey;
            DeriveKeys(salt, backup, out encKey, out macKey);

            byte[] expected;
            using (var hmac = new HMACSHA256(macKey))
            {
                expected = hmac.ComputeHash(data, 0, data.Length - MacSize);
            }
            int diff = 0;
            // All 32 byte differences are OR-ed into one value with no early exit, so timing does
            // not depend on where the bytes differ.
            for (int i = 0; i < MacSize; i++) diff |= expected[i] ^ data[data.Length - MacSize + i];
            if (diff != 0)
                throw new InvalidDataException("数据文件校验失败，文件已损坏或不属于本类文件：" + src);

            // Decryption runs only once the MAC matched, so a file sealed for the other purpose or
            // with changed bytes stops before any output.
            byte[] plain;
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(encKey, iv))
            {
                plain = decryptor.TransformFinalBlock(data, headerSize, data.Length - headerSize - MacSize);
            }
            // Checked before writing, so dst never receives bytes that are not a SQLite database.
            if (!StartsWith(plain, SqliteHeader))
                throw new InvalidDataException("解密结果不是有效的数据库：" + src);
            WriteReplacing(dst, plain);
        }

        /// <summary>是否为本类加密封装（文件头标记）。</summary>
        public static bool IsContainer(string path)
        {
            return HasHeader(path, Magic);
        }

        /// <summary>是否为明文 SQLite 文件（16 字节文件头 "SQLite format 3\0"）。</summary>
        public static bool LooksLikeSqlite(string path)
        {
            return HasHeader(path, SqliteHeader);
        }

        private static bool HasHeader(string path, byte[] header)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            byte[] head = new byte[header.Length];
            // Sharing ReadWrite and Delete lets the header be read while another handle has the
            // file open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                int read = 0;
                while (read < head.Length)
                {
                    // Read may return fewer bytes than asked, so it loops; a file shorter than the
                    // header gives false.
                    int n = stream.Read(head, read, head.Length - read);
                    if (n <= 0) return false;
                    read += n;
                }
            }
            return StartsWith(head, header);
        }

        private static void DeriveKeys(byte[] salt, bool backup, out byte[] encKey, out byte[] macKey)
        {
            string passphrase = backup ? "AltaVo.Backup.v1" : "AltaVo.Vault.v1";
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(passphrase), salt, Iterations, HashAlgorithmName.SHA256))
            {
                // Successive GetBytes calls continue the same PBKDF2 output, so the two keys are
                // different 32-byte slices.
                encKey = kdf.GetBytes(32);
                macKey = kdf.GetBytes(32);
            }
        }

        // 先写临时文件再替换，目标文件要么是旧版要么是完整的新版
        private static void WriteReplacing(string dst, byte[] content)
        {
            string temp = dst + ".tmp";
            File.WriteAllBytes(temp, content);
            // File.Move does not overwrite an existing target, so the old file is deleted first; a
            // leftover .tmp is overwritten by WriteAllBytes.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(temp, dst);
        }

        internal static byte[] RandomBytes(int size)
        {
            byte[] bytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        private static byte[] Slice(byte[] data, int offset, int count)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(data, offset, part, 0, count);
            return part;
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i]) return false;
            }
            return true;
        }
    }
}

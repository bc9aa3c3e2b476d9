/*
 * Builds a machine code from hardware identifiers, and issues and checks activation serials bound
 * to that code. GetFingerprint reads processor, board and disk identifiers through WMI, hashes
 * them with SHA-256 and keeps 8 bytes. GetMachineCode shows those 8 bytes as grouped hex.
 * GenerateSerial packs a machine code and an optional expiry into an 11-byte payload and appends 5
 * bytes of HMAC-SHA256 made with the Secret key. TryValidateSerial reverses this: it checks the
 * signature, then that the fingerprint matches the given or current machine, then decodes the
 * date.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace AltaVo.Licensing
{
    /// <summary>
    /// 激活码加密算法：根据“识别代码（机器识别码）+ 使用截止日期”生成激活码。
    ///
    /// 机器识别码（8 字节 = 16 位十六进制，展示时每 4 位一组用 '-' 分隔）：
    /// 由主板序列号(Win32_BaseBoard)、CPU 序列号(Win32_Processor)、系统盘序列号(Win32_DiskDrive)
    /// 拼接后取 SHA256 前 8 字节得到；换机后会变化，因此每台机器只能使用自己的激活码。
    ///
    /// 激活码（8 字节指纹 + 3 字节日期 + 5 字节 HMAC-SHA256 签名 = 32 位十六进制，无分隔符）。
    /// </summary>
    public static class ActivationCrypto
    {
        /// <summary>
        /// Serial layout used by every method here: bytes 0–7 hold the fingerprint, bytes 8–10 hold
        /// the year offset, month and day, and bytes 11–15 hold the truncated signature. That is 16
        /// bytes, or 32 hex characters, in all.
        /// </summary>
        private const int FingerprintBytes = 8;
        private const int SignatureBytes = 5;

        /// <summary>返回形如 XXXX-XXXX-XXXX-XXXX 的机器识别码（取 8 字节指纹的 16 位十六进制）。</summary>
        public static string GetMachineCode()
        {
            // The 8 bytes become 16 hex characters, which ToGroups splits into four groups of
            // four, e.g. 1A2B3C4D5E6F7081 → 1A2B-3C4D-5E6F-7081.
            var hex = BitConverter.ToString(GetFingerprint()).Replace("-", "");
            return ToGroups(hex, 4);
        }

        /// <summary>获取 8 字节机器指纹（主板+CPU+系统盘）。</summary>
        public static byte[] GetFingerprint()
        {
            var cpu = Wmi("Win32_Processor", "ProcessorId");
            var board = Wmi("Win32_BaseBoard", "SerialNumber");
            var disk = Wmi("Win32_DiskDrive", "SerialNumber");

            // The labelled, semicolon-separated string fixes the field order, so the same hardware
            // always hashes to the same fingerprint. A blank value from Wmi still yields a
            // fingerprint, built from fewer identifiers.
            var sb = new StringBuilder();
            sb.Append("CPU=").Append(cpu).Append(';');
            sb.Append("BOARD=").Append(board).Append(';');
            sb.Append("DISK=").Append(disk).Append(';');

            using (var sha = SHA256.Create())
            {
                // Only the first FingerprintBytes of the 32-byte digest are kept; ParseMachineCode
                // and TryValidateSerial expect exactly this length.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())).Take(FingerprintBytes).ToArray();
            }
        }

        /// <summary>
        /// Returns the trimmed first non-blank value of the property across all instances of the
        /// WMI class, e.g. the first disk listed. Returns an empty string when no instance has a
        /// value or the query throws.
        /// </summary>
        private static string Wmi(string table, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + table))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in collection)
                    {
                        var value = (obj as ManagementObject)?[property]?.ToString();
                        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>根据机器识别码生成激活码；expiry 为 null 表示长期（永久）激活码。</summary>
        public static string GenerateSerial(string machineCode, DateTime? expiry)
        {
            // Throws FormatException when the code is not 16 hex characters after Normalize, and
            // that exception reaches the caller.
            var fp = ParseMachineCode(machineCode);
            var payload = new byte[FingerprintBytes + 3];
            Buffer.BlockCopy(fp, 0, payload, 0, FingerprintBytes);
            if (expiry == null)
            {
                payload[8] = 0; payload[9] = 0; payload[10] = 0; // 00/00/00 表示永久有效
            }
            else
            {
                // The year is stored as an offset from 2000 in one byte, so only years 2000–2255
                // survive the round trip; e.g. 2027-10-11 is stored as 27, 10, 11.
                payload[8] = (byte)(expiry.Value.Year - 2000);
                payload[9] = (byte)expiry.Value.Month;
                payload[10] = (byte)expiry.Value.Day;
            }

            // The signature covers fingerprint and date together, so changing either one
            // invalidates it; only the first SignatureBytes of the HMAC are appended.
            var sig = Sign(payload);
            var all = new byte[payload.Length + SignatureBytes];
            Buffer.BlockCopy(payload, 0, all, 0, payload.Length);
            Buffer.BlockCopy(sig, 0, all, payload.Length, SignatureBytes);
            // The output is 32 uppercase hex characters with no separators, which Normalize leaves
            // unchanged when the serial is validated.
            return BitConverter.ToString(all).Replace("-", "");
        }

        /// <summary>校验激活码是否有效（绑定当前机器）。expiry 为 null 表示长期有效。</summary>
        public static bool TryValidateSerial(string serial, out DateTime? expiry)
        {
            return TryValidateSerial(serial, GetFingerprint(), out expiry);
        }

        /// <summary>以指定指纹校验激活码（测试用）。expiry 为 null 表示长期有效。</summary>
        public static bool TryValidateSerial(string serial, byte[] expectedFingerprint, out DateTime? expiry)
        {
            // expiry stays null on every false return, so callers must check the result before
            // reading the date.
            expiry = null;
            byte[] all;
            // Normalize strips spaces and hyphens and uppercases the text; FromHex throws on an
            // odd length or a non-hex pair, and either exception becomes a plain false here.
            try { all = FromHex(Normalize(serial)); }
            catch { return false; }
            var total = FingerprintBytes + 3 + SignatureBytes;
            if (all.Length != total) return false;

            var payload = new byte[FingerprintBytes + 3];
            var sig = new byte[SignatureBytes];
            Buffer.BlockCopy(all, 0, payload, 0, payload.Length);
            Buffer.BlockCopy(all, payload.Length, sig, 0, SignatureBytes);

            var expected = Sign(payload);
            // The signature is checked before the fingerprint, so a serial with an altered payload
            // fails here whatever machine it names.
            if (!ConstantTimeEquals(sig, expected)) return false;

            // Compares against the first 8 bytes of expectedFingerprint, which therefore must hold
            // at least 8 bytes.
            for (var i = 0; i < FingerprintBytes; i++)
            {
                if (payload[i] != expectedFingerprint[i]) return false;
            }

            var year = payload[8] + 2000;
            var month = payload[9];
            var day = payload[10];
            // Month 0 with day 0 is the permanent marker written by GenerateSerial; the year byte
            // is not checked for this case.
            if (month == 0 && day == 0)
            {
                expiry = null;
                return true;
            }
            // A signed but impossible date, such as month 13 or February 30, makes the DateTime
            // constructor throw, and that is reported as invalid.
            try { expiry = new DateTime(year, month, day); }
            catch { return false; }
            return true;
        }

        /// <summary>把 XXXX-XXXX-XXXX-XXXX 格式的机器识别码解析为 8 字节指纹。</summary>
        public static byte[] ParseMachineCode(string machineCode)
        {
            var hex = Normalize(machineCode);
            var fp = FromHex(hex);
            if (fp.Length != FingerprintBytes)
            {
                throw new FormatException("识别代码应为 4 组、共 16 位字符（形如 XXXX-XXXX-XXXX-XXXX）。");
            }
            return fp;
        }

        /// <summary>
        /// Key shared by Sign and SignText; a serial validates only under the same key it was
        /// generated with.
        /// </summary>
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("ACTIVATION_SECRET_PLACEHOLDER");

        private static byte[] Sign(byte[] payload)
        {
            using (var hmac = new HMACSHA256(Secret))
            {
                return hmac.ComputeHash(payload).Take(SignatureBytes).ToArray();
            }
        }

        /// <summary>对任意字符串做 HMAC-SHA256（返回小写十六进制 64 位）。</summary>
        public static string SignText(string text)
        {
            // Unlike Sign, keeps the full 32-byte MAC and returns it as 64 lowercase hex
            // characters.
            using (var hmac = new HMACSHA256(Secret))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>去空格、连字符并转大写，便于比较。</summary>
        public static string Normalize(string code)
        {
            // Null, empty or all-whitespace input gives an empty string. FromHex turns that into
            // an empty array, which then fails the length checks in its callers.
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            var sb = new StringBuilder(code.Length);
            foreach (var ch in code.Trim())
            {
                if (char.IsWhiteSpace(ch) || ch == '-') continue;
                sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        private static string ToGroups(string hex, int groupSize)
        {
            // Capacity allows one separator per group. A '-' goes before every index that is a
            // non-zero multiple of groupSize, so 16 characters with size 4 give 19.
            var sb = new StringBuilder(hex.Length + hex.Length / groupSize);
            for (var i = 0; i < hex.Length; i++)
            {
                if (i > 0 && i % groupSize == 0) sb.Append('-');
                sb.Append(hex[i]);
            }
            return sb.ToString();
        }

        private static byte[] FromHex(string hex)
        {
            // An odd length throws here, and Convert.ToByte throws FormatException on a non-hex
            // pair; callers either catch these or let them propagate.
            if (hex.Length % 2 != 0) throw new FormatException("十六进制长度必须为偶数。");
            var result = new byte[hex.Length / 2];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return result;
        }

        /// <summary>
        /// ORs together the XOR of every byte pair and decides only at the end, so the loop runs
        /// the full length wherever the first difference is.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            var diff = 0;
            for (var i = 0; i < a.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }

        /// <summary>本机自检：用固定样本指纹验证生成与校验逻辑是否自洽（不依赖具体机器）。</summary>
        public static bool SelfTest()
        {
            // A fixed sample fingerprint and date, so the test does not depend on this machine's
            // hardware.
            var fp = new byte[] { 0x1A, 0x2B, 0x3C, 0x4D, 0x5E, 0x6F, 0x70, 0x81 };
            var expiry = new DateTime(2027, 10, 11);

            var payload = new byte[FingerprintBytes + 3];
            Buffer.BlockCopy(fp, 0, payload, 0, FingerprintBytes);
            payload[8] = (byte)(expiry.Year - 2000);
            payload[9] = (byte)expiry.Month;
            payload[10] = (byte)expiry.Day;
            var sig = Sign(payload);
            // Builds the serial by hand the same way GenerateSerial does, so any mismatch between
            // the two paths shows up as a failed validation.
            var serial = BitConverter.ToString(payload.Concat(sig).ToArray()).Replace("-", "");

            if (!TryValidateSerial(serial, fp, out var parsedExpiry) || parsedExpiry != expiry) return false;

            var machineCode = BitConverter.ToString(fp).Replace("-", "");
            // 长期（永久）激活码：截止日期为 null
            if (!TryValidateSerial(GenerateSerial(machineCode, null), fp, out var permanentExpiry) || permanentExpiry != null) return false;
            // Changing the last hex character alters the final nibble of the signature, which must
            // make validation fail.
            var tampered = serial.ToCharArray();
            tampered[tampered.Length - 1] = tampered[tampered.Length - 1] == 'A' ? 'B' : 'A';
            if (TryValidateSerial(new string(tampered), fp, out _)) return false;
            // An otherwise valid serial checked against a fingerprint that differs in one byte
            // tests that the serial is bound to its machine.
            var otherFp = (byte[])fp.Clone();
            otherFp[0] ^= 0xFF;
            if (TryValidateSerial(serial, otherFp, out _)) return false;
            return true;
        }
    }
}

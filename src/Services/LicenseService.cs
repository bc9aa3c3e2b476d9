/*
 * Keeps the activation state in a signed text file under the user's application data folder and
 * reports it as a LicenseInfo. Activation validates a serial through ActivationCrypto and refuses
 * one whose date has passed. It then writes the machine code, normalized serial, expiry,
 * activation time and last-run date, with a signature over those lines. GetState reads the file
 * back, treats an unknown header, a wrong signature or a different machine code as Tampered, and
 * flags a clock more than two days behind the recorded last run. TouchLastRun re-signs the file on
 * a later day, and the test methods point every later operation at a file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AltaVo.Licensing;

namespace AltaVo.Services
{
    /// <summary>产品状态：正常维护中 / 维护到期 / 授权异常。</summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Set on every result. Tampered results carry a message in Error.
        /// </summary>
        public LicenseState State { get; set; }
        /// <summary>
        /// Null for a permanent license and for results built without a date, such as None and most
        /// Tampered results.
        /// </summary>
        public DateTime? Expiry { get; set; }
        /// <summary>
        /// Null when the ACTIVATED field is missing or cannot be parsed.
        /// </summary>
        public DateTime? ActivatedAt { get; set; }
        public string Error { get; set; }
    }

    public static class LicenseService
    {
        /// <summary>
        /// Not readonly, so EnterTestMode can replace the path for the rest of the process.
        /// </summary>
        private static string LicenseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "弘羊账创业版", "license.dat");
        /// <summary>
        /// After trimming and dropping blank lines, the first line must equal this exactly, or
        /// GetState reports the file as unreadable.
        /// </summary>
        private const string HeaderV2 = "PRIDERA-LICENSE-2";
        /// <summary>
        /// Tolerance for the clock check in ParseV2: the current date may fall up to this many days
        /// before the recorded last run.
        /// </summary>
        private const int ClockSkewDays = 2;

        /// <summary>
        /// 切换到临时目录下的测试授权文件（发版前自测用），并删除已有的测试文件。
        /// </summary>
        public static void EnterTestMode()
        {
            LicenseFile = Path.Combine(Path.GetTempPath(), "PRIDERA_license_test.dat");
            // Deleting any earlier test file makes GetState start from None; a failed delete is
            // ignored.
            try { if (File.Exists(LicenseFile)) File.Delete(LicenseFile); } catch { }
        }

        /// <summary>
        /// 切到测试授权文件，并写入一份「已过期」的激活码（发版前自测应用拦截用）。
        /// </summary>
        public static void WriteExpiredLicenseForTesting()
        {
            EnterTestMode();
            DateTime expire = DateTime.Today.AddDays(-1); // 一律按过期自测
            string serial = ActivationCrypto.GenerateSerial(ActivationCrypto.GetMachineCode(), expire);
            // ACTIVATED is set a year back, and WriteSerialLicense stamps LASTRUN as today, so the
            // clock check passes and GetState reports Expired rather than Tampered.
            WriteSerialLicense(serial, expire, DateTime.Now.AddYears(-1));
        }

        /// <summary>本台电脑的识别代码（客户开机查看）。</summary>
        public static string MachineCode
        {
            // Any exception becomes placeholder text, so callers always receive a string.
            get { try { return ActivationCrypto.GetMachineCode(); } catch { return "无法读取"; } }
        }

        /// <summary>
        /// 用激活码激活：校验签名、核对识别代码、校验有效期。
        /// 激活码里带了有效期，激活即写入本台电脑，无需再"登记"。
        /// </summary>
        public static bool TryActivateWithSerial(string serial, out string error)
        {
            DateTime? expiry;
            try
            {
                // TryValidateSerial decides validity and supplies the expiry. An exception it
                // throws is reported separately, with its message appended.
                if (!ActivationCrypto.TryValidateSerial(serial, out expiry))
                {
                    error = "激活码无效：请确认识别代码与激活码是否对应、输入是否完整。";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "激活码校验失败：" + ex.Message; return false;
            }
            // The comparison is by date, so a serial expiring today still activates. A null expiry
            // skips the check and is written as PERMANENT.
            if (expiry.HasValue && expiry.Value.Date < DateTime.Today)
            {
                error = "该激活码的有效期至 " + expiry.Value.ToString("yyyy-MM-dd") + "，已过期，请把识别代码发到公众号获取新的激活码。";
                return false;
            }
            // The activation time is now; WriteSerialLicense also runs the serial through
            // ActivationCrypto.Normalize.
            WriteSerialLicense(serial.Trim(), expiry, DateTime.Now);
            error = null;
            return true;
        }

        /// <summary>取当前授权状态（带到期日校验、时间回调检测）。</summary>
        public static LicenseInfo GetState()
        {
            try
            {
                // A missing file means no license at all, which is None rather than Tampered.
                if (!File.Exists(LicenseFile))
                    return new LicenseInfo { State = LicenseState.None };

                // Lines are trimmed and blank lines dropped before the header check, so leading
                // blank lines are tolerated.
                string[] lines = File.ReadAllLines(LicenseFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                if (lines.Length == 0) return new LicenseInfo { State = LicenseState.None };
                if (lines[0] == HeaderV2) return ParseV2(lines);
                // 无法识别的文件格式，直接认为不可用（客户需重新输入激活码）
                return Tampered("无法识别的维护文件格式（可能是旧版本授权文件），请重新输入激活码。");
            }
            catch
            {
                // Any exception while reading or parsing, including one from ActivationCrypto,
                // yields None rather than Tampered.
                return new LicenseInfo { State = LicenseState.None };
            }
        }

        public static bool IsActivated()
        {
            var s = GetState().State;
            // None, Expired and Tampered all count as not activated.
            return s == LicenseState.Active || s == LicenseState.Permanent;
        }

        /// <summary>程序启动时调用，更新"上次运行日期"用于时间回调检测。</summary>
        public static void TouchLastRun()
        {
            try
            {
                var info = GetState();
                // Only dated Active licenses are touched; permanent, expired and tampered files
                // are left unchanged.
                if (info.State != LicenseState.Active || info.Expiry == null) return;
                var fields = ReadFields();
                if (fields == null) return;
                DateTime lastRun;
                // A missing or unreadable LASTRUN counts as today, so the check below writes
                // nothing.
                if (!DateTime.TryParse(GetValue(fields, "LASTRUN"), out lastRun)) lastRun = DateTime.Today;
                // On the first run of a later day the file is rewritten, which re-signs it, moves
                // LASTRUN to today and keeps the original serial, expiry and activation time.
                if (DateTime.Today > lastRun.Date)
                    WriteSerialLicense(GetValue(fields, "SERIAL"), info.Expiry.Value, info.ActivatedAt ?? DateTime.Now);
            }
            catch { }
        }

        private static LicenseInfo ParseV2(string[] lines)
        {
            // 拆出字段与签名
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sig = null;
            foreach (string line in lines.Skip(1))
            {
                // SIG lines are caught first, so they never enter fields. A repeated key
                // overwrites the earlier value.
                if (line.StartsWith("SIG=", StringComparison.OrdinalIgnoreCase)) { sig = line.Substring(4); continue; }
                int idx = line.IndexOf('=');
                if (idx > 0) fields[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
            }

            // 校验签名
            string payload = string.Join("\n", lines.Skip(1).Where(l => !l.StartsWith("SIG=", StringComparison.OrdinalIgnoreCase)));
            string expected = ActivationCrypto.SignText(payload);
            // The signature comparison ignores case, and a file with no SIG line is rejected.
            if (sig == null || !sig.Equals(expected, StringComparison.OrdinalIgnoreCase))
                return Tampered("维护文件签名不正确，可能被修改过。");

            // 校验识别代码
            string machine;
            // A missing MACHINE field is treated the same as a different machine.
            if (!fields.TryGetValue("MACHINE", out machine) || machine != ActivationCrypto.GetMachineCode())
                return Tampered("维护信息与当前电脑不匹配（更换了硬件或电脑）。");

            string expireText = GetValue(fields, "EXPIRE");
            // PERMANENT skips both date parsing and the clock check.
            bool permanent = string.Equals(expireText, "PERMANENT", StringComparison.OrdinalIgnoreCase);
            DateTime expire = default(DateTime);
            if (!permanent && !DateTime.TryParse(expireText, out expire))
                return Tampered("维护到期日缺失。");

            DateTime activatedAt;
            // A parse failure is ignored; activatedAt stays default and is reported as null.
            DateTime.TryParse(GetValue(fields, "ACTIVATED"), out activatedAt);

            // 时间回调检测：上次运行日期比现在还晚超过 2 天
            DateTime lastRun;
            if (!permanent && DateTime.TryParse(GetValue(fields, "LASTRUN"), out lastRun))
            {
                // If the last run was recorded on day D, Tampered is reported only when today is
                // before D minus 2 days. Running one or two days behind is accepted.
                if (DateTime.Today < lastRun.Date.AddDays(-ClockSkewDays))
                    return new LicenseInfo { State = LicenseState.Tampered, Expiry = expire, ActivatedAt = activatedAt == default(DateTime) ? (DateTime?)null : activatedAt,
                        Error = "检测到系统时间被回调，请恢复正确的系统时间后再启动。" };
            }

            return new LicenseInfo
            {
                State = permanent ? LicenseState.Permanent : (expire.Date >= DateTime.Today ? LicenseState.Active : LicenseState.Expired),
                Expiry = permanent ? (DateTime?)null : expire,
                ActivatedAt = activatedAt == default(DateTime) ? (DateTime?)null : activatedAt
            };
        }

        /// <summary>
        /// Unlike ParseV2, this checks neither the signature nor the machine code. TouchLastRun
        /// calls it only after GetState has returned Active, so those checks have already passed.
        /// </summary>
        private static Dictionary<string, string> ReadFields()
        {
            if (!File.Exists(LicenseFile)) return null;
            string[] lines = File.ReadAllLines(LicenseFile).Select(l => l.Trim()).ToArray();
            if (lines.Length == 0 || lines[0] != HeaderV2) return null;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1).Where(l => !l.StartsWith("SIG=", StringComparison.OrdinalIgnoreCase)))
            {
                int idx = line.IndexOf('=');
                // Blank lines are not filtered here, but they contain no '=' and are skipped.
                if (idx > 0) fields[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
            }
            return fields;
        }

        /// <summary>写入激活码授权文件：机器码 + 激活码(含有效期) + 本机签名。</summary>
        private static void WriteSerialLicense(string serial, DateTime? expiry, DateTime activatedAt)
        {
            string dir = Path.GetDirectoryName(LicenseFile);
            // Creates the application data subfolder the first time a license is written.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // The signature covers these lines joined with \n, which is what ParseV2 rebuilds from
            // the file. Any new field must be written as its own line before SIG.
            var fields = new List<string>
            {
                "MACHINE=" + ActivationCrypto.GetMachineCode(),
                "SERIAL=" + ActivationCrypto.Normalize(serial),
                "EXPIRE=" + (expiry == null ? "PERMANENT" : expiry.Value.ToString("yyyy-MM-dd")),
                "ACTIVATED=" + activatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                "LASTRUN=" + DateTime.Today.ToString("yyyy-MM-dd")
            };
            string sig = ActivationCrypto.SignText(string.Join("\n", fields));

            var text = HeaderV2 + Environment.NewLine
                       + string.Join(Environment.NewLine, fields) + Environment.NewLine
                       + "SIG=" + sig + Environment.NewLine;
            // The whole file is replaced, with the header first and the SIG line last.
            File.WriteAllText(LicenseFile, text, Encoding.UTF8);
        }

        private static LicenseInfo Tampered(string error)
        {
            return new LicenseInfo { State = LicenseState.Tampered, Error = error };
        }

        /// <summary>
        /// A missing key returns null. DateTime.TryParse rejects null, and string.Equals does not
        /// treat it as PERMANENT.
        /// </summary>
        private static string GetValue(this Dictionary<string, string> fields, string key)
        {
            string v; return fields.TryGetValue(key, out v) ? v : null;
        }
    }
}

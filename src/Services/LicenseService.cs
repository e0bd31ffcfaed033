/*
 * Decides between Free and Pro by checking a locally stored activation record against an embedded
 * RSA public key. An activation code has the form "period:signature", and the signature is
 * verified over a message built from this machine's code (a hash of the first active non-loopback
 * adapter's MAC) and the period. A verified code is saved as JSON in a folder under the user's
 * ApplicationData directory. IsPro loads that record lazily and repeats the machine, signature and
 * expiry checks on every read. A second JSON file keeps a one-time free-trial flag, and the
 * machine code, key and loaded records are cached in fields of the shared instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanriVik.Services
{
    /// <summary>
    /// 授权激活服务 — 管理 Free/Pro 版本状态 + RSA 签名验证
    /// </summary>
    public class LicenseService
    {
        // ==================== RSA 公钥 ====================
        private const string PUBLIC_KEY_PEM =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtKmKU91dIhroCGCy9TeAecl1qVEOJXI1q6uYmOXsjwR+W5q1ip11zgKlkij2/l9olwG3AG3qvzrS1ilp90Pu1EV9WvT5sddJSxaRXoMO1jzX7atFh4fx/StplpO6ohM/hyVDYn0uNVhO6/rqHpnN4wgRQJoUotqzJRky8ocXlSo/6NfGPrye9xU3psm2Jm/pKTVCrgis3HcW4Kcz16JLcPBXQqsGGbayN4btR77kkyakBjNo20Ulnke4RYO0fER3bB6+GeQOkhBSKEIeM0bxByEQgPQ2HbGZNzIlWxVGAJXA4E45T1HbxGd15p2lQjcpVfkXjFuCs4il0YHJurNc0wIDAQAB";

        /// <summary>
        /// Lazy creates the single instance on first access to Instance.
        /// </summary>
        private static readonly Lazy<LicenseService> _instance =
            new Lazy<LicenseService>(() => new LicenseService());

        /// <summary>
        /// ApplicationData is a per-user folder, so activation and trial state are kept separately
        /// for each Windows user.
        /// </summary>
        private static readonly string LicenseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SortSeek");

        private static readonly string LicenseFile = Path.Combine(LicenseDir, "license.json");
        private static readonly string FreeUsageFile = Path.Combine(LicenseDir, "free_usage.json");

        /// <summary>单例实例</summary>
        public static LicenseService Instance => _instance.Value;

        /// <summary>Pro 版激活状态</summary>
        public bool IsPro
        {
            get
            {
                // The file is read only while _license is null; if it is missing or unreadable,
                // _license stays null and the file is read again on the next access.
                if (_license == null)
                    LoadLicense();
                // IsValid only checks that Key and MachineCode are non-empty; VerifyLicense
                // repeats signature and expiry checks on every read, so a license that expires
                // while the program runs stops counting as Pro.
                return _license?.IsValid == true && VerifyLicense();
            }
        }

        /// <summary>激活日期（Pro 版）</summary>
        public DateTime? ActivatedAt => _license?.ActivatedAt;

        /// <summary>到期日期（月度版）</summary>
        public DateTime? ExpiresAt => _license?.ExpiresAt;

        /// <summary>授权月数（分钟格式激活码为 0）</summary>
        public int Months => _license?.Months ?? 0;

        /// <summary>免费体验是否已使用</summary>
        public bool HasUsedFreeTrial
        {
            get
            {
                // A missing or unreadable file leaves _freeUsage null, so HasUsedFreeTrial reports
                // false and reads the file again on the next access.
                if (_freeUsage == null)
                    LoadFreeUsage();
                return _freeUsage?.HasUsed ?? false;
            }
        }

        /// <summary>获取订阅状态信息（显示给用户）</summary>
        public string SubscriptionStatus
        {
            get
            {
                // Activate always sets ExpiresAt, so the activation-date form appears only for a
                // record loaded from file with a null expiry.
                if (!IsPro)
                    return "免费版";
                if (_license?.ExpiresAt == null)
                    return $"Pro 版（{_license?.ActivatedAt:yyyy-MM-dd} 激活）";
                return $"Pro 版（到期：{_license?.ExpiresAt:yyyy-MM-dd}）";
            }
        }

        // ==================== 机器码生成 ====================

        /// <summary>
        /// 获取机器码（基于网卡 MAC 地址 MD5 前 16 位转大写，格式 XXXX-XXXX-XXXX-XXXX）
        /// </summary>
        public string GetMachineCode()
        {
            // The code is computed once per process, so a later adapter change does not alter it
            // until restart.
            if (_machineCode != null)
                return _machineCode;

            try
            {
                string mac = GetMacAddress();
                if (string.IsNullOrEmpty(mac))
                {
                    // With no usable adapter, this fixed code is shared by every machine in the
                    // same situation.
                    _machineCode = "0000-0000-0000-0000";
                    return _machineCode;
                }

                var md5 = MD5.HashData(Encoding.UTF8.GetBytes(mac));
                // MD5 gives 16 bytes, or 32 hex characters, of which the first 16 are kept and
                // grouped 4-4-4-4 below.
                string raw = Convert.ToHexString(md5).Substring(0, 16).ToUpperInvariant();

                _machineCode = $"{raw.Substring(0, 4)}-{raw.Substring(4, 4)}-{raw.Substring(8, 4)}-{raw.Substring(12, 4)}";
                return _machineCode;
            }
            catch
            {
                _machineCode = "0000-0000-0000-0000";
                return _machineCode;
            }
        }

        // ==================== 激活操作 ====================

        /// <summary>
        /// 使用激活码激活（格式：{period}:{signatureBase64}）
        /// </summary>
        /// <param name="activationCode">格式 "{months}:{signatureBase64}"（months 为 1-120）或 "m{分钟数}:{signatureBase64}"</param>
        /// <returns>激活是否成功</returns>
        public bool Activate(string activationCode)
        {
            // Null, empty or whitespace-only codes are rejected before parsing.
            if (string.IsNullOrWhiteSpace(activationCode))
                return false;

            // 解析激活码
            string input = activationCode.Trim();
            int colonIndex = input.IndexOf(':');
            // Only the first colon splits the code, and it may be neither the first nor the last
            // character, so ":abc" and "12:" are rejected.
            if (colonIndex <= 0 || colonIndex >= input.Length - 1)
                return false;

            string monthsStr = input.Substring(0, colonIndex);
            string signatureBase64 = input.Substring(colonIndex + 1);

            // 支持两种期限格式：m{分钟数} / 纯数字（1-120 月）
            int months = 0;
            int signedPeriod;
            DateTime expiresAt;
            // "m90:sig" means 90 minutes and "3:sig" means 3 months, where months must be between
            // 1 and 120. The number alone, without the "m", is what the signature must cover.
            if (monthsStr.StartsWith('m'))
            {
                if (!int.TryParse(monthsStr[1..], out var totalMin) || totalMin < 1)
                    return false;
                if (!VerifySignature(signatureBase64, totalMin))
                    return false;
                months = 0;
                signedPeriod = totalMin;
                // Expiry is taken from the local clock at activation time.
                expiresAt = DateTime.Now.AddMinutes(totalMin);
            }
            else
            {
                if (!int.TryParse(monthsStr, out var m) || m < 1 || m > 120)
                    return false;
                if (!VerifySignature(signatureBase64, m))
                    return false;
                months = m;
                signedPeriod = m;
                expiresAt = DateTime.Now.AddMonths(m);
            }

            // 保存授权
            _license = new LicenseData
            {
                Key = input,
                MachineCode = GetMachineCode(),
                Months = months,
                SignedPeriod = signedPeriod,
                ActivatedAt = DateTime.Now,
                ExpiresAt = expiresAt
            };
            // SaveLicense swallows write errors, so true is still returned and the license then
            // exists only in memory for this run.
            SaveLicense();
            return true;
        }

        /// <summary>
        /// 用 RSA 公钥验证签名
        /// 签名原文 = machineCode(去掉横线) + ":" + months，如 "ABCD1234EFGH5678:1"
        /// </summary>
        private bool VerifySignature(string signatureBase64, int months)
        {
            try
            {
                // The signed message is the dashless machine code, a colon and the period, encoded
                // as UTF-8 and verified with SHA-256 and PKCS#1 v1.5 padding. Invalid Base64
                // throws FormatException, which is reported as false.
                var rsa = GetRSA();
                string machineCode = GetMachineCode().Replace("-", "");
                byte[] data = Encoding.UTF8.GetBytes($"{machineCode}:{months}");
                byte[] signature = Convert.FromBase64String(signatureBase64);

                return rsa.VerifyData(data, signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 取消激活（清除授权文件）
        /// </summary>
        public void Deactivate()
        {
            // The in-memory record is cleared first; if the delete then fails, the next IsPro read
            // loads the file again.
            _license = null;
            try
            {
                if (File.Exists(LicenseFile))
                    File.Delete(LicenseFile);
            }
            catch { }
        }

        /// <summary>
        /// 标记免费体验已使用
        /// </summary>
        public void MarkFreeTrialUsed()
        {
            // The flag is set in memory even if saving fails, so it holds for the current run at
            // least.
            _freeUsage = new FreeUsageData { HasUsed = true, UsedAt = DateTime.Now };
            SaveFreeUsage();
        }

        // ==================== 内部方法 ====================

        private string? _machineCode;
        private LicenseData? _license;
        private FreeUsageData? _freeUsage;
        private RSA? _rsa;

        /// <summary>
        /// 获取 RSA 公钥实例（从 DER Base64 公钥加载）
        /// </summary>
        private RSA GetRSA()
        {
            // The key is imported once per instance and reused for every verification.
            if (_rsa != null)
                return _rsa;

            _rsa = RSA.Create();
            // The constant holds a Base64 DER SubjectPublicKeyInfo, which is the form
            // ImportSubjectPublicKeyInfo expects.
            _rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PUBLIC_KEY_PEM), out _);
            return _rsa;
        }

        /// <summary>
        /// 获取第一张已启用的非回环网卡的 MAC 地址
        /// </summary>
        private static string GetMacAddress()
        {
            try
            {
                // The first interface that is Up and not loopback wins, in the order the system
                // lists them, so enabling or disabling adapters can change the machine code.
                // PhysicalAddress.ToString gives hex digits with no separators.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n =>
                        n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    ?.GetPhysicalAddress().ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 验证授权：机器码匹配 → 从激活码中提取 signature 验签 → 检查到期
        /// </summary>
        private bool VerifyLicense()
        {
            if (_license == null)
                return false;

            // 检查机器码是否匹配
            if (_license.MachineCode != GetMachineCode())
                return false;

            // 从 Key 中提取 signature
            int colonIndex = _license.Key.IndexOf(':');
            if (colonIndex <= 0)
                return false;

            string signatureBase64 = _license.Key[(colonIndex + 1)..];
            // SignedPeriod is used rather than Months, because for minute-based codes Months is 0
            // and the signature covers the minute count.
            if (!VerifySignature(signatureBase64, _license.SignedPeriod))
                return false;

            // 检查授权是否到期
            if (_license.ExpiresAt.HasValue && _license.ExpiresAt.Value < DateTime.Now)
                return false;

            return true;
        }

        private void LoadLicense()
        {
            try
            {
                if (!File.Exists(LicenseFile))
                {
                    _license = null;
                    return;
                }

                string json = File.ReadAllText(LicenseFile);
                // A deserialization failure lands in the catch below and leaves _license null.
                _license = JsonSerializer.Deserialize<LicenseData>(json);
            }
            catch
            {
                _license = null;
            }
        }

        private void SaveLicense()
        {
            try
            {
                Directory.CreateDirectory(LicenseDir);
                string json = JsonSerializer.Serialize(_license, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // The JSON is written to a side file and then moved into place, so an interrupted
                // write does not replace the existing license file.
                string tempFile = LicenseFile + ".tmp";
                File.WriteAllText(tempFile, json);
                File.Move(tempFile, LicenseFile, overwrite: true);
            }
            catch { }
        }

        private void LoadFreeUsage()
        {
            try
            {
                if (!File.Exists(FreeUsageFile))
                {
                    _freeUsage = null;
                    return;
                }

                string json = File.ReadAllText(FreeUsageFile);
                _freeUsage = JsonSerializer.Deserialize<FreeUsageData>(json);
            }
            catch
            {
                _freeUsage = null;
            }
        }

        private void SaveFreeUsage()
        {
            try
            {
                Directory.CreateDirectory(LicenseDir);
                string json = JsonSerializer.Serialize(_freeUsage, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // The same temp-then-move step keeps a partial write from replacing the existing
                // usage file.
                string tempFile = FreeUsageFile + ".tmp";
                File.WriteAllText(tempFile, json);
                File.Move(tempFile, FreeUsageFile, overwrite: true);
            }
            catch { }
        }
    }

    /// <summary>
    /// 授权数据
    /// </summary>
    public class LicenseData
    {
        /// <summary>激活码</summary>
        public string Key { get; set; } = "";
        /// <summary>机器码</summary>
        public string MachineCode { get; set; } = "";
        /// <summary>授权月数（分钟格式激活码为 0）</summary>
        public int Months { get; set; }
        /// <summary>签名中绑定的月数（m分钟格式时 = 总分钟数）</summary>
        public int SignedPeriod { get; set; }
        /// <summary>激活日期</summary>
        public DateTime ActivatedAt { get; set; }
        /// <summary>到期日期（null=永久）</summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>是否有效</summary>
        public bool IsValid => !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(MachineCode);
    }

    /// <summary>
    /// 免费版使用记录
    /// </summary>
    public class FreeUsageData
    {
        /// <summary>是否已使用</summary>
        public bool HasUsed { get; set; }
        /// <summary>使用时间</summary>
        public DateTime UsedAt { get; set; }
    }
}

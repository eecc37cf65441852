/*
 * Decides whether the application may run, either through an installed signed license key or a
 * 30-day demo period. Check tries the key file saved by Activate and falls back to the demo only
 * when that key is not a full license. A key has three dot-separated parts: a fixed tag, a
 * base64url payload of KEY=VALUE pairs and an RSA SHA-256 signature; either embedded public key
 * may verify it, then product, machine and dates are checked. Demo state lives in two files and a
 * current-user registry value, each guarded by a SHA-256 digest, and valid copies are merged.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Cyrera.Mep.Models;

namespace Cyrera.Mep.Services;

public sealed class LicenseService
{
    /// <summary>
    /// Compared case-insensitively with the PRODUCT field of a key payload and reported in every
    /// status.
    /// </summary>
    public const string ProductId = "CYRERA_MEP";
    /// <summary>
    /// Added to the first demo run time in UTC to get the end of the demo period.
    /// </summary>
    public const int TrialDays = 30;

    // Емісійний відкритий ключ для перевірки ліцензійних ключів.
    // Ця сторона перевіряє підпис ліцензійного ключа.
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEArB6QXqCN7TTrMitpwx7S
4AcS32RdZHlSpsMupHHrkMgYFTuFf4BDGwkN2MZZaDRS8QnarHfqli3nLGf8L4fk
4NmlHc5T994zPA7ep45YzhMQu5uJgnOMGBmRawf417a3UMDzE3f8AVd8OiuZMl3b
lCi/UhSq+lFO0XNV3Cz9z46b88DoF0zPdHcmgRSKU8xf3CraznuNljV89AY3h400
0Cc3icEGFZsM6+mdiYLFrNksj039vMREYoB5aV3DVo6gUx9BpjcAdRK7X9NgX/95
eihIRNpbos3SUyQ3vfHRCVn3gZKu/fJWkSF3IvzyBEu7px/Sg0Uajx3U7GkeDsqK
rxSFNyW0YRDP4denipYfgAGVdKa2/hDNMOXNyolEs80h45w8B4p+TBbTS1SbNp/g
xOTJMuN7kECuRN/tVqs7fXJZV8MPRfK5n9G2brF0ucne+EFEGOQ7sbi9SlFK262w
F/Qe6tIVCKyAuYgy2YbxTA4wNfpt9CYDoO64OLX2GyKXAgMBAAE=
-----END PUBLIC KEY-----
""";

    // Публічний ключ поточного генератора ліцензій.
    private const string GeneratorPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA5emgTVuBpA1TOvQNcfLX
Gmx3X9fVc3tx3XW04PlzS4WzFO4ndE+BJul3sAm80NiWhhJW5iMTy/HO+5p8aFzY
0ouOGKiQtYhE1ll0rjEK/QRixzg/w03fQtlciW6FWHZSgXM6qIMnniV6j+Hu6rGB
HLF+J/EgEJaGoKsWwoNqLBkCUPwjMsiUO1CTh28r/9LoaKYD2zsjPv0Eybzts0Is
1DEhDaxDIAbkZzU4uTLJB/zGOOtH9/NHyXa/+eSf/QegTYNWXHm0GgD+0+47jROk
tYqKiHvxiMxBHwS7MJvYuKgBlWmhTa6X0k4lYUDZlMwzR/FTjvV2p1dSx7/EDdNB
ZVShm2UQHmAb9t2X9TG8otTvYL7NFyQ1ycfD0QrFYbnRZUZQsXfvXuxK4UVDr71X
gArqvrEl/4tj+J2d0LKstQnqoE06c4r0m46m7nrLlGG1aO9UbZAfsUQfMssQl6Q2
lL41nMGtYSpWiEAk6ngJefih0qFamVHGZLWcCjpvTmMrAgMBAAE=
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Mixed into every demo digest, so changing this value makes every stored demo copy fail its
    /// integrity check.
    /// </summary>
    private const string TrialIntegritySalt = "TRIAL_INTEGRITY_SALT_PLACEHOLDER";
    private readonly string _folder;
    private readonly string _licensePath;
    private readonly string _trialPath;
    private readonly string _trialPathLocal;
    /// <summary>
    /// Opened under the current user's hive only, so the value is separate for each Windows user.
    /// </summary>
    private const string TrialRegistryPath = @"Software\CYRERA\MEP\License";
    private const string TrialRegistryValue = "TrialState";

    /// <summary>
    /// Private so that the single instance in Current is the only one; both folders are created up
    /// front so later reads and writes find them.
    /// </summary>
    private LicenseService()
    {
        _folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CYRERA MEP",
            "License");

        _licensePath = Path.Combine(_folder, "license.key");
        // Основна копія DEMO-стану в Roaming AppData.
        _trialPath = Path.Combine(_folder, "trial.json");

        // Додаткова копія DEMO-стану в локальному AppData. Разом із HKCU-регістром
        // це запасний засіб, якщо основний файл видалили.
        var localFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CYRERA MEP",
            "License");

        _trialPathLocal = Path.Combine(localFolder, "trial.cache");

        Directory.CreateDirectory(_folder);
        Directory.CreateDirectory(localFolder);
    }

    /// <summary>
    /// Created once when the type is first used, so the storage paths stay fixed for the life of
    /// the process.
    /// </summary>
    public static LicenseService Current { get; } = new();

    /// <summary>
    /// An installed key returns here even when it is not yet active or has expired, because those
    /// statuses still carry IsFull; only a key that fails validation or cannot be read leads to the
    /// demo check.
    /// </summary>
    public LicenseStatus Check()
    {
        var hardwareId = HardwareIdService.GetHardwareId();

        var installedLicense = TryReadInstalledLicense(hardwareId);
        if (installedLicense is not null)
            return installedLicense;

        return CheckTrial(hardwareId);
    }

    /// <summary>
    /// The key is saved only when it is full and usable today; a key that is valid but not yet
    /// started or already expired is reported and not stored. The trimmed text is written, matching
    /// how TryReadInstalledLicense reads it back.
    /// </summary>
    public LicenseStatus Activate(string licenseCode)
    {
        var hardwareId = HardwareIdService.GetHardwareId();
        var status = ValidateLicenseCode(licenseCode, hardwareId);

        if (!status.CanRun || !status.IsFull)
            return status;

        Directory.CreateDirectory(_folder);
        File.WriteAllText(_licensePath, licenseCode.Trim(), Encoding.UTF8);

        return status;
    }

    public string GetHardwareId()
    {
        return HardwareIdService.GetHardwareId();
    }

    /// <summary>
    /// Any exception, such as unreadable key text or a signature of the wrong size, becomes false,
    /// so the caller treats it as a bad signature.
    /// </summary>
    private static bool VerifyWithPublicKey(string publicKeyPem, byte[] payloadBytes, byte[] signatureBytes)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is absent, unreadable or holds a non-full key, which sends Check
    /// to the demo path.
    /// </summary>
    private LicenseStatus? TryReadInstalledLicense(string hardwareId)
    {
        if (!File.Exists(_licensePath))
            return null;

        try
        {
            var code = File.ReadAllText(_licensePath, Encoding.UTF8).Trim();
            var status = ValidateLicenseCode(code, hardwareId);
            return status.IsFull ? status : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns: empty input, format, base64,
    /// signature, product, machine, date parsing, then the date range.
    /// </summary>
    public LicenseStatus ValidateLicenseCode(string? code, string expectedHardwareId)
    {
        if (string.IsNullOrWhiteSpace(code))
            return Invalid(expectedHardwareId, T("License.Error.EmptyKey", "Ключ ліцензії порожній."));

        var parts = code.Trim().Split('.');
        // The tag is compared ordinally, so a different letter case fails as a bad format.
        if (parts.Length != 3 || !string.Equals(parts[0], "CYRERA3", StringComparison.Ordinal))
            return Invalid(expectedHardwareId, T("License.Error.BadFormat", "Невірний формат ключа."));

        byte[] payloadBytes;
        byte[] signatureBytes;

        try
        {
            // Either part failing to decode, for example with a length that leaves a remainder of
            // 1 after dividing by 4, is reported as a damaged key.
            payloadBytes = Base64UrlDecode(parts[1]);
            signatureBytes = Base64UrlDecode(parts[2]);
        }
        catch
        {
            return Invalid(expectedHardwareId, T("License.Error.Damaged", "Ключ пошкоджений."));
        }

        // Спочатку перевіряємо підпис вбудованим у програму публічним ключем,
        // а якщо не вдалося — публічним ключем генератора ліцензій.
        var signatureOk =
            VerifyWithPublicKey(PublicKeyPem, payloadBytes, signatureBytes) ||
            VerifyWithPublicKey(GeneratorPublicKeyPem, payloadBytes, signatureBytes);

        if (!signatureOk)
            return Invalid(expectedHardwareId, T("License.Error.BadSignature", "Підпис ліцензії недійсний."));

        var payload = Encoding.UTF8.GetString(payloadBytes);
        var data = ParsePayload(payload);

        var product = Get(data, "PRODUCT");
        var type = Get(data, "TYPE");
        // A field missing from the payload yields an empty string, so a key without HWID fails the
        // machine check below.
        var hwid = Get(data, "HWID").ToUpperInvariant();
        var client = Get(data, "CLIENT");

        if (!string.Equals(product, ProductId, StringComparison.OrdinalIgnoreCase))
            return Invalid(expectedHardwareId, T("License.Error.OtherProduct", "Цей ключ створений для іншої програми."));

        if (!string.Equals(hwid, expectedHardwareId, StringComparison.OrdinalIgnoreCase))
            return Invalid(expectedHardwareId, T("License.Error.OtherPc", "Ключ створений для іншого комп'ютера."));

        // Dates must match yyyy-MM-dd exactly; a month or day written without a leading zero fails
        // to parse.
        if (!DateTime.TryParseExact(Get(data, "START"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) ||
            !DateTime.TryParseExact(Get(data, "EXPIRE"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expire))
        {
            return Invalid(expectedHardwareId, T("License.Error.BadDates", "У ключі неправильні дати."));
        }

        // Local calendar date compared with date parts, so both the start day and the expiry day
        // count as licensed and the key stops working the day after expiry.
        var today = DateTime.Today;

        if (today < start.Date)
        {
            return new LicenseStatus
            {
                CanRun = false,
                IsFull = true,
                HardwareId = expectedHardwareId,
                ProductId = product,
                LicenseType = type,
                Client = client,
                StartDate = start,
                ExpireDate = expire,
                Message = string.Format(T("License.Starts", "Ліцензія починає діяти {0}."), start.ToString("dd.MM.yyyy"))
            };
        }

        if (today > expire.Date)
        {
            return new LicenseStatus
            {
                CanRun = false,
                IsFull = true,
                IsExpired = true,
                HardwareId = expectedHardwareId,
                ProductId = product,
                LicenseType = type,
                Client = client,
                StartDate = start,
                ExpireDate = expire,
                Message = string.Format(T("License.Ended", "Ліцензія закінчилась {0}."), expire.ToString("dd.MM.yyyy"))
            };
        }

        return new LicenseStatus
        {
            CanRun = true,
            IsFull = true,
            HardwareId = expectedHardwareId,
            ProductId = product,
            LicenseType = string.IsNullOrWhiteSpace(type) ? "FULL" : type,
            Client = client,
            StartDate = start,
            ExpireDate = expire,
            Message = string.Format(T("License.FullUntil", "FULL до {0}"), expire.ToString("dd.MM.yyyy"))
        };
    }

    /// <summary>
    /// Checks run in order: machine match, digest, clock rollback, expiry. Only the success path
    /// updates LastRunUtc and saves, so a failed check leaves the stored state as it was.
    /// </summary>
    private LicenseStatus CheckTrial(string hardwareId)
    {
        var state = LoadOrCreateTrial(hardwareId);
        var now = DateTime.UtcNow;

        if (!string.Equals(state.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseStatus
            {
                CanRun = false,
                HardwareId = hardwareId,
                ProductId = ProductId,
                Message = T("License.Error.TrialOtherPc", "Дані DEMO не відповідають цьому комп'ютеру.")
            };
        }

        if (!VerifyTrialIntegrity(state))
        {
            return new LicenseStatus
            {
                CanRun = false,
                HardwareId = hardwareId,
                ProductId = ProductId,
                Message = T("License.Error.TrialChanged", "Файл DEMO було змінено. Потрібна активація.")
            };
        }

        // Allows the clock to be up to 12 hours behind the last run. Example: last run at 20:00
        // UTC, now 09:00 the same day is 11 hours earlier and passes, while 07:00 is 13 hours
        // earlier and is blocked.
        if (now < state.LastRunUtc.AddHours(-12))
        {
            return new LicenseStatus
            {
                CanRun = false,
                HardwareId = hardwareId,
                ProductId = ProductId,
                Message = T("License.Error.ClockRollback", "Виявлено зміну системної дати назад. Потрібна активація.")
            };
        }

        var first = state.FirstRunUtc;
        var end = first.AddDays(TrialDays);
        // Rounded up and never negative. Example: 29.2 days to the end shows 30, 0.1 days shows 1,
        // and a negative span shows 0.
        var daysLeft = Math.Max(0, (int)Math.Ceiling((end - now).TotalDays));

        if (now > end)
        {
            return new LicenseStatus
            {
                CanRun = false,
                IsTrial = true,
                IsExpired = true,
                HardwareId = hardwareId,
                ProductId = ProductId,
                StartDate = state.FirstRunUtc.ToLocalTime().Date,
                ExpireDate = end.ToLocalTime().Date,
                TrialDaysLeft = 0,
                Message = T("License.Error.TrialExpired", "30-денний DEMO-період закінчився. Введіть ліцензійний ключ.")
            };
        }

        // Each successful run moves LastRunUtc forward and rewrites the digest, so the next
        // rollback check compares against this run.
        state.LastRunUtc = now;
        state.Integrity = CreateTrialIntegrity(state.FirstRunUtc, state.LastRunUtc, state.HardwareId);
        SaveTrial(state);

        return new LicenseStatus
        {
            CanRun = true,
            IsTrial = true,
            HardwareId = hardwareId,
            ProductId = ProductId,
            StartDate = state.FirstRunUtc.ToLocalTime().Date,
            ExpireDate = end.ToLocalTime().Date,
            TrialDaysLeft = daysLeft,
            Message = string.Format(T("License.DemoDays", "DEMO — залишилось {0} дн."), daysLeft)
        };
    }

    private TrialState LoadOrCreateTrial(string hardwareId)
    {
        // Читаємо всі відомі копії DEMO-стану. Серед копій цього ПК з коректною
        // цілісністю беремо МІНІМАЛЬНИЙ FirstRunUtc — це найраніший реальний запуск,
        // тож видалення однієї з копій не скидає 30-денний DEMO.
        var candidates = new List<TrialState>();
        var anyStorageExists = false;

        // Read order is roaming file, local file, registry; that order decides which copy is first
        // in the candidate list.
        TryLoadTrialFile(_trialPath, candidates, ref anyStorageExists);
        TryLoadTrialFile(_trialPathLocal, candidates, ref anyStorageExists);
        TryLoadTrialRegistry(candidates, ref anyStorageExists);

        // Copies from another machine or whose digest doesn't match their fields are dropped. When
        // all are dropped, the first parsed copy is returned unchanged below so CheckTrial rejects
        // it.
        var validForHwId = candidates
            .Where(x => string.Equals(x.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase)
                        && VerifyTrialIntegrity(x))
            .ToList();

        if (validForHwId.Count > 0)
        {
            var earliestFirstRun = validForHwId.Min(x => x.FirstRunUtc);
            // The latest LastRunUtc among valid copies is kept so the rollback check uses the
            // newest run recorded in any store. Example: copies with first runs on day 1 and day
            // 10 and last runs on day 12 and day 15 merge into day 1 and day 15.
            var latestLastRun = validForHwId.Max(x => x.LastRunUtc);

            var canonical = new TrialState
            {
                FirstRunUtc = earliestFirstRun,
                LastRunUtc = latestLastRun,
                HardwareId = hardwareId
            };
            canonical.Integrity = CreateTrialIntegrity(canonical.FirstRunUtc, canonical.LastRunUtc, canonical.HardwareId);
            // Перезаписуємо всі сховища єдиним каноничним станом (best-effort).
            SaveTrial(canonical);
            return canonical;
        }

        // Жодна копія не підходить для цього ПК.
        // Якщо прочитаний DEMO-стан існує, але він змінений або чужий,
        // новий DEMO-період не створюємо — повертаємо його для перевірки.
        if (anyStorageExists && candidates.Count > 0)
            return candidates[0];

        // Перший раз на цьому комп'ютері (сховищ не знайдено).
        var now = DateTime.UtcNow;
        // Reached when no copy could be parsed, including when a store exists but its content is
        // unreadable; the new demo period then starts at the current time and is written to all
        // stores.
        var created = new TrialState
        {
            FirstRunUtc = now,
            LastRunUtc = now,
            HardwareId = hardwareId
        };
        created.Integrity = CreateTrialIntegrity(created.FirstRunUtc, created.LastRunUtc, created.HardwareId);
        SaveTrial(created);

        return created;
    }

    /// <summary>
    /// The presence flag is set before parsing, so a corrupt or truncated file still counts as
    /// present storage. JSON that deserializes to null adds nothing.
    /// </summary>
    private static void TryLoadTrialFile(string path, ICollection<TrialState> target, ref bool storageWasPresent)
    {
        try
        {
            if (!File.Exists(path))
                return;

            storageWasPresent = true;

            var json = File.ReadAllText(path, Encoding.UTF8);
            // Uses default serializer options, matching SaveTrial, so property names must match
            // exactly in case.
            var state = JsonSerializer.Deserialize<TrialState>(json);

            if (state is not null)
                target.Add(state);
        }
        catch
        {
            // Файл пошкоджений або обрізаний; позначаємо, що сховище існувало.
            storageWasPresent = true;
        }
    }

    /// <summary>
    /// An empty or missing value counts as absent. Any exception is swallowed without marking the
    /// registry as present.
    /// </summary>
    private static void TryLoadTrialRegistry(ICollection<TrialState> target, ref bool storageWasPresent)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(TrialRegistryPath, writable: false);
            var json = key?.GetValue(TrialRegistryValue) as string;

            if (string.IsNullOrWhiteSpace(json))
                return;

            storageWasPresent = true;

            var state = JsonSerializer.Deserialize<TrialState>(json);
            if (state is not null)
                target.Add(state);
        }
        catch
        {
            // Регістр недоступний або значення пошкоджене — покладаємось на файли.
        }
    }

    /// <summary>
    /// The three writes are independent and their failures are ignored, so the state may end up in
    /// fewer than three stores.
    /// </summary>
    private void SaveTrial(TrialState state)
    {
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        TryWriteTrialFile(_trialPath, json);
        TryWriteTrialFile(_trialPathLocal, json);

        try
        {
            // Зберігаємо копію в HKCU (поточний користувач, без прав адміністратора).
            // Інші користувачі Windows мають свої власні DEMO-дані.
            using var key = Registry.CurrentUser.CreateSubKey(TrialRegistryPath);
            key.SetValue(TrialRegistryValue, json, RegistryValueKind.String);
        }
        catch
        {
            // Якщо регістр недоступний, файли все одно лишаються читаними для перевірки.
        }
    }

    private static void TryWriteTrialFile(string path, string json)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(path, json, Encoding.UTF8);
        }
        catch
        {
            // Якщо одну копію записати не вдалося, лишаються інші та регістр.
        }
    }
    
    /// <summary>
    /// Returns the localized text for the key, with the fallback provided for when no translation
    /// is available.
    /// </summary>
    private static string T(string key, string fallback)
    {
        return LocalizationService.Text(key, fallback);
    }

    /// <summary>
    /// Recomputes the digest from the stored fields and compares the bytes in fixed time; a null
    /// digest is compared as empty, and any difference in length or content fails.
    /// </summary>
    private static bool VerifyTrialIntegrity(TrialState state)
    {
        var expected = CreateTrialIntegrity(state.FirstRunUtc, state.LastRunUtc, state.HardwareId);

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(state.Integrity ?? ""));
    }

    /// <summary>
    /// The round-trip O format keeps full tick precision, so a change of even one tick in either
    /// timestamp changes the digest. The result is 64 uppercase hex characters.
    /// </summary>
    private static string CreateTrialIntegrity(DateTime first, DateTime last, string hardwareId)
    {
        var source = $"{first:O}|{last:O}|{hardwareId}|{TrialIntegritySalt}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Pairs are split on the pipe and then at the first equals sign, so a value may itself contain
    /// equals signs. Segments with no key are skipped, keys ignore case and a repeated key keeps
    /// its last value. Example: PRODUCT=A|HWID=b gives PRODUCT to A and HWID to b.
    /// </summary>
    private static Dictionary<string, string> ParsePayload(string payload)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in payload.Split('|'))
        {
            var index = part.IndexOf('=');
            if (index <= 0)
                continue;

            var key = part[..index].Trim();
            var value = part[(index + 1)..].Trim();
            result[key] = value;
        }

        return result;
    }

    private static string Get(IReadOnlyDictionary<string, string> data, string key)
    {
        // A missing key returns an empty string rather than null, so callers can compare and
        // transform the result directly.
        return data.TryGetValue(key, out var value) ? value : "";
    }

    /// <summary>
    /// Restores the standard base64 alphabet and the padding base64url leaves out. Example: a
    /// 22-character value gets two pad characters to reach 24; a remainder of 1 is left as is and
    /// decoding throws.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');

        switch (base64.Length % 4)
        {
            case 2:
                base64 += "==";
                break;

            case 3:
                base64 += "=";
                break;
        }

        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// IsFull stays false, so TryReadInstalledLicense discards this status and Activate returns it
    /// without saving the key.
    /// </summary>
    private static LicenseStatus Invalid(string hardwareId, string message)
    {
        return new LicenseStatus
        {
            CanRun = false,
            IsFull = false,
            HardwareId = hardwareId,
            ProductId = ProductId,
            Message = message
        };
    }
}

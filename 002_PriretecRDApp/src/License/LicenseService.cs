using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.License;

/// <summary>
/// The licence server's verdict. <see cref="Valid"/> is the default value because Home lets a
/// connection through only when the status equals <c>default</c>.
/// </summary>
public enum LicenseStatus
{
    Valid,
    /// <summary>No number saved on this machine; the server is not asked.</summary>
    Missing,
    NotFound,
    Invalid,
    Expired,
    /// <summary>The server could not be asked or gave no usable answer.</summary>
    Network,
}

public sealed record LicenseCheckResult(LicenseStatus Status, string? Detail = null);

/// <summary>
/// Keeps the licence number on this machine and asks the licence server whether it is active
/// before a viewer connection. Only an explicit positive answer is <see cref="LicenseStatus.Valid"/>.
/// </summary>
public sealed class LicenseService
{
    /// <summary>Configuration key of the licence server's address (http origin).</summary>
    public const string ServerKey = "LicenseServer";

    /// <summary>For tests: when set, the number is kept here instead of the user profile.</summary>
    public static string? OverrideFilePath { get; set; }

    public static string FilePath => OverrideFilePath is { Length: > 0 } path
        ? path
        // Create: on a fresh profile the folder may not exist yet, and an empty path would put
        // the file in the working directory.
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Priretec.RD", "license.txt");

    private sealed record Answer(bool Valid, string? Status);

    private readonly string? _server;
    private readonly ILogger<LicenseService> _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly object _gate = new();
    private string? _saved;
    private bool _loaded;

    public LicenseService(IConfiguration configuration, ILogger<LicenseService> log)
    {
        _server = configuration[ServerKey];
        _log = log;
    }

    /// <summary>Read once and then cached, because the licence page asks on every render.</summary>
    public string? GetSavedLicense()
    {
        lock (_gate)
        {
            if (!_loaded)
            {
                _saved = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null;
                _loaded = true;
            }
            return _saved;
        }
    }

    /// <summary>Throws when the file cannot be written; the page reports it.</summary>
    public void SaveLicense(string number)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, number);
            _saved = number;
            _loaded = true;
        }
    }

    public Task<LicenseCheckResult> CheckSavedAsync() =>
        GetSavedLicense() is { Length: > 0 } number
            ? CheckAsync(number)
            : Task.FromResult(new LicenseCheckResult(LicenseStatus.Missing));

    public async Task<LicenseCheckResult> CheckAsync(string licenseNumber)
    {
        if (!Uri.TryCreate(_server, UriKind.Absolute, out var server))
            return new LicenseCheckResult(LicenseStatus.Network, $"no licence server is configured ({ServerKey})");

        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(server, "/api/license/check"),
                new { license = licenseNumber.Trim() });
            if (!response.IsSuccessStatusCode)
                return new LicenseCheckResult(LicenseStatus.Network, $"HTTP {(int)response.StatusCode}");

            var answer = await response.Content.ReadFromJsonAsync<Answer>();
            if (answer is { Valid: true })
                return new LicenseCheckResult(LicenseStatus.Valid);

            var status = answer?.Status switch
            {
                "expired" => LicenseStatus.Expired,
                "invalid" => LicenseStatus.Invalid,
                _ => LicenseStatus.NotFound,
            };
            _log.LogInformation("Licence refused by the server: {Status}", answer?.Status ?? "no status");
            return new LicenseCheckResult(status, answer?.Status);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new LicenseCheckResult(LicenseStatus.Network, ex.Message);
        }
    }

    public static string Describe(LicenseCheckResult r) => r.Status switch
    {
        LicenseStatus.Valid => "لایسنس معتبر است.",
        LicenseStatus.Missing => "هنوز شماره لایسنسی ذخیره نشده است. از صفحه‌ی لایسنس شماره را وارد و ذخیره کنید.",
        LicenseStatus.NotFound => "این شماره لایسنس در سامانه لایسنس یافت نشد؛ بدون لایسنس معتبر، اتصال برقرار نمی‌شود.",
        LicenseStatus.Invalid => "این شماره لایسنس معتبر نیست؛ بدون لایسنس معتبر، اتصال برقرار نمی‌شود.",
        LicenseStatus.Expired => "مهلت این لایسنس به پایان رسیده است؛ بدون لایسنس معتبر، اتصال برقرار نمی‌شود.",
        _ => "سامانه لایسنس در دسترس نیست. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.",
    };
}

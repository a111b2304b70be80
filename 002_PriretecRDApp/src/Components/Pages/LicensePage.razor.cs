/*
 * Code-behind for a Blazor license page: it fills the input with any saved license, then lets the
 * user save the trimmed value locally or check it through LicenseService. Both actions reject
 * blank input, and every outcome goes through Show.
 */
using Microsoft.AspNetCore.Components;
using Priretec.RD.License;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Components.Pages;

public partial class LicensePage
{
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private ILogger<LicensePage> Log { get; set; } = default!;

    private string _input = "";
    private string _message = "";
    /// <summary>
    /// Chooses error or success styling for _message.
    /// </summary>
    private bool _messageIsError;
    private bool _busy;

    protected override void OnInitialized()
    {
        // A null saved license becomes an empty string, so later Trim calls never see null.
        _input = License.GetSavedLicense() ?? "";
    }

    private void Save()
    {
        var v = _input.Trim();
        if (v.Length == 0) { Show("لطفاً شماره لایسنس را وارد کنید.", isError: true); return; }
        try
        {
            License.SaveLicense(v);
            // Writes the trimmed value back, so the field shows exactly what was saved.
            _input = v;
            Show("شماره لایسنس به‌صورت لوکال ذخیره شد.", isError: false);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to save license locally");
            Show("ذخیره لایسنس ناموفق بود.", isError: true);
        }
    }

    private async Task CheckNow()
    {
        var v = _input.Trim();
        if (v.Length == 0) { Show("لطفاً شماره لایسنس را وارد کنید.", isError: true); return; }

        _busy = true;
        _message = "";
        // Re-renders before the await, so the busy state and cleared message appear while the
        // check runs.
        StateHasChanged();
        var result = await License.CheckAsync(v);
        _busy = false;

        // A failed / unreachable server check surfaces here as Network.
        if (result.Status == LicenseStatus.Network)
            Log.LogWarning("License server check failed: {Detail}", result.Detail);

        // Any status other than Valid, including Network, is shown as an error.
        Show(LicenseService.Describe(result), isError: result.Status != LicenseStatus.Valid);
    }

    private void Show(string message, bool isError)
    {
        _message = message;
        _messageIsError = isError;
        // Needed because Show runs from event handlers and after awaits, where Blazor would not
        // otherwise refresh.
        StateHasChanged();
    }
}

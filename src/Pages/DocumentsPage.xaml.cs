/*
 * Runs the document-photo step of a registration, with one row per entry in DocumentTypes.All.
 * Each row captures a camera photo, prepares it with PhotoPreparer, rejects it if it is not sharp
 * enough, and uploads it through ApiClient. Successful uploads are recorded in
 * AppState.Current.UploadedDocuments, which RefreshProgress reads to mark rows done, update the
 * counter and bar, and enable submit once every type is uploaded. The shared _busy flag, set
 * through SetBusy, ignores new captures and disables the buttons and rows while an upload or
 * submit runs. Submitting stores the returned application id and moves to the status route.
 */
using TaxiDriverApp.Controls;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Pages;

public partial class DocumentsPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Keyed by document type and filled from DocumentTypes.All in the constructor, so lookups in
    /// CaptureAsync and RefreshProgress rely on types drawn from that list.
    /// </summary>
    private readonly Dictionary<string, DocumentRow> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// True while an upload or submit is in flight; CaptureAsync returns at once while it is set,
    /// and submit stays disabled.
    /// </summary>
    private bool _busy;

    public DocumentsPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;

        HeaderHost.Content = new StepHeader(StepHeader.StepNumber(5), "وێنەکان", "هەموو حەوت وێنەکە پێویستە");
        SubmitButton.Text = "ناردن بۆ پێداچوونەوە";
        BackButton.Text = "گەڕانەوە";

        foreach (var docType in DocumentTypes.All)
        {
            // foreach gives each iteration its own variable, so each row's callback uploads its
            // own document type.
            var row = new DocumentRow(docType, () => CaptureAsync(docType));
            _rows[docType] = row;
            DocumentList.Add(row.View);
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Progress is re-read on every appearance because UploadedDocuments lives in shared app
        // state rather than on this page.
        RefreshProgress();
    }

    private async Task CaptureAsync(string docType)
    {
        if (_busy)
        {
            return;
        }

        var registrationId = AppState.Current.RegistrationId;
        // Without a registration id an upload has nothing to attach to, so the user is sent back
        // to the start route.
        if (string.IsNullOrEmpty(registrationId))
        {
            await Routes.GoAsync("//startup");
            return;
        }

        var picker = MediaPicker.Default;
        if (!picker.IsCaptureSupported)
        {
            ShowGeneralError("ڕێگەپێدانی کامێرا پێویستە.");
            return;
        }

        // The camera permission is requested only when it is not already granted; any result other
        // than Granted after that stops with the camera error.
        var permission = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (permission != PermissionStatus.Granted)
        {
            permission = await Permissions.RequestAsync<Permissions.Camera>();
        }

        if (permission != PermissionStatus.Granted)
        {
            ShowGeneralError("ڕێگەپێدانی کامێرا پێویستە.");
            return;
        }

        FileResult? photo;
        try
        {
            photo = await picker.CapturePhotoAsync();
        }
        catch (FeatureNotSupportedException)
        {
            ShowGeneralError("ڕێگەپێدانی کامێرا پێویستە.");
            return;
        }
        catch (PermissionException)
        {
            ShowGeneralError("ڕێگەپێدانی کامێرا پێویستە.");
            return;
        }

        // A null result means the capture was cancelled, so nothing changes and no error is shown.
        if (photo is null)
        {
            return;
        }

        var row = _rows[docType];
        SetBusy(true);
        row.SetUploading();

        try
        {
            PreparedPhoto? prepared;
            // The raw capture stream is disposed once preparation finishes; only the prepared
            // bytes are uploaded.
            await using (var raw = await photo.OpenReadAsync())
            {
                prepared = await PhotoPreparer.PrepareAsync(raw);
            }

            if (prepared is null)
            {
                row.SetFailed();
                ShowGeneralError("هەڵەیەک ڕوویدا. تکایە دووبارە هەوڵبدەرەوە.");
                return;
            }

            // Photos scoring below MinSharpness are rejected before upload and the row is marked
            // blurry instead of failed.
            if (prepared.Sharpness < PhotoPreparer.MinSharpness)
            {
                row.SetBlurry();
                ShowGeneralError("وێنەکە ڕوون نییە. کامێراکە پاکبکەرەوە و دووبارە وێنە بگرە.");
                return;
            }

            using var stream = new MemoryStream(prepared.Bytes);
            var result = await _api.UploadDocumentAsync(registrationId, docType, stream, DateTime.UtcNow);

            if (!result.IsSuccess)
            {
                // A server blurry_image code is treated like the local sharpness rejection, while
                // any other failure marks the row failed and shows the server's message.
                var blurry = result.Error?.Code == "blurry_image";
                if (blurry)
                {
                    row.SetBlurry();
                }
                else
                {
                    row.SetFailed();
                }

                ShowGeneralError(blurry
                    ? "وێنەکە ڕوون نییە. کامێراکە پاکبکەرەوە و دووبارە وێنە بگرە."
                    : result.Message);
                return;
            }

            AppState.Current.UploadedDocuments.Add(docType);
            row.SetDone();
            GeneralError.IsVisible = false;
        }
        finally
        {
            // Runs on every exit after a photo exists, including the early returns for failed
            // preparation and blur, so controls are re-enabled, progress is recomputed and the
            // cached photo is removed.
            SetBusy(false);
            RefreshProgress();
            TryDeleteCached(photo);
        }
    }

    private static void TryDeleteCached(FileResult photo)
    {
        try
        {
            if (!string.IsNullOrEmpty(photo.FullPath) && File.Exists(photo.FullPath))
            {
                File.Delete(photo.FullPath);
            }
        }
        catch (IOException)
        {
            // Cache cleanup is best effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Cache cleanup is best effort.
        }
    }

    /// <summary>
    /// Only ever marks rows done and never resets them, so a blurry or failed row keeps that state
    /// until a later upload succeeds. For example, if All has 7 entries and 5 are uploaded, the bar
    /// shows 5/7, about 0.71, and submit stays disabled.
    /// </summary>
    private void RefreshProgress()
    {
        var done = 0;
        foreach (var type in DocumentTypes.All)
        {
            if (AppState.Current.UploadedDocuments.Contains(type))
            {
                _rows[type].SetDone();
                done++;
            }
        }

        var total = DocumentTypes.All.Length;
        ProgressLabel.Text = $"{done} لە {total} تەواوبووە";
        ProgressBarView.Progress = (double)done / total;
        SubmitButton.IsEnabled = done == total && !_busy;
    }

    private async void OnSubmitClicked(object? sender, EventArgs e)
    {
        var registrationId = AppState.Current.RegistrationId;
        if (string.IsNullOrEmpty(registrationId))
        {
            await Routes.GoAsync("//startup");
            return;
        }

        SetBusy(true);
        try
        {
            var result = await _api.SubmitAsync(registrationId);
            if (!result.IsSuccess)
            {
                ShowGeneralError(result.Message);
                return;
            }

            // A successful result is expected to carry a Value holding the new application id.
            AppState.Current.ApplicationId = result.Value!.ApplicationId;
            await Routes.GoAsync("//status");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // When busy ends, submit is enabled again only if the uploaded count equals the number of
        // document types.
        SubmitButton.IsEnabled = !busy && AppState.Current.UploadedDocuments.Count == DocumentTypes.All.Length;
        BackButton.IsEnabled = !busy;
        foreach (var row in _rows.Values)
        {
            row.SetEnabled(!busy);
        }
    }

    private void ShowGeneralError(string message)
    {
        GeneralError.Text = message;
        GeneralError.IsVisible = true;
    }

    /// <summary>
    /// Goes back to the OTP page when that step was required, and otherwise to the details page.
    /// </summary>
    private static string PreviousRoute => AppState.Current.OtpRequired ? "//otp" : "//details";

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Routes.GoAsync(PreviousRoute);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back behaviour, and the navigation is queued on
        // the main thread because this override is synchronous and cannot await.
        MainThread.BeginInvokeOnMainThread(async () => await Routes.GoAsync(PreviousRoute));
        return true;
    }
}

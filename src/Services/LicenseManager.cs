/*
 * Decides whether the app runs as an active trial, an expired trial or a licensed copy, and
 * publishes the result as the observable State. CheckRealLicenseState works offline from stored
 * values: a last-check timestamp that blocks a clock set backwards, a saved key with its last
 * validation time, or a trial start kept both in secure storage and in the current user's
 * registry. Activate and Deactivate call the license API over the shared HttpClient, then save or
 * delete the key, instance id and validation time that the launch check reads. When the last
 * validation is over 30 days old, the launch check starts BackgroundValidateAsync without awaiting
 * it, and that task applies its result on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace CustomVKBw.Services;

/// <summary>
/// Пробный период 7 дней. Серверная валидация через LemonSqueezy API.
/// Два независимых слоя хранения периода (безопасное хранилище + реестр) против обхода сидом времени.
/// </summary>
public class LicenseManager : System.ComponentModel.INotifyPropertyChanged
{
    // Базовая ссылка на кастомный чекаут магазина (без параметров).
    public const string PurchaseCheckoutUrl = "https://store.example/checkout/buy/YOUR_PRODUCT_ID";

    /// <summary>
    /// Seven days in seconds, 604800. Every timestamp here is Unix seconds in UTC, so elapsed times
    /// are compared directly against these constants.
    /// </summary>
    private const int TrialDurationSeconds = 7 * 24 * 3600;
    /// <summary>
    /// Past 2592000 seconds a background validation is started while the copy stays licensed. Past
    /// the 3888000-second grace period the launch check reports TrialExpired until a successful
    /// validation refreshes the timestamp.
    /// </summary>
    private const long ValidationIntervalSeconds = 30 * 24 * 3600L; // 30 дней
    private const long OfflineGracePeriodSeconds = 45 * 24 * 3600L; // 45 дней офлайн

    // Ключи хранения: совместимы с остальным кодом.
    private const string KeyTrialStartDate = "trialStartDate";
    /// <summary>
    /// Activate writes all three of these together and Deactivate deletes all three.
    /// BackgroundValidateAsync deletes only the key and the instance id when the server refuses.
    /// </summary>
    private const string KeyLicenseKey = "licenseKey";
    private const string KeyLicenseInstanceId = "licenseInstanceId";
    private const string KeyLicenseLastValidation = "licenseLastValidation";
    private const string KeyLastCheckDate = "lastCheckDate";

    // Резервный слой в реестре Windows.
    private const string RegistryBackupKeyPath = @"Software\EasyGlifi";
    private const string RegistryTrialValueName = "sys_cfg_ud_ts";

    /// <summary>
    /// One client is shared by every request. A request that exceeds 15 seconds throws: Activate
    /// and Deactivate report that as lic_err_unknown, and the background check ignores it.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Holds ActiveTrial(7) only until CheckRealLicenseState runs. Every assignment through State
    /// raises PropertyChanged, even when the value has not changed.
    /// </summary>
    private LicenseState _state = LicenseState.ActiveTrial(7);
    public LicenseState State
    {
        get => _state;
        private set { _state = value; OnPropertyChanged(nameof(State)); }
    }

    public void OpenPurchasePage()
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser. Any failure to
            // start it is swallowed, so this call never throws.
            Process.Start(new ProcessStartInfo { FileName = PurchaseCheckoutUrl, UseShellExecute = true });
        }
        catch (Exception) { }
    }

    /// <summary>Вызывается из App.OnStartup. Синхронное, мгновенное определение состояния (без сети).</summary>
    public void CheckLicenseOnLaunch()
    {
        // Does the same work as CheckRealLicenseState. No request is awaited here, although an
        // overdue validation may be started in the background.
        CheckRealLicenseState();
    }

    /// <summary>
    /// Мгновенное определение состояния лицензии без привязки к жёстким путям:
    ///  триал — сравнение метки времени старта с текущим UTC (с восстановлением из реестра),
    ///  ключ — наличие сохранённого active-ключа, ремедиация Anti-Rollback.
    /// </summary>
    public void CheckRealLicenseState()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Ремедиация сценария back-date + рестарт: если сохранённая контрольная точка старше текущего
        // UTC, считаем, что время было перекручено назад — триал истёк деактивированным.
        string? lastCheckStr = SecureStorageHelper.Read(KeyLastCheckDate);
        // A missing or unparsable checkpoint skips the rollback test. Because this test runs
        // before the key branch, a clock earlier than the last check yields TrialExpired even when
        // a key is saved.
        if (lastCheckStr != null && double.TryParse(lastCheckStr, CultureInfo.InvariantCulture, out double lastCheckVal))
        {
            if (now < lastCheckVal)
            {
                State = LicenseState.TrialExpired;
                // Returning before the save below keeps the later checkpoint in place, so every
                // launch stays expired until the clock passes that checkpoint again.
                return;
            }
        }
        // Recorded on each launch that passes the rollback test, so the next launch compares
        // against this run's time.
        SecureStorageHelper.Save(KeyLastCheckDate, now.ToString(CultureInfo.InvariantCulture));

        // Активированный лицензионный ключ перекрывает триал: проверяем кэш валидации
        // (фоновое обновление у 30 дней, жёсткий блок после 45 дней офлайн).
        string? licensedKey = SecureStorageHelper.Read(KeyLicenseKey);
        if (!string.IsNullOrEmpty(licensedKey))
        {
            string? valStr = SecureStorageHelper.Read(KeyLicenseLastValidation);
            // A missing or unreadable validation time counts as now. That means zero elapsed time,
            // which gives FullyLicensed.
            double lastVal = valStr != null && double.TryParse(valStr, CultureInfo.InvariantCulture, out var v) ? v : now;
            // Example: a validation 31 days ago starts a background validation and stays
            // FullyLicensed. One 46 days ago also starts it but sets TrialExpired now; a Valid
            // reply later sets State back to FullyLicensed.
            if (now - lastVal > ValidationIntervalSeconds)
                _ = BackgroundValidateAsync(licensedKey);
            if (now - lastVal > OfflineGracePeriodSeconds)
                State = LicenseState.TrialExpired;
            else
                State = LicenseState.FullyLicensed;
            return;
        }

        // Триал без ключа: берём метку из двух слоёв хранения.
        double? secureTs = null;
        string? secureStr = SecureStorageHelper.Read(KeyTrialStartDate);
        if (secureStr != null && double.TryParse(secureStr, CultureInfo.InvariantCulture, out var secVal))
            secureTs = secVal;

        // Zero means no usable registry value, because ReadRegistryTrialStart returns 0 on any
        // failure.
        double regTs = ReadRegistryTrialStart();
        if (secureTs == null && regTs > 0)
        {
            // Безопасное хранилище пустое, но в реестре есть метка — восстанавливаем её
            // (стирание appsettings/DPAPI не сбрасывает триал).
            secureTs = regTs;
            // Writing the start back into secure storage means the next launch finds it there
            // without needing the registry.
            SecureStorageHelper.Save(KeyTrialStartDate, regTs.ToString(CultureInfo.InvariantCulture));
        }

        if (secureTs != null)
        {
            double elapsed = now - secureTs.Value;
            if (elapsed >= TrialDurationSeconds)
            {
                State = LicenseState.TrialExpired;
            }
            else
            {
                // Days left are rounded up. With 90000 seconds elapsed, (604800 - 90000) / 86400
                // is about 5.96, shown as 6; right at the start the result is exactly 7.
                int remaining = Math.Max(0, (int)Math.Ceiling((TrialDurationSeconds - elapsed) / 86400.0));
                State = LicenseState.ActiveTrial(remaining);
            }
        }
        else
        {
            // Первый запуск: фиксируем старт триала в оба слоя хранения.
            string timeStr = now.ToString(CultureInfo.InvariantCulture);
            // Both layers get the same value, so either one alone can restore the trial start
            // later.
            SecureStorageHelper.Save(KeyTrialStartDate, timeStr);
            WriteRegistryTrialStart(now);
            State = LicenseState.ActiveTrial(7);
        }
    }

    /// <summary>
    /// Валидация и активация лицензионного ключа через LemonSqueezy API.
    /// </summary>
    public async System.Threading.Tasks.Task<(bool Success, string Message)> Activate(string key)
    {
        // A null key becomes empty and is rejected with the lic_err_empty message key before any
        // network call.
        string trimmedKey = key?.Trim() ?? "";
        if (string.IsNullOrEmpty(trimmedKey))
            return (false, "lic_err_empty");

        // Falls back to a fixed name when the machine name is blank, so the request always carries
        // an instance name.
        string instanceName = string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows-PC" : Environment.MachineName;

        string jsonBody = JsonSerializer.Serialize(new
        {
            license_key = trimmedKey,
            instance_name = instanceName
        });

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.lemonsqueezy.com/v1/licenses/activate");
            request.Headers.Add("Accept", "application/json");
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await Http.SendAsync(request);
            // The HTTP status code is not inspected. The outcome comes only from the JSON body,
            // and that body's error text becomes the returned message.
            string responseContent = await response.Content.ReadAsStringAsync();
            // Deserialize returns null for a literal null body. Malformed JSON throws
            // JsonException, which ends in lic_err_decode.
            var lsResponse = JsonSerializer.Deserialize<LSActivateResponse>(responseContent);

            if (lsResponse is not null)
            {
                // Success needs both the activated flag and an instance id, because Deactivate and
                // the background validation both read the saved instance id.
                if (lsResponse.Activated && !string.IsNullOrEmpty(lsResponse.Instance?.Id))
                {
                    string validationTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                    SecureStorageHelper.Save(KeyLicenseKey, trimmedKey);
                    SecureStorageHelper.Save(KeyLicenseInstanceId, lsResponse.Instance.Id!);
                    // Saving the validation time here starts the 30- and 45-day windows from the
                    // moment of activation.
                    SecureStorageHelper.Save(KeyLicenseLastValidation, validationTime);

                    State = LicenseState.FullyLicensed;
                    // Returned messages are localization keys, except server error text, which is
                    // passed through exactly as received.
                    return (true, "lic_success_activation");
                }
                else if (!string.IsNullOrWhiteSpace(lsResponse.Error))
                {
                    return (false, lsResponse.Error!);
                }
                else
                {
                    return (false, "lic_err_invalid");
                }
            }
            else
            {
                return (false, "lic_err_decode");
            }
        }
        catch (JsonException)
        {
            return (false, "lic_err_decode");
        }
        catch
        {
            // Any other exception, including network failures and the 15-second timeout, gives
            // lic_err_unknown.
            return (false, "lic_err_unknown");
        }
    }

    public async System.Threading.Tasks.Task<(bool Success, string Message)> Deactivate()
    {
        string? licKey = SecureStorageHelper.Read(KeyLicenseKey);
        string? instId = SecureStorageHelper.Read(KeyLicenseInstanceId);
        // Both values are needed for the request body; if either is missing, nothing is sent.
        if (string.IsNullOrEmpty(licKey) || string.IsNullOrEmpty(instId))
            return (false, "lic_err_no_local");

        string jsonBody = JsonSerializer.Serialize(new
        {
            license_key = licKey,
            instance_id = instId
        });

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.lemonsqueezy.com/v1/licenses/deactivate");
            request.Headers.Add("Accept", "application/json");
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await Http.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            var lsResponse = JsonSerializer.Deserialize<LSDeactivateResponse>(responseContent);

            if (lsResponse is not null)
            {
                // The server's "instance does not exist" reply is treated like a successful
                // deactivation, so local data is still cleared when the activation is already gone
                // on the server.
                if (lsResponse.Deactivated || lsResponse.Error == "License key instance does not exist.")
                {
                    SecureStorageHelper.Delete(KeyLicenseKey);
                    SecureStorageHelper.Delete(KeyLicenseInstanceId);
                    SecureStorageHelper.Delete(KeyLicenseLastValidation);

                    // Runs after the deletes so the recheck finds no key and computes the trial
                    // state from the stored trial start.
                    CheckRealLicenseState();
                    return (true, "lic_success_deactivation");
                }
                else
                {
                    return (false, !string.IsNullOrWhiteSpace(lsResponse.Error) ? lsResponse.Error! : "lic_err_deact_fail");
                }
            }
            else
            {
                return (false, "lic_err_decode");
            }
        }
        catch (JsonException)
        {
            return (false, "lic_err_decode");
        }
        catch
        {
            return (false, "lic_err_unknown");
        }
    }

    /// <summary>
    /// Фоновая тихая валидация в 30-дневном интервале (fire-and-forget).
    /// Если сервер прислал финальный отказ (ключ недействителен / не найден) — сжигает локальный кэш.
    /// Сетевые ошибки и таймауты игнорируются (обрабатываются 45-дневным оффлайн-лимитом).
    /// </summary>
    private async System.Threading.Tasks.Task BackgroundValidateAsync(string key)
    {
        string? instId = SecureStorageHelper.Read(KeyLicenseInstanceId);
        // Without an instance id there is nothing to validate, and the state already set by the
        // caller stays.
        if (string.IsNullOrEmpty(instId))
            return;

        string jsonBody = JsonSerializer.Serialize(new { license_key = key, instance_id = instId });
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.lemonsqueezy.com/v1/licenses/validate");
            request.Headers.Add("Accept", "application/json");
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            var lsResponse = JsonSerializer.Deserialize<LSValidateResponse>(responseContent);
            if (lsResponse == null)
                return;

            // Явный отказ сервера (ключ отозван / просрочен) сжигает кэш.
            RunOnUiThread(() =>
            {
                // State is set on the UI thread so change notifications reach bindings from that
                // thread. A refusal needs both Valid false and a non-empty error; a reply with
                // neither leaves everything unchanged.
                if (!lsResponse.Valid && !string.IsNullOrEmpty(lsResponse.Error))
                {
                    SecureStorageHelper.Delete(KeyLicenseKey);
                    SecureStorageHelper.Delete(KeyLicenseInstanceId);
                    // The validation time is left in place, but with the key gone the next launch
                    // takes the trial path.
                    State = LicenseState.TrialExpired;
                    return;
                }

                if (lsResponse.Valid)
                {
                    string newTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                    // Refreshing the timestamp restarts both the 30-day and the 45-day windows.
                    SecureStorageHelper.Save(KeyLicenseLastValidation, newTime);
                    State = LicenseState.FullyLicensed;
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// Kept out of BackgroundValidateAsync, so that method compiles without WPF's assemblies, as in
    /// the Linux test runs, where a launch past 30 days starts it. With no Application nothing runs.
    /// </summary>
    private static void RunOnUiThread(Action action) => Application.Current?.Dispatcher.Invoke(action);

    // --- Резервный слой хранения триала в реестре Windows ---

    private static double ReadRegistryTrialStart()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryBackupKeyPath, false);
            // The value must be a string holding an invariant-culture number; any other type or
            // text gives 0.
            if (key?.GetValue(RegistryTrialValueName) is string s &&
                double.TryParse(s, CultureInfo.InvariantCulture, out double result))
                return result;
        }
        catch { }
        // Zero also covers a missing key or value and any registry exception, and the caller reads
        // it as absent.
        return 0;
    }

    private static void WriteRegistryTrialStart(double timestamp)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryBackupKeyPath, true);
            // Stored as an invariant-culture string to match how ReadRegistryTrialStart parses it.
            // Write failures are ignored, which leaves secure storage as the only layer.
            key?.SetValue(RegistryTrialValueName, timestamp.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // The State setter passes the property name explicitly, so the raised event always names
        // State.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}

/*
 * Supplies interface text in English or Russian by key and reports which language is in effect.
 * AppLanguage holds the user's choice. Setting it runs UpdateCurrentLanguage, which turns "auto"
 * into a language from the operating system's UI culture and changes CurrentLanguage only when the
 * result differs. String then reads the table chosen by CurrentLanguage, falls back to the English
 * table, and finally returns the key itself. Both tables are static and shared by every instance,
 * and the message keys returned by LicenseManager, such as lic_err_empty, are entries in them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CustomVKBw.Services;

/// <summary>
/// Raises PropertyChanged with property names so bound text can refresh after a language switch.
/// The only per-instance state is the two language fields.
/// </summary>
public class LocalizationManager : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// "auto" means follow the system language. Any other value is taken as a language code exactly
    /// as it stands.
    /// </summary>
    private string _appLanguage = "auto";
    /// <summary>
    /// The getter returns the stored choice, not the resolved language, so it can read "auto" while
    /// CurrentLanguage is "ru".
    /// </summary>
    public string AppLanguage
    {
        get => _appLanguage;
        set
        {
            _appLanguage = value;
            // Resolving before the notification below means listeners that read CurrentLanguage or
            // call String already see the new language.
            UpdateCurrentLanguage();
            // Raised on every assignment, even when the value is the same as before.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Starts as "en", but the constructor replaces it from the system culture. String reads this
    /// field to pick a table.
    /// </summary>
    private string _currentLanguage = "en";
    public string CurrentLanguage
    {
        get => _currentLanguage;
        // Only UpdateCurrentLanguage assigns this. Besides its own notification it raises
        // AppLanguage, so setting AppLanguage to a value that changes the language notifies
        // AppLanguage twice: once from here and once from that setter.
        private set
        {
            _currentLanguage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AppLanguage)); // Notify AppLanguage to update UI too
        }
    }

    public LocalizationManager()
    {
        // _appLanguage is always "auto" at this point, so this branch always runs. It writes the
        // field directly and raises no events during construction.
        if (_appLanguage == "auto")
        {
            string sysLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Uses the same mapping as UpdateCurrentLanguage: a UI culture of kk-KZ gives "kk" and
            // therefore Russian, while uk-UA or de-DE give English.
            _currentLanguage = sysLang == "ru" || sysLang == "kk" ? "ru" : "en";
        }
    }

    /// <summary>
    /// Entries use indexer assignment, so a repeated key silently keeps the last value instead of
    /// throwing. Texts containing {0} come back unformatted from String, and the caller must fill
    /// the placeholder. Some keys, such as help_kb_1 and inst_kbd_1, hold identical text under two
    /// names.
    /// </summary>
    private static readonly Dictionary<string, string> _en = new()
    {
        // Tray
        ["settings"] = "Settings...",
        ["quit"] = "Quit",
        ["show_keyboard"] = "Show Keyboard",
        ["hide_keyboard"] = "Hide Keyboard",
        ["keyboard_size"] = "Keyboard Size",
        ["compact"] = "Compact",
        ["full"] = "Full",
        // Tabs headers
        ["general_tab"] = "General",
        ["palettes_tab"] = "Sets",
        // General tab
        ["language"] = "Interface Language",
        ["system_auto"] = "System (Auto)",
        ["english"] = "English",
        ["russian"] = "Russian",
        ["factory_reset"] = "Reset to Factory Defaults",
        ["check_updates"] = "Check for Updates...",
        ["checking_updates"] = "Checking...",
        ["update_available"] = "Update available: {0}",
        ["update_available_prompt"] = "A new version ({0}) is available.\nOpen the download link?",
        ["update_not_available"] = "You have the latest version",
        ["update_error"] = "Could not check for updates",
        ["update_install"] = "Download Update",
        ["delete_palette_confirm"] = "Delete this set?",
        ["cancel"] = "Cancel",
        ["delete"] = "Delete",
        ["save"] = "Save",
        ["add_symbol"] = "Add Symbol",
        ["symbol_placeholder"] = "Symbol",
        ["palette_name_placeholder"] = "Set Name",
        // Presets list
        ["palettes_list"] = "Sets List",
        ["main_palette"] = "Main",
        ["additional_palette"] = "Additional",
        ["custom_palette"] = "Custom (Empty)",
        ["preset_kazakh_cyr"] = "Kazakh (Cyrillic)",
        ["preset_kazakh_lat"] = "Kazakh (Latin)",
        ["preset_turkish"] = "Turkish",
        ["preset_german"] = "German",
        ["preset_french"] = "French",
        ["preset_spanish"] = "Spanish",
        ["preset_vietnamese"] = "Vietnamese",
        ["preset_polish"] = "Polish",
        ["preset_romanian"] = "Romanian",
        ["preset_scandinavian"] = "Scandinavian",
        ["preset_middle_east"] = "Middle East",
        ["preset_african_latin"] = "African Latin",
        ["preset_indigenous"] = "Indigenous",
        ["preset_ipa"] = "IPA",
        ["preset_math"] = "Mathematics",
        ["preset_typography"] = "Typography/Currencies",
        ["palettes_hint"] = "Main: 1 set (green checkmark)\nAdditional: up to 2 (blue plus)",
        ["set_as_main"] = "Set as main",
        ["add_to_quick_access"] = "Add to quick access (up to 2)",
        ["save_palette"] = "Save",
        ["separate_custom"] = "Separate custom symbols",
        ["auto_hide_after_input"] = "Hide after input",
        ["launch_at_startup"] = "Launch at Windows startup",
        ["hotkeys_tab"] = "Hotkeys",
        ["hotkeys_hint"] = "Click a field and press a key combination.\nEsc or Backspace to clear. Requires at least one modifier (Ctrl/Alt/Win).",
        ["hotkey_toggle"] = "Toggle Keyboard",
        ["hotkey_palette1"] = "Set 1 (Main)",
        ["hotkey_palette2"] = "Set 2",
        ["hotkey_palette3"] = "Set 3",
        ["hotkeys_reset"] = "Reset Hotkeys to Defaults",
        ["hotkey_record_placeholder"] = "Press keys...",
        ["about_author"] = "by Ivan Petrov",
        ["about_version"] = "Version",
        ["keyboard_hint"] = "Long press a symbol to reorder. Right-click to delete.",
        ["about_app"] = "About App",
        ["how_to_use"] = "How to use?",
        ["how_to_use_title"] = "How to use?",
        ["help_keyboard_control"] = "Keyboard Control",
        ["inst_kbd_title"] = "Keyboard Control",
        ["help_kb_1"] = "Show/hide: Alt+Shift+K (configurable in Hotkeys)",
        ["inst_kbd_1"] = "Show/hide: Alt+Shift+K (configurable in Hotkeys)",
        ["help_kb_2"] = "Type: Click on a symbol",
        ["inst_kbd_2"] = "Type: Click on a symbol",
        ["help_kb_3"] = "Reorder: Long press (until animation) → drag",
        ["inst_kbd_3"] = "Reorder: Long press (until animation) → drag",
        ["help_kb_4"] = "Delete: Right-click on a symbol",
        ["inst_kbd_4"] = "Delete: Right-click on a symbol",
        ["help_symbol_sets"] = "Symbol Sets",
        ["inst_sets_title"] = "Symbol Sets",
        ["help_sets_1"] = "Switch: Alt+Shift+1 (Main set), Alt+Shift+2, Alt+Shift+3 (Additional)",
        ["inst_sets_1"] = "Switch: Alt+Shift+1 (Main set), Alt+Shift+2, Alt+Shift+3 (Additional)",
        ["help_sets_2"] = "Create new: 'Sets' tab → [+] Custom → Enter name → Save",
        ["inst_sets_2"] = "Create new: 'Sets' tab → [+] Custom → Enter name → Save",

        // License Manager (English)
        ["license_tab"] = "License",
        ["license_status"] = "Status",
        ["license_active_trial"] = "Trial — {0} days left",
        ["license_trial_expired"] = "Trial expired",
        ["license_fully_licensed"] = "Licensed",
        ["license_key_placeholder"] = "Enter license key",
        ["license_activate"] = "Activate",
        ["license_activating"] = "Activating...",
        ["license_purchase"] = "Purchase License",

        // New parity keys
        ["trial_expired"] = "Trial Expired",
        ["trial_expired_hint"] = "Open Settings from the system tray to activate",
        ["trial_active"] = "Trial Active",
        ["days_left"] = "days left",
        ["fully_licensed"] = "Fully Licensed",
        ["enter_license_key"] = "Enter License Key",
        ["activate"] = "Activate",
        ["deactivate_license"] = "Deactivate License (Unlink PC)",

        // Error messages (English)
        ["lic_err_empty"] = "License key cannot be empty.",
        ["lic_err_url"] = "System Error: Invalid validation URL.",
        ["lic_err_encoding"] = "System Error: Could not encode parameters.",
        ["lic_err_unknown"] = "Unknown server error occurred.",
        ["lic_success_activation"] = "Activation successful! 🎉",
        ["lic_err_invalid"] = "Invalid license key or activation failed.",
        ["lic_err_decode"] = "Could not process server response.",
        ["lic_err_no_local"] = "No local license found.",
        ["lic_success_deactivation"] = "License deactivated successfully.",
        ["lic_err_deact_fail"] = "Failed to unlink the license."
    };

    /// <summary>
    /// Russian texts under the English table's keys. A key missing here still resolves through the
    /// English fallback in String, so a key added only to _en shows English text in Russian mode.
    /// </summary>
    private static readonly Dictionary<string, string> _ru = new()
    {
        // Tray
        ["settings"] = "Настройки...",
        ["quit"] = "Выход",
        ["show_keyboard"] = "Показать клавиатуру",
        ["hide_keyboard"] = "Скрыть клавиатуру",
        ["keyboard_size"] = "Размер клавиатуры",
        ["compact"] = "Компактный",
        ["full"] = "Стандартный",
        // Tabs headers
        ["general_tab"] = "Основные",
        ["palettes_tab"] = "Наборы",
        // General tab
        ["language"] = "Язык интерфейса",
        ["system_auto"] = "Системный (Авто)",
        ["english"] = "Английский",
        ["russian"] = "Русский",
        ["factory_reset"] = "Сбросить к заводским настройкам",
        ["check_updates"] = "Проверить обновления...",
        ["checking_updates"] = "Проверка...",
        ["update_available"] = "Доступно обновление: {0}",
        ["update_available_prompt"] = "Доступна новая версия ({0}).\nПерейти к скачиванию?",
        ["update_not_available"] = "У вас последняя версия",
        ["update_error"] = "Не удалось проверить обновления",
        ["update_install"] = "Скачать обновление",
        ["delete_palette_confirm"] = "Удалить этот набор?",
        ["cancel"] = "Отмена",
        ["delete"] = "Удалить",
        ["save"] = "Сохранить",
        ["add_symbol"] = "Добавить символ",
        ["symbol_placeholder"] = "Символ",
        ["palette_name_placeholder"] = "Название набора",
        // Presets list
        ["palettes_list"] = "Список наборов",
        ["main_palette"] = "Основная",
        ["additional_palette"] = "Второстепенная",
        ["custom_palette"] = "Пустой набор",
        ["preset_kazakh_cyr"] = "Казахский (Кириллица)",
        ["preset_kazakh_lat"] = "Казахский (Латиница)",
        ["preset_turkish"] = "Турецкий",
        ["preset_german"] = "Немецкий",
        ["preset_french"] = "Французский",
        ["preset_spanish"] = "Испанский",
        ["preset_vietnamese"] = "Вьетнамский",
        ["preset_polish"] = "Польский",
        ["preset_romanian"] = "Румынский",
        ["preset_scandinavian"] = "Скандинавские",
        ["preset_middle_east"] = "Ближний Восток",
        ["preset_african_latin"] = "Африканская латиница",
        ["preset_indigenous"] = "Коренные языки",
        ["preset_ipa"] = "IPA (Фонетика)",
        ["preset_math"] = "Математика",
        ["preset_typography"] = "Типографика/Валюты",
        ["palettes_hint"] = "Основной: 1 набор (зелёная галочка)\nДополнительные: до 2 (синий плюс)",
        ["set_as_main"] = "Сделать основным",
        ["add_to_quick_access"] = "Добавить в быстрый доступ (до 2)",
        ["save_palette"] = "Сохранить",
        ["separate_custom"] = "Разделять пользовательские символы",
        ["auto_hide_after_input"] = "Скрывать после ввода",
        ["launch_at_startup"] = "Запускать вместе с Windows",
        ["hotkeys_tab"] = "Горячие клавиши",
        ["hotkeys_hint"] = "Нажмите на поле и введите комбинацию клавиш.\nEsc или Backspace для сброса. Нужен хотя бы один модификатор (Ctrl/Alt/Win).",
        ["hotkey_toggle"] = "Показать/скрыть клавиатуру",
        ["hotkey_palette1"] = "Набор 1 (Основной)",
        ["hotkey_palette2"] = "Набор 2",
        ["hotkey_palette3"] = "Набор 3",
        ["hotkeys_reset"] = "Сбросить горячие клавиши",
        ["hotkey_record_placeholder"] = "Нажмите...",
        ["about_author"] = "Иван Петров",
        ["about_version"] = "Версия",
        ["keyboard_hint"] = "Долгое нажатие на символ — перетаскивание. ПКМ — удаление.",
        ["about_app"] = "О приложении",
        ["how_to_use"] = "Как пользоваться?",
        ["how_to_use_title"] = "Как пользоваться?",
        ["help_keyboard_control"] = "Управление клавиатурой",
        ["inst_kbd_title"] = "Управление клавиатурой",
        ["help_kb_1"] = "Показать/скрыть: Alt+Shift+K (настраивается в Горячих клавишах)",
        ["inst_kbd_1"] = "Показать/скрыть: Alt+Shift+K (настраивается в Горячих клавишах)",
        ["help_kb_2"] = "Ввод: Клик по символу",
        ["inst_kbd_2"] = "Ввод: Клик по символу",
        ["help_kb_3"] = "Сортировка: Удержание символа (до появления анимации) → перетаскивание",
        ["inst_kbd_3"] = "Сортировка: Удержание символа (до появления анимации) → перетаскивание",
        ["help_kb_4"] = "Удаление: Правый клик (ПКМ) по символу",
        ["inst_kbd_4"] = "Удаление: Правый клик (ПКМ) по символу",
        ["help_symbol_sets"] = "Наборы символов",
        ["inst_sets_title"] = "Наборы символов",
        ["help_sets_1"] = "Переключение: Alt+Shift+1 (Основной набор), Alt+Shift+2, Alt+Shift+3 (Дополнительные)",
        ["inst_sets_1"] = "Переключение: Alt+Shift+1 (Основной набор), Alt+Shift+2, Alt+Shift+3 (Дополнительные)",
        ["help_sets_2"] = "Создать новый: Вкладка «Наборы» → [+] Пустой набор → Ввести название → Сохранить",
        ["inst_sets_2"] = "Создать новый: Вкладка «Наборы» → [+] Пустой набор → Ввести название → Сохранить",

        // License Manager (Russian)
        ["license_tab"] = "Лицензия",
        ["license_status"] = "Статус",
        ["license_active_trial"] = "Пробный период — осталось {0} дн.",
        ["license_trial_expired"] = "Пробный период истёк",
        ["license_fully_licensed"] = "Лицензия активна",
        ["license_key_placeholder"] = "Введите ключ лицензии",
        ["license_activate"] = "Активировать",
        ["license_activating"] = "Активация...",
        ["license_purchase"] = "Купить лицензию",

        // New parity keys
        ["trial_expired"] = "Пробный период истёк",
        ["trial_expired_hint"] = "Откройте Настройки из системного трея для активации",
        ["trial_active"] = "Пробный период",
        ["days_left"] = "дней осталось",
        ["fully_licensed"] = "Активировано",
        ["enter_license_key"] = "Введите ключ",
        ["activate"] = "Активировать",
        ["deactivate_license"] = "Деактивировать (отвязать этот ПК)",

        // Error messages (Russian)
        ["lic_err_empty"] = "Ключ не может быть пустым.",
        ["lic_err_url"] = "Системная ошибка: Неверный URL валидации.",
        ["lic_err_encoding"] = "Системная ошибка: Ошибка параметров.",
        ["lic_err_unknown"] = "Неизвестная ошибка сервера.",
        ["lic_success_activation"] = "Активация успешна! 🎉",
        ["lic_err_invalid"] = "Неверный ключ или ошибка активации.",
        ["lic_err_decode"] = "Ошибка обработки ответа сервера.",
        ["lic_err_no_local"] = "Локальные данные лицензии не найдены.",
        ["lic_success_deactivation"] = "Лицензия успешно деактивирована.",
        ["lic_err_deact_fail"] = "Не удалось отвязать лицензию."
    };

    /// <summary>
    /// Lookup is case-sensitive, and a null key makes Dictionary throw ArgumentNullException.
    /// Example: with CurrentLanguage "ru", String("quit") returns the Russian entry; a key present
    /// only in _en returns English text; an unknown key, such as server error text passed through
    /// by LicenseManager.Activate, comes back unchanged.
    /// </summary>
    public string String(string key)
    {
        // Any language other than "ru" reads the English table. A value such as "de" set through
        // AppLanguage therefore shows English text while CurrentLanguage reports "de".
        var dict = _currentLanguage == "ru" ? _ru : _en;
        if (dict.TryGetValue(key, out var val))
            return val;

        // Fallback to English
        if (_en.TryGetValue(key, out var enval))
            return enval;

        // Returning the key keeps something visible on screen and lets raw messages pass through
        // untranslated.
        return key;
    }

    /// <summary>
    /// Called only from the AppLanguage setter. The system culture is read at that moment, so a
    /// change of OS language takes effect the next time AppLanguage is assigned or an instance is
    /// created.
    /// </summary>
    private void UpdateCurrentLanguage()
    {
        string langToUse;
        if (_appLanguage == "auto")
        {
            // TwoLetterISOLanguageName drops the region, so variants such as ru-RU and ru-KZ both
            // give "ru".
            string sysLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            langToUse = sysLang == "ru" || sysLang == "kk" ? "ru" : "en";
        }
        else
        {
            // There is no validation here: the chosen value becomes CurrentLanguage exactly as it
            // stands.
            langToUse = _appLanguage;
        }

        // Skipping equal values avoids notifications when nothing changes. Example: on an English
        // system, switching from "auto" (already "en") to "en" raises only the AppLanguage
        // setter's own event.
        if (_currentLanguage != langToUse)
        {
            CurrentLanguage = langToUse;
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments. nameof is needed only to notify a different property.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // The null-conditional call does nothing when there are no subscribers.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

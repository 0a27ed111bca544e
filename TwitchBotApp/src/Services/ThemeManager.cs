/*
 * Switches the WPF application between the light and dark theme resource dictionaries and
 * remembers the choice in appearance settings. Initialize runs once: it loads the stored setting
 * and applies it without saving. The public ApplyTheme applies a theme and saves it. The theme
 * dictionary replaces any existing light or dark dictionary in the merged dictionaries; otherwise
 * it is inserted right after the tokens dictionary, or first. ThemeChanged fires only when the
 * theme actually changes.
 */
using System;
using System.Windows;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public static class ThemeManager
{
    private const string LightThemeSource = "Themes/LightTheme.xaml";
    private const string DarkThemeSource = "Themes/DarkTheme.xaml";
    private const string TokensSource = "Themes/Tokens.xaml";

    /// <summary>
    /// Shared state: the settings storage and the loaded settings object that ApplyTheme saves
    /// back.
    /// </summary>
    private static AppearanceSettingsStorage? _storage;
    private static AppearanceSettings _settings = new();
    private static bool _initialized;

    public static AppTheme CurrentTheme { get; private set; } = AppTheme.Light;

    public static event EventHandler<AppTheme>? ThemeChanged;

    /// <summary>
    /// Later calls, even with a different storage, are ignored. The loaded theme is applied without
    /// saving, since it came from storage.
    /// </summary>
    public static void Initialize(AppearanceSettingsStorage? storage = null)
    {
        if (_initialized)
            return;

        _storage = storage ?? new AppearanceSettingsStorage();
        _settings = _storage.Load();
        CurrentTheme = _settings.IsDarkModeEnabled ? AppTheme.Dark : AppTheme.Light;
        ApplyTheme(CurrentTheme, persist: false);
        _initialized = true;
    }

    public static void ApplyTheme(AppTheme theme)
    {
        ApplyTheme(theme, persist: true);
    }

    private static void ApplyTheme(AppTheme theme, bool persist)
    {
        var app = Application.Current;
        // With no application, for example in tests, only CurrentTheme is updated; no event is
        // raised and nothing is saved.
        if (app is null)
        {
            CurrentTheme = theme;
            return;
        }

        var dictionaries = app.Resources.MergedDictionaries;
        var themeDictionary = new ResourceDictionary
        {
            Source = new Uri(GetThemeSource(theme), UriKind.Relative)
        };

        // Replacing in place keeps the theme dictionary's position, so the relative order of the
        // merged dictionaries stays the same.
        var existingThemeIndex = FindThemeDictionaryIndex(dictionaries);
        if (existingThemeIndex >= 0)
        {
            dictionaries[existingThemeIndex] = themeDictionary;
        }
        else
        {
            var tokensIndex = FindTokensDictionaryIndex(dictionaries);
            // For [Tokens, Styles], tokensIndex 0 is below Count - 1, so the theme goes to index
            // 1, giving [Tokens, Theme, Styles]. For [Styles, Tokens], Tokens is last, so the
            // theme is inserted at 0. A missing Tokens entry also inserts at 0.
            if (tokensIndex >= 0 && tokensIndex < dictionaries.Count - 1)
            {
                dictionaries.Insert(tokensIndex + 1, themeDictionary);
            }
            else
            {
                dictionaries.Insert(0, themeDictionary);
            }
        }

        // The event is raised with a null sender, and only when the theme differs from the current
        // one; reapplying the same theme still reloads the dictionary.
        if (CurrentTheme != theme)
        {
            CurrentTheme = theme;
            ThemeChanged?.Invoke(null, theme);
        }
        else
        {
            CurrentTheme = theme;
        }

        if (persist)
        {
            // If ApplyTheme runs before Initialize, storage is created here and _settings is still
            // the freshly constructed instance rather than one loaded from storage.
            _storage ??= new AppearanceSettingsStorage();
            _settings.IsDarkModeEnabled = theme == AppTheme.Dark;
            _storage.Save(_settings);
        }
    }

    private static string GetThemeSource(AppTheme theme)
    {
        return theme == AppTheme.Dark ? DarkThemeSource : LightThemeSource;
    }

    /// <summary>
    /// Matches by the end of the original source string, case-insensitively, so both
    /// "Themes/DarkTheme.xaml" and a longer pack path ending in it count; the first match wins.
    /// </summary>
    private static int FindThemeDictionaryIndex(System.Collections.ObjectModel.Collection<ResourceDictionary> dictionaries)
    {
        for (var i = 0; i < dictionaries.Count; i++)
        {
            var source = dictionaries[i].Source?.OriginalString ?? string.Empty;
            if (source.EndsWith(LightThemeSource, StringComparison.OrdinalIgnoreCase) ||
                source.EndsWith(DarkThemeSource, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private static int FindTokensDictionaryIndex(System.Collections.ObjectModel.Collection<ResourceDictionary> dictionaries)
    {
        for (var i = 0; i < dictionaries.Count; i++)
        {
            var source = dictionaries[i].Source?.OriginalString ?? string.Empty;
            if (source.EndsWith(TokensSource, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp;

/// <summary>
/// The sound library page: import, rename, preview and remove sounds. Removed files are deleted
/// only when the page saves; imports that are never saved are deleted on Cancel.
/// </summary>
public partial class SoundsWindow : UserControl, IAutoSaveView
{
    private readonly SoundStorageService _storage;
    private readonly SoundPlaybackService _playback = new();
    /// <summary>
    /// Pending deletions of sounds that were saved before. They are carried out only by a
    /// successful save.
    /// </summary>
    private readonly HashSet<string> _filesToDelete = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files copied in since the last save, which Cancel deletes. Both sets ignore case in file
    /// names.
    /// </summary>
    private readonly HashSet<string> _unsavedImportedFiles = new(StringComparer.OrdinalIgnoreCase);
    private bool _suppressNameUpdate;

    public event EventHandler<SoundAsset[]>? Saved;
    public event EventHandler? CloseRequested;

    public ObservableCollection<SoundAsset> Sounds { get; } = new();

    public SoundsWindow(IEnumerable<SoundAsset> sounds, SoundStorageService storage)
    {
        InitializeComponent();
        DataContext = this;
        _storage = storage;
        // The page edits clones. Callers see changes only through the clones passed to Saved.
        foreach (var sound in sounds ?? [])
            Sounds.Add(sound.Clone());
        SoundsListBox.SelectedIndex = Sounds.Count > 0 ? 0 : -1;
    }

    private void SoundsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag keeps the TextChanged raised here from writing the shown name back into the
        // item and refreshing the list mid-selection.
        _suppressNameUpdate = true;
        SoundNameTextBox.Text = (SoundsListBox.SelectedItem as SoundAsset)?.Name ?? string.Empty;
        _suppressNameUpdate = false;
    }

    private void SoundNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_suppressNameUpdate && SoundsListBox.SelectedItem is SoundAsset sound)
        {
            sound.Name = SoundNameTextBox.Text;
            // Redraws the list entries so the new name appears while typing.
            SoundsListBox.Items.Refresh();
        }
    }

    private void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (SoundsListBox.SelectedItem is not SoundAsset sound)
            return;
        var path = _storage.GetSoundPath(sound);
        if (!File.Exists(path))
        {
            MessageBox.Show("The sound file is missing from the library.", "Sounds", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _playback.Play(path);
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (SoundsListBox.SelectedItem is not SoundAsset sound)
            return;
        // An unsaved import is referenced by no saved list, so its file is deleted at once. A
        // saved sound's file waits for Save, so Cancel leaves it in place.
        if (_unsavedImportedFiles.Remove(sound.FileName))
            _storage.DeleteFromLibrary(sound.FileName);
        else
            _filesToDelete.Add(sound.FileName);
        Sounds.Remove(sound);
        SoundsListBox.SelectedIndex = Sounds.Count > 0 ? 0 : -1;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Audio files|*.mp3;*.wav;*.ogg;*.m4a;*.wma|All files|*.*" };
        if (dialog.ShowDialog() == true)
        {
            UploadFileTextBox.Text = dialog.FileName;
            if (string.IsNullOrWhiteSpace(UploadNameTextBox.Text))
                UploadNameTextBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var name = UploadNameTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Enter a display name for the sound.", "Sounds", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Existing names are trimmed and compared ignoring case, so "Beep" clashes with " beep ".
        if (Sounds.Any(s => string.Equals(s.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("A sound with that name already exists. Choose a different name.", "Sounds", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string fileName;
        try
        {
            // A blank path makes CopyIntoLibrary throw, and the message is shown in the error box.
            fileName = _storage.CopyIntoLibrary(UploadFileTextBox.Text?.Trim() ?? string.Empty);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to import sound.\n\n" + ex.Message, "Sounds", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var sound = new SoundAsset { Name = name, FileName = fileName };
        Sounds.Add(sound);
        // Tracked so that Cancel or Remove can delete the copy before it is ever saved.
        _unsavedImportedFiles.Add(fileName);
        SoundsListBox.SelectedItem = sound;
        UploadNameTextBox.Clear();
        UploadFileTextBox.Clear();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) => TryAutoSave();

    public bool TryAutoSave()
    {
        // A blank name stops the save before any file is deleted, so both pending sets are kept.
        if (Sounds.Any(s => string.IsNullOrWhiteSpace(s.Name)))
        {
            MessageBox.Show("Every sound in the library needs a display name.", "Sounds", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        foreach (var fileName in _filesToDelete)
            _storage.DeleteFromLibrary(fileName);
        _filesToDelete.Clear();
        // After a save, the imports belong to the saved list, so Cancel must no longer delete
        // them.
        _unsavedImportedFiles.Clear();
        // Fresh clones again, so further edits on this page do not change what was saved.
        Saved?.Invoke(this, Sounds.Select(s => s.Clone()).ToArray());
        return true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Files of removed saved sounds are not deleted here; only unsaved imports are.
        foreach (var fileName in _unsavedImportedFiles)
            _storage.DeleteFromLibrary(fileName);
        _unsavedImportedFiles.Clear();
        _playback.StopAll();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}

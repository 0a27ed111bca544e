using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace TwitchBotApp.Utilities
{
    /// <summary>
    /// Fills a numpad-hotkey picker (commands, OBS actions): "None" plus the keys 0–9 that no
    /// other entry uses, with the entry's own key selected.
    /// </summary>
    internal static class NumpadHotkeyChoices
    {
        public const string None = "None";

        public static void Fill(ComboBox comboBox, IEnumerable<int> taken, int? current)
        {
            var used = taken.ToHashSet();
            var choices = new List<object> { None };
            choices.AddRange(Enumerable.Range(0, 10).Where(n => !used.Contains(n)).Cast<object>());
            comboBox.ItemsSource = choices;
            comboBox.SelectedItem = current is { } key && choices.Contains(key) ? key : None;
        }
    }
}

using System.Windows;
using System.Windows.Media;
using TwitchBotApp.Utilities;

namespace TwitchBotApp.Windows
{
    /// <summary>
    /// The colour dialog the reward and Pick-a-Card editors open: a thin dialog-shaped wrapper over
    /// the system colour picker (<see cref="NativeColorPicker"/>).
    /// </summary>
    public sealed class ColorPickerWindow(Color initialColor)
    {
        public Window? Owner { get; init; }

        public Color SelectedColor { get; private set; } = initialColor;

        public bool? ShowDialog()
        {
            if (!NativeColorPicker.TryPickColor(Owner!, SelectedColor, out var picked))
                return false;
            SelectedColor = picked;
            return true;
        }
    }
}

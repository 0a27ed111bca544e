/*
 * Shows the Windows common color dialog over a WPF window and returns the chosen color as an
 * opaque WPF Color. The dialog's sixteen custom color slots live in a static array. That array is
 * copied into unmanaged memory for each call and copied back only when the user confirms, so
 * custom colors carry over between calls in the same process.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace TwitchBotApp.Utilities
{
    internal static class NativeColorPicker
    {
        private static readonly int[] CustomColors = new int[16];
        private const int CcRgbInit = 0x00000001;
        private const int CcFullOpen = 0x00000002;

        [DllImport("comdlg32.dll", SetLastError = true)]
        private static extern bool ChooseColor(ref ChooseColorStruct chooseColor);

        public static bool TryPickColor(Window owner, Color? currentColor, out Color selectedColor)
        {
            // CcRgbInit makes the dialog start at rgbResult, and CcFullOpen opens it with the
            // custom-color panel already expanded.
            var dialog = new ChooseColorStruct
            {
                lStructSize = Marshal.SizeOf<ChooseColorStruct>(),
                hwndOwner = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle,
                Flags = CcRgbInit | CcFullOpen
            };

            var customColorsPtr = Marshal.AllocHGlobal(sizeof(int) * CustomColors.Length);
            Marshal.Copy(CustomColors, 0, customColorsPtr, CustomColors.Length);
            dialog.lpCustColors = customColorsPtr;

            if (currentColor.HasValue)
            {
                // The native value is laid out as 0x00BBGGRR, so R=0x12, G=0x34, B=0x56 packs to
                // 0x563412. The alpha channel is dropped.
                dialog.rgbResult = currentColor.Value.R
                    | (currentColor.Value.G << 8)
                    | (currentColor.Value.B << 16);
            }

            var result = ChooseColor(ref dialog);
            if (result)
            {
                var r = (byte)(dialog.rgbResult & 0xFF);
                var g = (byte)((dialog.rgbResult >> 8) & 0xFF);
                var b = (byte)((dialog.rgbResult >> 16) & 0xFF);
                selectedColor = Color.FromRgb(r, g, b);
                Marshal.Copy(customColorsPtr, CustomColors, 0, CustomColors.Length);
            }
            else
            {
                selectedColor = default;
            }

            Marshal.FreeHGlobal(customColorsPtr);
            return result;
        }

        /// <summary>
        /// Field order and types must match the native CHOOSECOLOR layout, because the struct is
        /// passed by reference and its size is sent in lStructSize.
        /// </summary>
        private struct ChooseColorStruct
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public int rgbResult;
            public IntPtr lpCustColors;
            public int Flags;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
        }
    }
}

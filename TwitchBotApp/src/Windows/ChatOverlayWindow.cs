/*
 * Shows the shared chat message collection in an overlay window. Its size, position, topmost flag,
 * font size, backdrop opacity and click-through mode come from a ChatOverlaySettings object. Moves
 * and resizes write back into those settings and persist them through ChatOverlaySettingsStorage.
 * RefreshFromSettings pushes the settings into the window and raises PropertyChanged for the bound
 * display values. Click-through is applied by editing the Win32 extended window style, which needs
 * the native handle that exists from SourceInitialized onward.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Windows;

public partial class ChatOverlayWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

    private readonly System.Collections.ObjectModel.ObservableCollection<TwitchChatMessage> _messages;
    private readonly ChatOverlaySettingsStorage _storage;
    private readonly ChatOverlaySettings _settings;
    /// <summary>
    /// True while RefreshFromSettings assigns bounds, so the LocationChanged and SizeChanged
    /// handlers those assignments can trigger neither write back nor save.
    /// </summary>
    private bool _isApplyingSettings;
    /// <summary>
    /// Stays zero until SourceInitialized, and ApplyClickThroughState does nothing while it is
    /// zero.
    /// </summary>
    private IntPtr _windowHandle;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ChatOverlayWindow(System.Collections.ObjectModel.ObservableCollection<TwitchChatMessage> messages, ChatOverlaySettings settings, ChatOverlaySettingsStorage storage)
    {
        _messages = messages;
        _settings = settings ?? new ChatOverlaySettings();
        _storage = storage;

        // Bounds are set before the markup loads. Loaded later reapplies them through
        // RefreshFromSettings with the MinWidth/MinHeight floor.
        Width = _settings.Width;
        Height = _settings.Height;
        Topmost = _settings.IsTopmost;

        InitializeComponent();
        DataContext = this;

        ChatListBox.ItemsSource = _messages;
        _messages.CollectionChanged += Messages_CollectionChanged;

        SourceInitialized += ChatOverlayWindow_SourceInitialized;
        Loaded += ChatOverlayWindow_Loaded;
        LocationChanged += ChatOverlayWindow_LocationChanged;
        SizeChanged += ChatOverlayWindow_SizeChanged;
    }

    public double OverlayFontSize => _settings.FontSize;

    /// <summary>
    /// Line height is 1.35 times the font size, rounded to one decimal: 14 gives 18.9 and 16 gives
    /// 21.6.
    /// </summary>
    public double OverlayLineHeight => Math.Round(OverlayFontSize * 1.35, 1);

    public double MessageBackdropOpacity => _settings.MessageBackdropOpacity;

    public bool IsClickThroughEnabled => _settings.IsClickThrough;

    public void RefreshFromSettings()
    {
        _isApplyingSettings = true;

        try
        {
            Width = Math.Max(MinWidth, _settings.Width);
            Height = Math.Max(MinHeight, _settings.Height);
            Topmost = _settings.IsTopmost;

            // NaN in either coordinate means no stored position, so the window keeps its current
            // location.
            if (!double.IsNaN(_settings.Left) && !double.IsNaN(_settings.Top))
            {
                Left = _settings.Left;
                Top = _settings.Top;
            }

            OnPropertyChanged(nameof(OverlayFontSize));
            OnPropertyChanged(nameof(OverlayLineHeight));
            OnPropertyChanged(nameof(MessageBackdropOpacity));

            ApplyClickThroughState();
        }
        finally
        {
            _isApplyingSettings = false;
        }
    }

    /// <summary>
    /// Turns click-through off and saves that change before activating, so a window that was
    /// letting input pass through can take focus again.
    /// </summary>
    public void EnsureInteractive()
    {
        if (_settings.IsClickThrough)
        {
            _settings.IsClickThrough = false;
            ApplyClickThroughState();
            SaveSettings();
        }

        Activate();
        Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The collection is passed in from outside, so the handler is detached here to stop events
        // reaching a closed window. The final settings are then saved.
        _messages.CollectionChanged -= Messages_CollectionChanged;
        SaveSettings();
        base.OnClosed(e);
    }

    private void ChatOverlayWindow_SourceInitialized(object? sender, EventArgs e)
    {
        _windowHandle = new WindowInteropHelper(this).Handle;
        // Applies the stored click-through mode as soon as the handle exists, because earlier
        // calls returned without effect.
        ApplyClickThroughState();
    }

    private void ChatOverlayWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyDefaultPositionIfNeeded();
        RefreshFromSettings();
        ScrollToLatestMessage();
    }

    private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ScrollToLatestMessage();
    }

    private void ScrollToLatestMessage()
    {
        if (_messages.Count == 0)
        {
            return;
        }

        // Queued on the dispatcher so the scroll runs after the current collection change has been
        // handled, using whichever item is last at that moment.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ChatListBox.ScrollIntoView(_messages[^1]);
        }));
    }

    private void ApplyDefaultPositionIfNeeded()
    {
        if (!double.IsNaN(_settings.Left) && !double.IsNaN(_settings.Top))
        {
            return;
        }

        var workArea = SystemParameters.WorkArea;
        // Places a window with no stored position 48 units in from the right and top of the work
        // area. For example, a right edge of 1920 and a width of 400 give Left 1472.
        _settings.Left = workArea.Right - Width - 48;
        _settings.Top = workArea.Top + 48;
    }

    private void SaveSettings()
    {
        _storage.Save(_settings);
    }

    private void UpdateStoredBounds()
    {
        // Skips bounds applied by RefreshFromSettings and those of a maximized or minimized
        // window. Otherwise every move or resize event saves to storage.
        if (_isApplyingSettings || WindowState != WindowState.Normal)
        {
            return;
        }

        _settings.Width = Width;
        _settings.Height = Height;
        _settings.Left = Left;
        _settings.Top = Top;
        SaveSettings();
    }

    private void ApplyClickThroughState()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        var style = GetWindowLongPtr(_windowHandle, GwlExStyle);
        // Only the WS_EX_TRANSPARENT bit changes; all other extended-style bits read back are
        // kept.
        style = _settings.IsClickThrough
            ? style | WsExTransparent
            : style & ~WsExTransparent;
        _ = SetWindowLongPtr(_windowHandle, GwlExStyle, style);
    }

    private void OverlayWindow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drags the window on a left press unless click-through is on. Any exception from DragMove
        // is ignored.
        if (_settings.IsClickThrough || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private void ChatOverlayWindow_LocationChanged(object? sender, EventArgs e) => UpdateStoredBounds();

    private void ChatOverlayWindow_SizeChanged(object? sender, SizeChangedEventArgs e) => UpdateStoredBounds();

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
    {
        // Pointer size picks the 64-bit Ptr entry point or the 32-bit one, since user32 exports
        // GetWindowLongPtrW and SetWindowLongPtrW only on 64-bit Windows.
        if (IntPtr.Size == 8)
        {
            return GetWindowLongPtr64(hWnd, nIndex);
        }

        return new IntPtr(GetWindowLong32(hWnd, nIndex));
    }

    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
    {
        if (IntPtr.Size == 8)
        {
            return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
        }

        return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
    }
}

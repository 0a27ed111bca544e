/*
 * Hosts a second view of the shared chat collection with an input box. Sending and the
 * channel-points menu are handed to delegates supplied by the creator. The list follows the newest
 * message, Enter or the Send button submits the trimmed input, and the public properties give
 * outside code the named controls.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows;

public partial class ChatPopoutWindow
{
    private readonly ObservableCollection<TwitchChatMessage> _messages;
    private readonly Func<string, Task> _sendMessageAsync;
    private readonly Func<Button, Task> _showChannelPointsMenuAsync;

    public ChatPopoutWindow(ObservableCollection<TwitchChatMessage> messages, Func<string, Task> sendMessageAsync, Func<Button, Task> showChannelPointsMenuAsync)
    {
        _messages = messages;
        _sendMessageAsync = sendMessageAsync;
        _showChannelPointsMenuAsync = showChannelPointsMenuAsync;

        InitializeComponent();
        ChatListBox.ItemsSource = _messages;

        // Detached again in OnClosed, because the collection is owned outside this window.
        _messages.CollectionChanged += Messages_CollectionChanged;
    }

    protected override void OnClosed(EventArgs e)
    {
        _messages.CollectionChanged -= Messages_CollectionChanged;
        base.OnClosed(e);
    }

    private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_messages.Count == 0)
        {
            return;
        }

        ChatListBox.ScrollIntoView(_messages[^1]);
    }

    private async void ChatSendButton_Click(object sender, RoutedEventArgs e)
    {
        await SendChatInputAsync();
    }

    private async void ChatInputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking Enter handled keeps the key from being processed further by the text box or the
        // window.
        e.Handled = true;
        await SendChatInputAsync();
    }

    private async Task SendChatInputAsync()
    {
        var message = ChatInputTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The box is cleared and refocused before the send is awaited, so typing can continue
        // while it runs. Input that is only whitespace sends nothing.
        ChatInputTextBox.Text = string.Empty;
        ChatInputTextBox.Focus();
        await _sendMessageAsync(message);
    }

    private async void ChannelPointsButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes the button itself to the supplied delegate.
        await _showChannelPointsMenuAsync(ChannelPointsButton);
    }

    public Button ChannelPointsButtonControl => ChannelPointsButton;

    public System.Windows.Shapes.Ellipse ChannelPointsIconEllipseControl => ChannelPointsIconEllipse;

    public TextBox ChatInputTextBoxControl => ChatInputTextBox;

    public Button ChatSendButtonControl => ChatSendButton;
}

/*
 * Runs a chat "Pick a Card" game shown as an OBS browser-source overlay, plus some chat, EventSub,
 * token and navigation helpers. A round starts by checking the player, scene, source, color and
 * avatar settings, writing a local HTML page with the cards face down, and pushing it into OBS
 * with any saved placement. It then records the round in _pickACardState and prompts the player in
 * chat. A guess rewrites the same page so the chosen card flips, announces the result, and
 * schedules removal of the overlay after 30 seconds. _pickACardCleanupCts links that timer to
 * later starts and stops, which cancel it.
 */
using Microsoft.Win32;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ClosingEventArgs = System.ComponentModel.CancelEventArgs;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using Matrix = System.Windows.Media.Matrix;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaTransform = System.Windows.Media.Transform;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using P = System.Drawing;
using P2 = System.Windows.Point;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Rectangle = System.Windows.Shapes.Rectangle;
using File = System.IO.File;
using RadioButton = System.Windows.Controls.RadioButton;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Slider = System.Windows.Controls.Slider;
using StatusBar = System.Windows.Controls.Primitives.StatusBar;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace TwitchBotApp;

public partial class MainWindow
{
    /// <summary>
    /// Each failed check shows a message box and returns before the game state changes. The state
    /// only switches to a running round inside the dispatcher call near the end, after OBS has
    /// accepted the source.
    /// </summary>
    private async Task StartPickACardGameAsync()
    {
        // Cancelling first stops a 30-second cleanup left from an earlier round from deleting the
        // overlay this call is about to create.
        CancelPickACardCleanup();
        // Removing any overlay still named in ActiveSourceName clears the previous round's source
        // from OBS before a new one is made. The status text goes to the state's Reset whether or
        // not this start then succeeds.
        await RemovePickACardOverlayAsync("Game not started.");

        string player = _pickACardState.PlayerName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(player))
        {
            MessageBox.Show("Enter the Twitch username for the player who is allowed to guess.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string scene = _pickACardState.SceneName?.Trim() ?? string.Empty;
        // When this option is on, the OBS program scene replaces the typed scene. A blank answer
        // or any exception keeps the typed name.
        if (_pickACardState.UseCurrentScene)
        {
            try
            {
                string? programScene = await _obsConnectionService
                    .GetCurrentProgramSceneNameAsync(_obsSettings)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(programScene))
                {
                    scene = programScene.Trim();
                }
            }
            catch
            {
                // Fall back to the manually entered scene name.
            }
        }

        if (string.IsNullOrWhiteSpace(scene))
        {
            MessageBox.Show("Enter or select the OBS scene for the Pick a Card overlay (or enable 'Use current OBS program scene').", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string source = _pickACardState.SourceName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(source))
        {
            MessageBox.Show("Enter an OBS browser source name to create/update.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This runs before the asset is built so that Width and Height already hold the size the
        // browser source is created with.
        await EnsurePickACardDimensionsAsync();

        // If normalization gives nothing usable, the name without surrounding spaces and leading
        // '@' signs is used instead, e.g. " @@Viewer" becomes "Viewer".
        string normalizedPlayer = NormalizeParticipantName(player);
        if (string.IsNullOrWhiteSpace(normalizedPlayer))
        {
            normalizedPlayer = player.Trim().TrimStart('@');
        }

        // A blank color is allowed and left blank, and the page then uses its default. A non-blank
        // color must normalize or the start is refused. A valid one is stored back in uppercase
        // #RRGGBB form.
        if (!string.IsNullOrWhiteSpace(_pickACardState.CardColor))
        {
            if (!TryNormalizeHexColor(_pickACardState.CardColor, out string normalizedColor))
            {
                MessageBox.Show("Enter a card color in #RRGGBB format (for example: #1E40AF).", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _pickACardState.CardColor = normalizedColor;
        }

        // Only 12 and 15 are kept. Any other count, including 0, plays with 9 cards.
        int cardCount = _pickACardState.CardCount is 12 or 15 ? _pickACardState.CardCount : 9;

        // The upper bound of Random.Next is exclusive, so the winning card is in 1..cardCount,
        // e.g. 1..9.
        int winningCard = _random.Next(1, cardCount + 1);
        string customAvatarPath = _pickACardState.CustomCardImagePath?.Trim() ?? string.Empty;
        // A custom image is only checked here. Its URL is rebuilt when the HTML is written.
        // Without one, the broadcaster image is fetched again on every start, and any exception
        // clears it so the cards show no avatar.
        if (!string.IsNullOrWhiteSpace(customAvatarPath))
        {
            if (!TryResolvePickACardAvatarUrl(customAvatarPath, out string avatarUrl, out string avatarError))
            {
                MessageBox.Show(avatarError, "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        else
        {
            try
            {
                _pickACardState.BroadcasterProfileImageUrl = await TryGetBroadcasterProfileImageForOverlayAsync();
            }
            catch
            {
                _pickACardState.BroadcasterProfileImageUrl = null;
            }
        }

        // Passing null as the selected card writes the waiting layout with every card face down.
        WritePickACardHtml(winningCard, null);
        var asset = new BrowserSourceAsset
        {
            SceneName = scene,
            SourceName = source,
            PathOrUrl = _pickACardHtmlPath,
            UseLocalFile = true,
            Width = _pickACardState.Width,
            Height = _pickACardState.Height,
            Enabled = true
        };

        // If OBS refuses the source, the round does not start, although the HTML file has already
        // been written.
        if (!await _obsConnectionService.ShowBrowserSourceAsync(asset, _obsSettings))
        {
            MessageBox.Show("Unable to create or update the Pick a Card browser source. Confirm OBS is running and connected.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Refreshing makes OBS reload the local file that was just rewritten. Size sync below is
        // best-effort.
        await _obsConnectionService.RefreshBrowserSourceAsync(asset.SourceName, _obsSettings);
        try
        {
            await _obsConnectionService.UpdateBrowserSourceDimensionsAsync(asset.SourceName, asset.Width, asset.Height, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
            // Ignore dimension sync failures.
        }

        // Saved position and saved z-order are applied as separate steps. The index is only
        // applied when a saved placement also exists. Failures are logged or ignored and the round
        // still starts.
        if (_pickACardState.UseSavedPlacement && _pickACardState.SavedPlacement is not null)
        {
            try
            {
                await _obsConnectionService.SetSceneItemTransformAsync(scene, source, _pickACardState.SavedPlacement, _obsSettings).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TwitchDiagnosticsLog.Write($"PickACard failed to apply placement for source='{source}' scene='{scene}': {ex.Message}");
            }
        }
        if (_pickACardState.UseSavedPlacement &&
            _pickACardState.SavedPlacement is not null &&
            _pickACardState.SavedSceneItemIndex is int savedSceneItemIndex)
        {
            try
            {
                await _obsConnectionService.SetSceneItemIndexAsync(scene, source, savedSceneItemIndex, _obsSettings).ConfigureAwait(false);
            }
            catch
            {
                // Ignore missing item index updates.
            }
        }

        // Earlier awaits use ConfigureAwait(false) and may resume off the UI thread, so the state
        // changes are marshalled through the dispatcher.
        await Dispatcher.InvokeAsync(() =>
        {
            _pickACardState.ActiveSceneName = scene;
            _pickACardState.ActiveSourceName = source;
            _pickACardState.StartGame(player, normalizedPlayer, winningCard);
        });

        // The prompt is only sent when a chat client exists. An '@' is added if missing, e.g.
        // "Viewer" becomes "@Viewer", and the range comes from cardCount, e.g. "1 to 12".
        if (_chatClient is { } chat)
        {
            string mention = player.StartsWith("@", StringComparison.Ordinal) ? player : "@" + player;
            await chat.SendMessageAsync($"{mention} pick a card from 1 to {cardCount} by typing the number in chat!");
        }
    }

    /// <summary>
    /// Stopping always cancels the pending cleanup and removes the overlay now. Without a status,
    /// "Game cancelled." is used.
    /// </summary>
    private async Task StopPickACardGameAsync(string? finalStatus = null)
    {
        CancelPickACardCleanup();
        await RemovePickACardOverlayAsync(finalStatus ?? "Game cancelled.");
    }

    /// <summary>
    /// Moving the field to null before calling Cancel means a repeated call finds nothing left to
    /// cancel.
    /// </summary>
    private void CancelPickACardCleanup()
    {
        var cts = _pickACardCleanupCts;
        _pickACardCleanupCts = null;
        cts?.Cancel();
    }

    /// <summary>
    /// After a reveal the overlay stays up for 30 seconds and is then removed with "Game
    /// complete.". A new start or stop cancels the token, Task.Delay throws TaskCanceledException,
    /// and the task ends quietly.
    /// </summary>
    private void SchedulePickACardCleanup()
    {
        CancelPickACardCleanup();

        var cts = new CancellationTokenSource();
        _pickACardCleanupCts = cts;
        // The delay runs on the thread pool. RemovePickACardOverlayAsync sends its state reset
        // back through the dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), cts.Token);
                await RemovePickACardOverlayAsync("Game complete.");
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// A blank ActiveSourceName skips the OBS call, but the state is still reset with the given
    /// status. OBS removal errors never stop the reset.
    /// </summary>
    private async Task RemovePickACardOverlayAsync(string finalStatus)
    {
        // The field is cleared without cancelling because callers either cancelled it already or
        // are the timer task itself.
        _pickACardCleanupCts = null;

        string sourceName = _pickACardState.ActiveSourceName;
        if (!string.IsNullOrWhiteSpace(sourceName))
        {
            try
            {
                await _obsConnectionService.RemoveInputAsync(sourceName, _obsSettings);
            }
            catch
            {
                // Ignore removal errors.
            }
        }

        await Dispatcher.InvokeAsync(() => _pickACardState.Reset(finalStatus));
    }

    /// <summary>
    /// Guesses do nothing unless the state is waiting for a guess and holds a winning card.
    /// </summary>
    private async Task ResolvePickACardGuessAsync(string displayName, int cardNumber)
    {
        if (!_pickACardState.AwaitingGuess || _pickACardState.WinningCard is not int winningCard)
        {
            return;
        }

        // The selection is recorded before the overlay changes. The win flag is a plain
        // comparison, e.g. guess 4 against winning card 7 records a loss.
        await Dispatcher.InvokeAsync(() => _pickACardState.RecordSelection(cardNumber, cardNumber == winningCard));

        // The same file is rewritten with the selected card, so the page script flips only that
        // card when it loads.
        WritePickACardHtml(winningCard, cardNumber);
        // The ?? operators only replace null. An empty active name is kept as is, and the blank
        // checks below then skip the placement steps.
        var asset = new BrowserSourceAsset
        {
            SceneName = _pickACardState.ActiveSceneName ?? _pickACardState.SceneName,
            SourceName = _pickACardState.ActiveSourceName ?? _pickACardState.SourceName,
            PathOrUrl = _pickACardHtmlPath,
            UseLocalFile = true,
            Width = _pickACardState.Width,
            Height = _pickACardState.Height,
            Enabled = true
        };
        // Unlike at start, the result of ShowBrowserSourceAsync is not checked, and the reveal
        // continues either way.
        await _obsConnectionService.ShowBrowserSourceAsync(asset, _obsSettings);
        await _obsConnectionService.RefreshBrowserSourceAsync(asset.SourceName, _obsSettings);
        // These are the same placement rules as at start, plus checks that the scene and source
        // names are not blank. Any OBS error here is ignored.
        if (_pickACardState.UseSavedPlacement &&
            _pickACardState.SavedPlacement is not null &&
            !string.IsNullOrWhiteSpace(asset.SceneName) &&
            !string.IsNullOrWhiteSpace(asset.SourceName))
        {
            try
            {
                await _obsConnectionService.SetSceneItemTransformAsync(
                    asset.SceneName,
                    asset.SourceName,
                    _pickACardState.SavedPlacement,
                    _obsSettings).ConfigureAwait(false);
            }
            catch
            {
                // Ignore if OBS cannot apply saved transform anymore.
            }
        }
        if (_pickACardState.UseSavedPlacement &&
            _pickACardState.SavedPlacement is not null &&
            _pickACardState.SavedSceneItemIndex is int savedSceneItemIndex &&
            !string.IsNullOrWhiteSpace(asset.SceneName) &&
            !string.IsNullOrWhiteSpace(asset.SourceName))
        {
            try
            {
                await _obsConnectionService.SetSceneItemIndexAsync(asset.SceneName, asset.SourceName, savedSceneItemIndex, _obsSettings).ConfigureAwait(false);
            }
            catch
            {
                // Ignore missing item index updates.
            }
        }

        // Example messages: "@Viewer found the winning card #7! 🎉" or "@Viewer picked card #4, but
        // the winning card was #7.".
        if (_chatClient is { } chat)
        {
            string mention = displayName.StartsWith("@", StringComparison.Ordinal) ? displayName : "@" + displayName;
            string announcement = cardNumber == winningCard
                ? $"{mention} found the winning card #{cardNumber}! 🎉"
                : $"{mention} picked card #{cardNumber}, but the winning card was #{winningCard}.";
            await chat.SendMessageAsync(announcement);
        }

        // Cleanup is scheduled last, so the overlay stays visible for the flip animation and then
        // 30 more seconds.
        SchedulePickACardCleanup();
    }

    /// <summary>
    /// Builds the whole overlay page and overwrites _pickACardHtmlPath on each call. Every card's
    /// back face text ("WINNER" or "TRY AGAIN") is fixed when the page is written, so the winning
    /// card is already in the page before any reveal. File write errors are not caught here.
    /// </summary>
    private void WritePickACardHtml(int winningCard, int? selectedCard)
    {
        // A blank or invalid stored color falls back to #1E40AF.
        string cardColor = NormalizeHexColorOrDefault(_pickACardState.CardColor, "#1E40AF");
        // A custom image takes priority; the broadcaster image is the fallback. Null means no
        // avatar.
        string? avatar = ResolvePickACardAvatarUrlOrDefault();
        int cardCount = _pickACardState.CardCount is 12 or 15 ? _pickACardState.CardCount : 9;
        // Card counts are limited to 9, 12 or 15, so there are always three rows: 9 gives 3
        // columns, 12 gives 4, and 15 gives 5.
        int wheelColumns = cardCount / 3;
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html>");
        sb.AppendLine("<head>");
        sb.AppendLine("    <meta charset=\"utf-8\">");
        sb.AppendLine("    <style>");
        sb.AppendLine("        :root {");
        // These CSS defaults only apply until the script sets --card-color from cardColor. The
        // avatar is set directly on each img element.
        sb.AppendLine("            --card-color: #1E40AF;");
        sb.AppendLine("            --avatar-url: none;");
        sb.AppendLine("        }");
        sb.AppendLine("        html, body { width:100%; height:100%; }");
        sb.AppendLine("        body { margin:0; padding:0; background:transparent; font-family:'Segoe UI',sans-serif; color:#fff; display:flex; align-items:center; justify-content:center; }");
        sb.AppendLine("        #container { width:100%; height:100%; display:flex; flex-direction:column; align-items:center; justify-content:center; gap:26px; padding:3vh 0; box-sizing:border-box; }");
        // The grid's maximum width is the larger of DefaultWheelHeight and 260 px per column. For
        // example, 4 columns allow 1040 px unless the constant is larger. Doubled braces in this
        // interpolated string produce literal CSS braces.
        sb.AppendLine($"        #cards {{ display:grid; grid-template-columns:repeat({wheelColumns}, minmax(140px, 1fr)); gap:clamp(14px, 2vw, 24px); width:min(92vw, {Math.Max(DefaultWheelHeight, wheelColumns * 260)}px); margin:0 auto; justify-items:center; }}\n        .card {{ perspective:1200px; width:100%; max-width:220px; height:clamp(150px, 16vw, 220px); }}");
        sb.AppendLine("        .card-inner { position:relative; width:100%; height:100%; transform-style:preserve-3d; border-radius:18px; box-shadow:0 18px 35px rgba(0,0,0,0.45); transform:rotateY(0deg); }");
        sb.AppendLine("        .card-front, .card-back { position:absolute; inset:0; display:flex; flex-direction:column; align-items:center; justify-content:center; border-radius:18px; border:4px solid #000; box-sizing:border-box; backface-visibility:hidden; overflow:hidden; }");
        sb.AppendLine("        .card-front { background:linear-gradient(145deg, rgba(0,0,0,0.35), rgba(255,255,255,0.08)), var(--card-color); color:#f8fafc; }");
        sb.AppendLine("        .card-avatar {");
        sb.AppendLine("            position:absolute;");
        sb.AppendLine("            inset:14px;");
        sb.AppendLine("            width:calc(100% - 28px);");
        sb.AppendLine("            height:calc(100% - 28px);");
        sb.AppendLine("            object-fit:contain;");
        sb.AppendLine("            opacity:0.32;");
        sb.AppendLine("            pointer-events:none;");
        sb.AppendLine("            filter:drop-shadow(0 10px 18px rgba(0,0,0,0.35));");
        sb.AppendLine("            display:none;");
        sb.AppendLine("        }");
        sb.AppendLine("        .card-back { background:linear-gradient(145deg, rgba(34,197,94,0.98), rgba(5,150,105,0.9)); transform:rotateY(180deg); color:#062c1f; }");
        sb.AppendLine("        .card-number { font-size:38px; font-weight:900; margin-bottom:10px; letter-spacing:1px; position:relative; z-index:1; text-shadow:0 2px 12px rgba(0,0,0,0.55); }");
        sb.AppendLine("        .card-face { font-size:24px; font-weight:600; letter-spacing:0.5px; position:relative; z-index:1; text-shadow:0 2px 12px rgba(0,0,0,0.55); }");
        sb.AppendLine("        .card-result { font-size:32px; font-weight:800; }");
        sb.AppendLine("        .card.revealed .card-inner { animation:flipCard 1s cubic-bezier(.4,.2,.2,1) forwards; }");
        sb.AppendLine("        .card.revealed.loser .card-back { background:linear-gradient(145deg, rgba(248,113,113,0.95), rgba(153,27,27,0.95)); color:#2b0c0c; }");
        sb.AppendLine("        #result { font-size:28px; font-weight:600; text-shadow:0 0 12px rgba(0,0,0,0.6); }");
        sb.AppendLine("        @keyframes flipCard {");
        sb.AppendLine("            0% { transform:rotateY(0deg); }");
        sb.AppendLine("            100% { transform:rotateY(180deg); }");
        sb.AppendLine("        }");
        sb.AppendLine("    </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("    <div id=\"container\">");
        sb.AppendLine("        <div id=\"cards\">");
        // In the $$ raw string, {{...}} interpolates and single braces stay literal. Each card's
        // data-card attribute holds its number, which the script reads back with parseInt.
        sb.AppendLine(string.Join(Environment.NewLine, Enumerable.Range(1, cardCount).Select(i =>
            $$"""
            <div class="card" data-card="{{i}}">
                <div class="card-inner">
                    <div class="card-front">
                        <img class="card-avatar" alt="" />
                        <div class="card-number">{{i}}</div>
                        <div class="card-face"></div>
                    </div>
                    <div class="card-back">
                        <div class="card-result">{{(i == winningCard ? "WINNER" : "TRY AGAIN")}}</div>
                    </div>
                </div>
            </div>
            """)));
        sb.AppendLine("        </div>");
        sb.AppendLine("        <div id=\"result\">Waiting for the chosen player...</div>");
        sb.AppendLine("    </div>");
        // With no selection the script gets the literal null and reveal is false, so no card
        // matches and none flips.
        string selectedCardValue = selectedCard.HasValue
            ? selectedCard.Value.ToString(CultureInfo.InvariantCulture)
            : "null";
        string revealState = selectedCard.HasValue ? "true" : "false";
        // JsonSerializer turns the color and the avatar URL, including long data URLs, into
        // quoted, escaped JSON string literals that can be placed directly into the script.
        string jsColor = JsonSerializer.Serialize(cardColor);
        string jsAvatar = JsonSerializer.Serialize(avatar ?? string.Empty);
        sb.AppendLine("    <script>");
        sb.AppendLine($"        const cardColor = {jsColor};");
        sb.AppendLine($"        const broadcasterProfileUrl = {jsAvatar};");
        sb.AppendLine("        document.documentElement.style.setProperty('--card-color', cardColor);");
        sb.AppendLine("        const avatars = document.querySelectorAll('.card-avatar');");
        sb.AppendLine("        avatars.forEach(img => {");
        // An empty avatar string is falsy in JavaScript, so every avatar img is hidden and its src
        // removed.
        sb.AppendLine("            if (broadcasterProfileUrl) {");
        sb.AppendLine("                img.src = broadcasterProfileUrl;");
        sb.AppendLine("                img.style.display = 'block';");
        sb.AppendLine("            } else {");
        sb.AppendLine("                img.removeAttribute('src');");
        sb.AppendLine("                img.style.display = 'none';");
        sb.AppendLine("            }");
        sb.AppendLine("        });");
        sb.AppendLine($"        const winningCard = {winningCard};");
        sb.AppendLine($"        const selectedCard = {selectedCardValue};");
        sb.AppendLine($"        const reveal = {revealState};");
        sb.AppendLine("        const cards = document.querySelectorAll('.card');");
        sb.AppendLine("        cards.forEach(card => {");
        sb.AppendLine("            const value = parseInt(card.dataset.card, 10);");
        // Only the selected card gets winner or loser classes. The winner card's back is green and
        // a loser's back turns red.
        sb.AppendLine("            card.classList.remove('revealed','winner','loser');");
        sb.AppendLine("            if (reveal && value === selectedCard) {");
        sb.AppendLine("                const run = () => {");
        sb.AppendLine("                    card.classList.toggle('winner', value === winningCard);");
        sb.AppendLine("                    card.classList.toggle('loser', value !== winningCard);");
        sb.AppendLine("                    card.classList.add('revealed');");
        sb.AppendLine("                };");
        // 'revealed' is removed and offsetWidth is read to force layout of the unflipped state.
        // 'revealed' is then added after about one frame, so the flipCard animation plays instead
        // of jumping straight to its final frame.
        sb.AppendLine("                requestAnimationFrame(() => {");
        sb.AppendLine("                    card.classList.remove('revealed');");
        sb.AppendLine("                    void card.offsetWidth;");
        sb.AppendLine("                    setTimeout(run, 16);");
        sb.AppendLine("                });");
        sb.AppendLine("            }");
        sb.AppendLine("        });");
        sb.AppendLine("        const result = document.getElementById('result');");
        sb.AppendLine("        if (reveal) {");
        // A correct pick shows "Winner!"; otherwise the winning number is shown, e.g. "Winner was
        // card #7".
        sb.AppendLine("            result.textContent = selectedCard === winningCard ? 'Winner!' : `Winner was card #${winningCard}`;");
        sb.AppendLine("        } else {");
        // The card count is joined in by C#, so the page shows e.g. "(1-15)" for fifteen cards.
        sb.AppendLine("            result.textContent = 'Waiting for the chosen player to pick a number (1-" + cardCount + ")...';");
        sb.AppendLine("        }");
        sb.AppendLine("    </script>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        File.WriteAllText(_pickACardHtmlPath, sb.ToString());
    }

    /// <summary>
    /// Unlike at start, a custom image that fails to resolve does not block anything. It quietly
    /// falls through to the broadcaster image or to no avatar.
    /// </summary>
    private string? ResolvePickACardAvatarUrlOrDefault()
    {
        string customInput = _pickACardState.CustomCardImagePath?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(customInput) &&
            TryResolvePickACardAvatarUrl(customInput, out string customEmbedded, out _))
        {
            return customEmbedded;
        }

        string? profileFallback = _pickACardState.BroadcasterProfileImageUrl?.Trim();
        return string.IsNullOrWhiteSpace(profileFallback) ? null : profileFallback;
    }

    /// <summary>
    /// http and https URLs pass through unchanged. Any other input is treated as a local file path,
    /// checked for existence, extension, readability, non-zero size and a 2,000,000-byte limit, and
    /// then inlined as a base64 data URL. The error text is meant for a message box, and
    /// resolvedUrl stays empty on failure.
    /// </summary>
    private static bool TryResolvePickACardAvatarUrl(string input, out string resolvedUrl, out string error)
    {
        resolvedUrl = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Select an image file first.";
            return false;
        }

        string trimmed = input.Trim();
        // Absolute URIs with other schemes, such as file:, are not accepted here and go on to the
        // file-path checks.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            resolvedUrl = trimmed;
            return true;
        }

        if (!File.Exists(trimmed))
        {
            error = "Card image file not found. Click Browse to select an image.";
            return false;
        }

        // The extension is lowercased, so ".PNG" matches. The MIME type comes from the extension
        // only, and the file contents are not inspected.
        string contentType = (Path.GetExtension(trimmed) ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => string.Empty
        };

        if (string.IsNullOrWhiteSpace(contentType))
        {
            error = "Unsupported image type. Use PNG, JPG, GIF, or WEBP.";
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(trimmed);
        }
        catch (Exception ex)
        {
            error = "Unable to read card image file.\n\n" + ex.Message;
            return false;
        }

        if (bytes.Length == 0)
        {
            error = "Card image file is empty.";
            return false;
        }

        // The limit is 2,000,000 bytes, not 2 MiB. For example, a 1,500,000-byte PNG passes and
        // becomes a data URL of about 2,000,000 base64 characters.
        if (bytes.Length > 2_000_000)
        {
            error = "Card image is too large (max 2MB).";
            return false;
        }

        resolvedUrl = $"data:{contentType};base64,{Convert.ToBase64String(bytes)}";
        return true;
    }

    /// <summary>
    /// Saves the card color only if it is valid, otherwise saves it empty. The placement is copied
    /// field by field into a new ObsSceneItemTransform so the stored settings do not share that
    /// object with the live state. The use-placement flag and the scene item index are saved only
    /// when a placement exists. Player, scene and source names are not part of this save.
    /// </summary>
    private void SavePickACardSettings()
    {
        string normalizedColor = string.Empty;
        if (TryNormalizeHexColor(_pickACardState.CardColor, out string normalized))
        {
            normalizedColor = normalized;
        }

        ObsSceneItemTransform? placement = _pickACardState.SavedPlacement is null
            ? null
            : new ObsSceneItemTransform
            {
                PositionX = _pickACardState.SavedPlacement.PositionX,
                PositionY = _pickACardState.SavedPlacement.PositionY,
                Rotation = _pickACardState.SavedPlacement.Rotation,
                ScaleX = _pickACardState.SavedPlacement.ScaleX,
                ScaleY = _pickACardState.SavedPlacement.ScaleY,
                Alignment = _pickACardState.SavedPlacement.Alignment,
                CropLeft = _pickACardState.SavedPlacement.CropLeft,
                CropTop = _pickACardState.SavedPlacement.CropTop,
                CropRight = _pickACardState.SavedPlacement.CropRight,
                CropBottom = _pickACardState.SavedPlacement.CropBottom,
                BoundsType = _pickACardState.SavedPlacement.BoundsType,
                BoundsAlignment = _pickACardState.SavedPlacement.BoundsAlignment,
                BoundsWidth = _pickACardState.SavedPlacement.BoundsWidth,
                BoundsHeight = _pickACardState.SavedPlacement.BoundsHeight
            };

        _pickACardSettingsStorage.Save(new PickACardSettings
        {
            CardColor = normalizedColor,
            CardCount = _pickACardState.CardCount,
            CustomCardImagePath = _pickACardState.CustomCardImagePath ?? string.Empty,
            Width = _pickACardState.Width,
            Height = _pickACardState.Height,
            UseSavedPlacement = _pickACardState.UseSavedPlacement && placement is not null,
            SavedPlacement = placement,
            SavedSceneItemIndex = _pickACardState.UseSavedPlacement && placement is not null
                ? _pickACardState.SavedSceneItemIndex
                : null
        });
    }

    /// <summary>
    /// Returns null when there is no profile URL. Otherwise it tries to inline the image as a data
    /// URL. A failed status, a non-image content type, an empty or over-2,000,000-byte body, or any
    /// exception returns the plain URL, which OBS then loads itself.
    /// </summary>
    private async Task<string?> TryGetBroadcasterProfileImageForOverlayAsync()
    {
        string? profileUrl = await TryResolveChannelProfileImageUrlAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(profileUrl))
        {
            return null;
        }

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(profileUrl).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return profileUrl;
            }

            string? contentType = response.Content.Headers.ContentType?.MediaType;
            if (string.IsNullOrWhiteSpace(contentType) || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return profileUrl;
            }

            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (bytes.Length == 0 || bytes.Length > 2_000_000)
            {
                return profileUrl;
            }

            return $"data:{contentType};base64,{Convert.ToBase64String(bytes)}";
        }
        catch
        {
            return profileUrl;
        }
    }

    private static string NormalizeHexColorOrDefault(string? input, string fallback)
    {
        return TryNormalizeHexColor(input, out string normalized) ? normalized : fallback;
    }

    /// <summary>
    /// The '#' is optional on input and the output is uppercase, e.g. "1e40af" becomes "#1E40AF".
    /// "#abc" fails the length check and "#GGGGGG" fails hex parsing. Six hex digits are at most
    /// FFFFFF, which fits in an int.
    /// </summary>
    private static bool TryNormalizeHexColor(string? input, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string value = input.Trim();
        if (!value.StartsWith("#", StringComparison.Ordinal))
        {
            value = "#" + value;
        }

        if (value.Length != 7)
        {
            return false;
        }

        // Hex parsing rejects non-hex characters in the six digits. AllowHexSpecifier accepts no
        // sign or space, so "#-12345" and "# 12345" fail.
        if (!int.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        normalized = value.ToUpperInvariant();
        return true;
    }

    private static int? TryParsePickACardGuess(string message, int cardCount)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        int resolvedCardCount = cardCount is 12 or 15
            ? cardCount
            : 9;
        // Splitting on common punctuation lets "4!" or "4." count as the number 4.
        var tokens = message.Split(new[] { ' ', '\t', '\r', '\n', ',', '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string token in tokens)
        {
            if (int.TryParse(token, out int value) && value >= 1 && value <= resolvedCardCount)
            {
                return value;
            }
        }

        return null;
    }

    private static string ExtractMentionedUser(string? arguments)
    {
        string NormalizeMentionCandidate(string value)
        {
            Match match = MentionedUserRegex.Match(value);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return string.Empty;
        }

        string? fallback = null;
        foreach (string token in arguments.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Surrounding punctuation and quotes are trimmed so "@Viewer," and "\"Viewer\"" are
            // tested as bare names.
            string trimmed = token.Trim(new[] { ' ', ',', '.', '!', '?', ':', ';', '"', '\'' });
            if (trimmed.Length == 0)
            {
                continue;
            }

            if (trimmed.StartsWith("@", StringComparison.Ordinal))
            {
                return NormalizeMentionCandidate(trimmed[1..]);
            }

            fallback ??= NormalizeMentionCandidate(trimmed);
        }

        return fallback ?? string.Empty;
    }

    /// <summary>
    /// Sizes are kept when a saved placement is in use and both are positive. Otherwise the OBS
    /// base canvas size is used when available, replacing even positive values. If OBS gives no
    /// size, only non-positive sizes are filled from the wheel defaults.
    /// </summary>
    private async Task EnsurePickACardDimensionsAsync()
    {
        if (_pickACardState.UseSavedPlacement && _pickACardState.SavedPlacement is not null && _pickACardState.Width > 0 && _pickACardState.Height > 0)
        {
            return;
        }

        bool resolvedFromObs = false;
        try
        {
            ObsVideoSettings videoSettings = await _obsConnectionService.GetVideoSettingsAsync(_obsSettings);
            if (videoSettings is not null && videoSettings.BaseWidth > 0 && videoSettings.BaseHeight > 0)
            {
                _pickACardState.Width = videoSettings.BaseWidth;
                _pickACardState.Height = videoSettings.BaseHeight;
                resolvedFromObs = true;
            }
        }
        catch
        {
            // Fall back to defaults when OBS video metrics are unavailable.
        }

        if (!resolvedFromObs)
        {
            if (_pickACardState.Width <= 0)
            {
                _pickACardState.Width = DefaultWheelWidth;
            }

            if (_pickACardState.Height <= 0)
            {
                _pickACardState.Height = DefaultWheelHeight;
            }
        }
    }

    /// <summary>
    /// The field is cleared and every handler is detached before disposal, so no more events reach
    /// this window from the old client. UpdateChatInputState runs on both paths, so the chat input
    /// always reflects whether a client exists.
    /// </summary>
    private async Task DisposeChatClientAsync()
    {
        if (_chatClient is null)
        {
            UpdateChatInputState();
            return;
        }

        var client = _chatClient;
        _chatClient = null;
        client.MessageReceived -= OnIrcMessageReceived;
        client.SystemMessage -= ChatClient_SystemMessage;
        client.RaidDetected -= ChatClient_RaidDetected;
        client.UserJoined -= ChatClient_UserJoined;
        client.UserLeft -= ChatClient_UserLeft;
        client.UserListReceived -= ChatClient_UserListReceived;
        await client.DisposeAsync();
        UpdateChatInputState();
    }

    /// <summary>
    /// Does nothing without an auth result and channel id. A connection failure is shown as a
    /// redeem notice instead of being thrown.
    /// </summary>
    private async Task InitializeEventSubAsync()
    {
        if (_authResult is null || string.IsNullOrWhiteSpace(_channelId))
        {
            return;
        }

        try
        {
            await _eventSubClient.ConnectAsync(_authResult.AccessToken, _settings.ClientId, _channelId);
        }
        catch (Exception ex)
        {
            NotifyRedeemMessage("Channel redeems unavailable (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Calls Twitch's token validation endpoint with the "OAuth" authorization scheme. A
    /// non-success status throws through EnsureSuccessStatusCode. The JSON is read
    /// case-insensitively, and a null body or blank login throws InvalidOperationException.
    /// </summary>
    private async Task<TokenInfo> ValidateTokenAsync(string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://id.twitch.tv/oauth2/validate");
        request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", accessToken);

        using HttpResponseMessage response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        using Stream stream = await response.Content.ReadAsStreamAsync();
        TokenInfo info = await JsonSerializer.DeserializeAsync<TokenInfo>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("Twitch did not return token details.");

        if (string.IsNullOrWhiteSpace(info.Login))
        {
            throw new InvalidOperationException("Twitch did not return profile information.");
        }

        return info;
    }

    /// <summary>
    /// The menu and navigation handlers below only switch views and ignore both the sender and the
    /// event arguments.
    /// </summary>
    private void ManageCommandsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowCommandsView(null);
    }

    private void HomeNavButton_Click(object sender, RoutedEventArgs e)
    {
        ShowHomeView();
    }

    private void ManageRedeemsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowChannelRedeemsView();
    }

    private void ManageSoundsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowSoundsView();
    }

    private void ManageVideosMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowVideosView();
    }

    private void PlusProgramMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowPlusProgramView();
    }
}

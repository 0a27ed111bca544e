using System;
using System.Windows;
using System.Windows.Controls;

namespace TwitchBotApp.Windows
{
    public partial class SettingsView : UserControl
    {
        private bool _twitchConnected;
        private bool _obsConnected;
        private bool _botConnected;
        private bool _tutorialActive;
        private TutorialStep _tutorialStep = TutorialStep.None;
        private bool _botStepSkipped;
        private bool _suppressThemeToggle;

        private enum TutorialStep
        {
            None = 0,
            Twitch = 1,
            Obs = 2,
            Bot = 3,
            Complete = 4
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsView"/> class.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Occurs when the user requests a Twitch connection.
        /// </summary>
        public event EventHandler? ConnectRequested;

        /// <summary>
        /// Occurs when the user requests disconnecting from Twitch.
        /// </summary>
        public event EventHandler? DisconnectRequested;

        /// <summary>
        /// Occurs when the user wants to configure OBS credentials.
        /// </summary>
        public event EventHandler? ConfigureObsRequested;

        /// <summary>
        /// Occurs when the user wants to test OBS connectivity.
        /// </summary>
        public event EventHandler? TestObsRequested;

        /// <summary>
        /// Occurs when the user wants to authorize a bot account.
        /// </summary>
        public event EventHandler? ConnectBotRequested;

        /// <summary>
        /// Occurs when the user wants to disconnect the bot account.
        /// </summary>
        public event EventHandler? DisconnectBotRequested;

        /// <summary>
        /// Occurs when the user wants to create a backup.
        /// </summary>
        public event EventHandler? CreateBackupRequested;

        /// <summary>
        /// Occurs when the user wants to restore a backup.
        /// </summary>
        public event EventHandler? RestoreBackupRequested;

        /// <summary>
        /// Occurs when the user wants to close the settings surface.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// Occurs when the dark mode toggle changes.
        /// </summary>
        public event EventHandler<bool>? DarkModeToggled;

        /// <summary>
        /// Applies the current dark mode state to the UI without raising the toggle event.
        /// </summary>
        /// <param name="isEnabled">Whether dark mode is enabled.</param>
        public void SetDarkModeState(bool isEnabled)
        {
            // Returns early if the control tree is not built yet and the named element is still
            // null.
            if (DarkModeToggle == null)
            {
                return;
            }

            // Setting IsChecked raises Checked or Unchecked synchronously; the flag stops that
            // from being echoed back as a user toggle through DarkModeToggled.
            _suppressThemeToggle = true;
            DarkModeToggle.IsChecked = isEnabled;
            _suppressThemeToggle = false;
        }

        /// <summary>
        /// Updates the Twitch connection indicator to reflect the broadcaster's state.
        /// </summary>
        /// <param name="isConnected">Whether Twitch authorization has succeeded.</param>
        /// <param name="channel">The current Twitch channel.</param>
        public void UpdateTwitchState(bool isConnected, string? channel)
        {
            _twitchConnected = isConnected;
            TwitchStatusTextBlock.Text = isConnected
                ? $"Connected as {channel ?? "your channel"}."
                : "Not connected to Twitch.";

            ToggleTwitchButton.Content = isConnected ? "Disconnect" : "Connect to Twitch";
            // Each state update re-runs the tutorial so a connection made outside it can advance
            // the current step.
            EvaluateTutorialProgress();
        }

        /// <summary>
        /// Updates the OBS connection indicator.
        /// </summary>
        /// <param name="isConnected">Whether we have confirmed an OBS connection.</param>
        public void UpdateObsState(bool isConnected)
        {
            _obsConnected = isConnected;
            ObsStatusTextBlock.Text = isConnected
                ? "Connected to OBS WebSocket."
                : "OBS connection unavailable.";

            EvaluateTutorialProgress();
        }

        /// <summary>
        /// Updates the bot connection indicator.
        /// </summary>
        /// <param name="isConnected">Whether the bot client is connected.</param>
        /// <param name="botName">The username authorized as the bot.</param>
        public void UpdateBotState(bool isConnected, string? botName)
        {
            _botConnected = isConnected;
            if (isConnected)
            {
                var identity = botName ?? "bot account";
                BotStatusTextBlock.Text = $"Connected as {identity}.";
            }
            else
            {
                BotStatusTextBlock.Text = "No bot connected. DalbeRio will chat as the broadcaster.";
            }

            ToggleBotButton.Content = isConnected ? "Disconnect Bot" : "Connect Bot";
            EvaluateTutorialProgress();
        }

        private void ToggleTwitchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_twitchConnected)
            {
                DisconnectRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ConnectRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ConfigureObsButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigureObsRequested?.Invoke(this, EventArgs.Empty);
        }

        private void TestObsButton_Click(object sender, RoutedEventArgs e)
        {
            TestObsRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ToggleBotButton_Click(object sender, RoutedEventArgs e)
        {
            if (_botConnected)
            {
                DisconnectBotRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ConnectBotRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private void StartTutorialButton_Click(object sender, RoutedEventArgs e)
        {
            _tutorialActive = true;
            _tutorialStep = TutorialStep.Twitch;
            _botStepSkipped = false;
            StartTutorialButton.IsEnabled = false;
            TutorialPanel.Visibility = Visibility.Visible;
            UpdateTutorialContent();

            // Evaluate immediately so users can jump to the next step if something is already done.
            EvaluateTutorialProgress();
        }

        /// <summary>
        /// Skipping only applies on the bot step; clicks at any other step are ignored.
        /// </summary>
        private void SkipBotStepButton_Click(object sender, RoutedEventArgs e)
        {
            if (_tutorialStep != TutorialStep.Bot)
            {
                return;
            }

            _botStepSkipped = true;
            // Marks the bot as skipped so the completion text says a bot can be added later.
            CompleteTutorial();
        }

        private void EndTutorialButton_Click(object sender, RoutedEventArgs e)
        {
            ResetTutorial();
        }

        private void DarkModeToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressThemeToggle)
            {
                return;
            }

            DarkModeToggled?.Invoke(this, DarkModeToggle.IsChecked == true);
        }

        /// <summary>
        /// Walks the steps in order, Twitch, then OBS, then Bot. Each already-satisfied step
        /// advances, so with Twitch and OBS both connected one call moves from Twitch straight to
        /// Bot.
        /// </summary>
        private void EvaluateTutorialProgress()
        {
            if (!_tutorialActive)
            {
                // If the tutorial is idle but showing the completion stage, refresh
                // the completion callout in case the connection state changed.
                if (_tutorialStep == TutorialStep.Complete)
                {
                    UpdateTutorialContent();
                }
                return;
            }

            // Allow the tutorial to automatically advance through every step
            // whose connection is already in place.
            TutorialStep previousStep;

            // The loop stops when a pass leaves the step unchanged, which is the first step whose
            // connection is still missing.
            do
            {
                previousStep = _tutorialStep;

                switch (_tutorialStep)
                {
                    case TutorialStep.Twitch:
                        if (_twitchConnected)
                        {
                            _tutorialStep = TutorialStep.Obs;
                        }
                        break;
                    case TutorialStep.Obs:
                        if (_obsConnected)
                        {
                            _tutorialStep = TutorialStep.Bot;
                        }
                        break;
                    case TutorialStep.Bot:
                        if (_botConnected)
                        {
                            // CompleteTutorial redraws the panel itself, so returning here avoids
                            // drawing it again.
                            CompleteTutorial();
                            return;
                        }
                        break;
                }
            }
            while (_tutorialStep != previousStep);

            UpdateTutorialContent();
        }

        private void UpdateTutorialContent()
        {
            // None means the tutorial is not running: the panel is hidden and Start is enabled
            // again.
            if (_tutorialStep == TutorialStep.None)
            {
                TutorialPanel.Visibility = Visibility.Collapsed;
                StartTutorialButton.IsEnabled = true;
                return;
            }

            TutorialPanel.Visibility = Visibility.Visible;

            string stepTitle;
            string instructions;
            string status;
            // Only the optional bot step offers Skip; every other step hides it.
            bool showSkipButton = false;

            switch (_tutorialStep)
            {
                case TutorialStep.Twitch:
                    stepTitle = "Step 1 of 3 – Connect Twitch";
                    instructions = "Click \"Connect to Twitch\" above and approve the login prompt. We'll automatically move to the next step once DalbeRio is connected.";
                    status = _twitchConnected
                        ? "Connected ✔"
                        : "Not connected yet.";
                    break;
                case TutorialStep.Obs:
                    stepTitle = "Step 2 of 3 – Connect OBS";
                    instructions = "Click \"Configure\" to enter your OBS WebSocket settings, then press \"Test Connection\". Once OBS responds, you're ready for the next step.";
                    status = _obsConnected
                        ? "OBS connection detected ✔"
                        : "Test has not succeeded yet.";
                    break;
                case TutorialStep.Bot:
                    stepTitle = "Step 3 of 3 – Connect a bot (optional)";
                    instructions = "Authorize a secondary Twitch account to run chat commands. Click \"Connect Bot\" above, or skip if you'd rather keep using the broadcaster account.";
                    status = _botConnected
                        ? "Bot connected ✔"
                        : "No bot connected.";
                    showSkipButton = true;
                    break;
                case TutorialStep.Complete:
                    stepTitle = "Tutorial complete";
                    instructions = _botStepSkipped
                        ? "You're ready to use DalbeRio. Twitch and OBS are connected, and you can connect a bot later anytime."
                        : "You're ready to use DalbeRio. Twitch, OBS, and your bot are all connected!";
                    status = "You can close this tutorial or restart it at any time.";
                    break;
                default:
                    stepTitle = "Tutorial";
                    instructions = string.Empty;
                    status = string.Empty;
                    break;
            }

            TutorialStepTextBlock.Text = stepTitle;
            TutorialInstructionTextBlock.Text = instructions;
            TutorialStatusTextBlock.Text = status;
            SkipBotStepButton.Visibility = showSkipButton ? Visibility.Visible : Visibility.Collapsed;
            EndTutorialButton.Content = _tutorialStep == TutorialStep.Complete ? "Close tutorial" : "End tutorial";
        }

        private void CompleteTutorial()
        {
            // Clearing the active flag stops later state updates from advancing past Complete;
            // they only redraw it.
            _tutorialActive = false;
            _tutorialStep = TutorialStep.Complete;
            StartTutorialButton.IsEnabled = true;
            UpdateTutorialContent();
        }

        /// <summary>
        /// Unlike CompleteTutorial this does not redraw the panel; it hides it directly and clears
        /// the skip flag for the next run.
        /// </summary>
        private void ResetTutorial()
        {
            _tutorialActive = false;
            _tutorialStep = TutorialStep.None;
            _botStepSkipped = false;
            TutorialPanel.Visibility = Visibility.Collapsed;
            StartTutorialButton.IsEnabled = true;
            // Keep per-connection status visible without replaying the guided steps.
            // The tutorial panel stays hidden until it's invoked again.
        }

        private void CreateBackupButton_Click(object sender, RoutedEventArgs e)
        {
            CreateBackupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RestoreBackupButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreBackupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}

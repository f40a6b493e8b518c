/*
 * Runs a three-screen installer. A fresh machine sees the consent screen. If the installed
 * executable already exists, a mode screen offers update or uninstall instead. Either path then
 * leads to a progress screen. One action button starts, continues, cancels or closes, depending on
 * which screen is visible and whether a run is active. The window is its own DataContext, and each
 * bound property raises PropertyChanged so the view follows state. Install/update and uninstall
 * runs share one cancellation source and the _isInstalling flag, forward InstallerProgress updates
 * to the status text, bar and taskbar, and close the window after success or cancellation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Shell;

namespace BelnoVo.Installer;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly InstallerService _installerService;
    private bool _isConsentAccepted;
    /// <summary>
    /// True only while a run is in progress. It turns the action button into a cancel button and
    /// stops the consent checkbox from changing the button's enabled state.
    /// </summary>
    private bool _isInstalling;
    private bool _installSucceeded;
    private bool _isActionButtonEnabled;
    private double _progressValue;
    private string _statusMessage = "Preparando a instalação...";
    private string _progressTitle = "Instalando o BelnoVo...";
    private string _actionButtonText = "Instalar";
    /// <summary>
    /// Created per run and disposed and set to null in that run's finally block, so null means no
    /// run is active.
    /// </summary>
    private CancellationTokenSource? _installationCancellationTokenSource;
    /// <summary>
    /// Defaults to true to match the Update mode the constructor picks when an existing
    /// installation is found.
    /// </summary>
    private bool _isUpdateSelected = true;
    private bool _isUninstallSelected;
    /// <summary>
    /// The default enum value is Visible, so the consent screen shows unless the constructor
    /// collapses it.
    /// </summary>
    private Visibility _consentVisibility;
    private Visibility _modeVisibility = Visibility.Collapsed;
    private Visibility _progressVisibility = Visibility.Collapsed;
    /// <summary>
    /// Defaults to Install. The constructor switches it to Update for existing installations, and
    /// the consent path sets Install explicitly before running.
    /// </summary>
    private InstallerMode _selectedMode;
    private TaskbarItemProgressState _taskbarProgressState;

    private enum InstallerMode
    {
        Install,
        Update,
        Uninstall
    }

    public MainWindow()
    {
        // An infinite HttpClient timeout means a long request ends only through the cancellation
        // token or a failure, not a client-side time limit.
        _installerService = new InstallerService(
            new HttpClient { Timeout = Timeout.InfiniteTimeSpan },
            new ShortcutService());

        InitializeComponent();
        DataContext = this;
        // ToString(3) gives major.minor.build, for example 1.4.2. If the version is null, the
        // interpolation leaves a trailing space that TrimEnd removes.
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        Title = $"Instalador do BelnoVo {version?.ToString(3)}".TrimEnd();

        var installerPaths = InstallerPaths.Create();
        // An existing installation is detected only by the presence of the executable at the
        // resolved path.
        var hasExistingInstallation = File.Exists(installerPaths.ExecutablePath);

        // Without an installation, the consent screen stays and the action button remains disabled
        // until IsConsentAccepted becomes true.
        if (hasExistingInstallation)
        {
            ConsentVisibility = Visibility.Collapsed;
            ModeVisibility = Visibility.Visible;
            _selectedMode = InstallerMode.Update;
            IsActionButtonEnabled = true;
            ActionButtonText = "Continuar";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    public string ProgressTitle
    {
        get => _progressTitle;
        private set
        {
            _progressTitle = value;
            OnPropertyChanged();
        }
    }

    public double ProgressValue
    {
        get => _progressValue;
        private set
        {
            _progressValue = value;
            OnPropertyChanged();
            // TaskbarProgressValue is derived from this value, so its binding must be notified
            // too.
            OnPropertyChanged(nameof(TaskbarProgressValue));
        }
    }

    /// <summary>
    /// ProgressValue uses a 0 to 100 scale, while the taskbar expects 0 to 1. For example, 45
    /// becomes 0.45.
    /// </summary>
    public double TaskbarProgressValue => ProgressValue / 100d;

    public TaskbarItemProgressState TaskbarProgressState
    {
        get => _taskbarProgressState;
        private set
        {
            _taskbarProgressState = value;
            OnPropertyChanged();
        }
    }

    public string ActionButtonText
    {
        get => _actionButtonText;
        private set
        {
            _actionButtonText = value;
            OnPropertyChanged();
        }
    }

    public bool IsActionButtonEnabled
    {
        get => _isActionButtonEnabled;
        private set
        {
            _isActionButtonEnabled = value;
            OnPropertyChanged();
        }
    }

    public bool IsConsentAccepted
    {
        get => _isConsentAccepted;
        set
        {
            _isConsentAccepted = value;
            OnPropertyChanged();

            // Only on the idle consent screen does the checkbox drive the button, so toggling it
            // cannot re-enable the button during a run or on the mode screen.
            if (!_isInstalling && _consentVisibility == Visibility.Visible)
            {
                IsActionButtonEnabled = value;
            }
        }
    }

    public bool IsUpdateSelected
    {
        get => _isUpdateSelected;
        set
        {
            _isUpdateSelected = value;
            OnPropertyChanged();

            // Setting false leaves _selectedMode alone; the other option's setter records the new
            // choice when it becomes true.
            if (value)
            {
                _selectedMode = InstallerMode.Update;
            }
        }
    }

    public bool IsUninstallSelected
    {
        get => _isUninstallSelected;
        set
        {
            _isUninstallSelected = value;
            OnPropertyChanged();

            if (value)
            {
                _selectedMode = InstallerMode.Uninstall;
            }
        }
    }

    public Visibility ConsentVisibility
    {
        get => _consentVisibility;
        private set
        {
            _consentVisibility = value;
            OnPropertyChanged();
        }
    }

    public Visibility ModeVisibility
    {
        get => _modeVisibility;
        private set
        {
            _modeVisibility = value;
            OnPropertyChanged();
        }
    }

    public Visibility ProgressVisibility
    {
        get => _progressVisibility;
        private set
        {
            _progressVisibility = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The checks run in order: consent screen, mode screen, active run, otherwise close. Both
    /// screens are collapsed before a run starts, so clicks during a run reach the cancel branch.
    /// </summary>
    private async void ActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ConsentVisibility == Visibility.Visible)
        {
            if (!IsConsentAccepted)
            {
                return;
            }

            _selectedMode = InstallerMode.Install;
            ProgressTitle = "Instalando o BelnoVo...";
            ConsentVisibility = Visibility.Collapsed;
            ProgressVisibility = Visibility.Visible;
            await RunInstallationAsync();
            return;
        }

        if (ModeVisibility == Visibility.Visible)
        {
            ProgressTitle = _selectedMode == InstallerMode.Uninstall
                ? "Desinstalando o BelnoVo..."
                : "Atualizando o BelnoVo...";
            ModeVisibility = Visibility.Collapsed;
            ProgressVisibility = Visibility.Visible;

            if (_selectedMode == InstallerMode.Uninstall)
            {
                await RunUninstallAsync();
                return;
            }

            await RunInstallationAsync();
            return;
        }

        if (_isInstalling)
        {
            // Cancelling makes the running operation throw OperationCanceledException, and that
            // run's catch block then closes the window.
            _installationCancellationTokenSource?.Cancel();
            IsActionButtonEnabled = false;
            ActionButtonText = "Cancelando...";
            StatusMessage = "Cancelando...";
            return;
        }

        Close();
    }

    private void TermsHyperlink_OnClick(object sender, RoutedEventArgs e)
    {
        // The shell opens the terms page in the default handler. Any failure is ignored so
        // installation can proceed.
        try
        {
            Process.Start(new ProcessStartInfo("https://produto.example/termos-de-uso")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Best effort: installer can continue even if browser launch fails.
        }
    }

    private async Task RunInstallationAsync()
    {
        // Releases any previous source before replacing it.
        _installationCancellationTokenSource?.Dispose();
        _installationCancellationTokenSource = new CancellationTokenSource();
        _isInstalling = true;
        _installSucceeded = false;
        IsActionButtonEnabled = true;
        ActionButtonText = "Cancelar";
        StatusMessage = "Preparando a instalação...";

        // Progress<T> created on the UI thread posts its callbacks back to that thread's context,
        // so these property setters run where the bindings live.
        var progress = new Progress<InstallerProgress>(update =>
        {
            StatusMessage = update.Message;

            // A message-only update with no percentage leaves the bar where it was.
            if (update.Percentage.HasValue)
            {
                ProgressValue = update.Percentage.Value;
            }

            // Completed clears the taskbar indicator, Error shows the error state, and any other
            // state shows normal progress.
            TaskbarProgressState = update.State switch
            {
                InstallerProgressState.Completed => TaskbarItemProgressState.None,
                InstallerProgressState.Error => TaskbarItemProgressState.Error,
                _ => TaskbarItemProgressState.Normal
            };
        });

        try
        {
            var installResult = await _installerService
                .InstallOrUpdateAsync(progress, _installationCancellationTokenSource.Token);
            // On failure the window stays open with a "Fechar" button so the last status message
            // remains readable. Success closes automatically after a short pause.
            _installSucceeded = installResult.Succeeded;

            ActionButtonText = "Fechar";
            IsActionButtonEnabled = true;

            if (installResult.Succeeded)
            {
                // The 1.2 second pause lets the final progress message be seen before Close.
                await Task.Delay(TimeSpan.FromMilliseconds(1200));
                Close();
            }
        }
        catch (OperationCanceledException)
        {
            // During the 600 ms pause before closing, the button is disabled and shows
            // "Cancelando...", so it cannot be clicked again.
            _installSucceeded = false;
            StatusMessage = "Instalação cancelada.";
            ActionButtonText = "Cancelando...";
            IsActionButtonEnabled = false;
            await Task.Delay(TimeSpan.FromMilliseconds(600));
            Close();
        }
        finally
        {
            // Runs after every outcome, including after Close, so the flag and token source never
            // outlive the run.
            _isInstalling = false;
            _installationCancellationTokenSource?.Dispose();
            _installationCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Follows the same sequence as RunInstallationAsync, with UninstallAsync and
    /// uninstall-specific messages, and reuses the same token source field and _isInstalling flag.
    /// </summary>
    private async Task RunUninstallAsync()
    {
        _installationCancellationTokenSource?.Dispose();
        _installationCancellationTokenSource = new CancellationTokenSource();
        _isInstalling = true;
        _installSucceeded = false;
        IsActionButtonEnabled = true;
        ActionButtonText = "Cancelar";
        StatusMessage = "Preparando a desinstalação...";

        var progress = new Progress<InstallerProgress>(update =>
        {
            StatusMessage = update.Message;

            if (update.Percentage.HasValue)
            {
                ProgressValue = update.Percentage.Value;
            }

            TaskbarProgressState = update.State switch
            {
                InstallerProgressState.Completed => TaskbarItemProgressState.None,
                InstallerProgressState.Error => TaskbarItemProgressState.Error,
                _ => TaskbarItemProgressState.Normal
            };
        });

        try
        {
            var uninstallResult = await _installerService
                .UninstallAsync(progress, _installationCancellationTokenSource.Token);
            // As with installation, a failed result keeps the window open with "Fechar" instead of
            // closing.
            _installSucceeded = uninstallResult.Succeeded;

            ActionButtonText = "Fechar";
            IsActionButtonEnabled = true;

            if (uninstallResult.Succeeded)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(1200));
                Close();
            }
        }
        catch (OperationCanceledException)
        {
            _installSucceeded = false;
            StatusMessage = "Desinstalação cancelada.";
            ActionButtonText = "Cancelando...";
            IsActionButtonEnabled = false;
            await Task.Delay(TimeSpan.FromMilliseconds(600));
            Close();
        }
        finally
        {
            _isInstalling = false;
            _installationCancellationTokenSource?.Dispose();
            _installationCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments, while ProgressValue passes TaskbarProgressValue explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/*
 * Runs the launcher's main window. On load it fills the inputs from saved settings and starts
 * polling the game server's status. It also fetches a remote manifest that supplies the server
 * address, news, promo tiles, a base-game download, the mod package list and, when one is offered,
 * a launcher update. Play and Verify both go through RunAsync. It checks the inputs, fetches the
 * manifest again and syncs mod files and the server cache; for Play it also checks the server,
 * registers a session, starts the game and attaches anti-cheat monitoring. Long operations share
 * _operationCts: while it is non-null the window counts as busy, SetUiBusy locks the inputs and
 * the Play button cancels instead of starting. Most handlers change the single _settings object
 * and save it straight away, so it is the state they share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ZenviVo.Models;
using ZenviVo.Services;

namespace ZenviVo;

public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly GtaDetectionService _gtaDetectionService;
    private readonly SyncService _syncService;
    private readonly UpdateService _updateService = new();
    private readonly BaseGameService _baseGameService = new();
    private readonly PromoService _promoService = new();
    private readonly GameLauncherService _gameLauncherService;
    /// <summary>
    /// Loaded once in the constructor. Handlers change this one instance and pass it to
    /// _settingsService.Save after each change, so nothing else holds a separate copy.
    /// </summary>
    private readonly LauncherSettings _settings;
    /// <summary>
    /// View list bound to PackagesItemsControl. ApplyPackages rebuilds it, and SavePackageChoices,
    /// UpdatePackagesSummary, SetAllPackages and RunAsync read each item's IsEnabled from it.
    /// </summary>
    private readonly List<ModPackageItem> _packages = new();
    /// <summary>
    /// Drives a status poll every 30 seconds. OnWindowLoaded starts it and OnClosed stops it.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Non-null while an install, a launcher update, a sync or an installer download runs, and it
    /// serves as the busy flag. Each such operation creates it, then disposes it and resets it to
    /// null in its finally block. Play cancels through it, and the nickname popup and the base game
    /// install refuse to start while it is set.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Monitoring for the current game session, or null when none runs. RunAsync replaces it on
    /// each launch, ResumeMonitoringIfGameRunningAsync fills it after a restart, and OnClosed
    /// disposes it.
    /// </summary>
    private AntiCheatService? _antiCheat;
    /// <summary>
    /// These values hold until a manifest supplies a host that matches HostRegex and a port in
    /// 1..65535.
    /// </summary>
    private string _serverHost = "203.0.113.10";
    private int _serverPort = 7777;
    /// <summary>
    /// Last poll result. RefreshServerStatusAsync compares against it so it logs only
    /// online/offline changes, and the copied log header reports it.
    /// </summary>
    private ServerStatus? _serverStatus;
    /// <summary>
    /// Stops polls from overlapping, since the timer, StateChanged, startup and a server address
    /// change can all start one.
    /// </summary>
    private bool _statusRefreshing;
    /// <summary>
    /// The static brushes are frozen by CreateBrush, so one instance serves every use.
    /// </summary>
    private static readonly Brush AllEnabledBrush = CreateBrush(140, 227, 223);
    private static readonly Brush AllDisabledBrush = CreateBrush(238, 146, 169);
    private static readonly Brush PartialBrush = CreateBrush(230, 204, 139);
    private static readonly Brush OnlineBrush = CreateBrush(132, 214, 182);
    private static readonly Brush AccentBrush = CreateBrush(233, 131, 181);
    private static readonly Brush DotBrush = CreateBrush(55, 48, 63);
    private readonly List<NewsViewItem> _newsItems = new();
    /// <summary>
    /// Latest manifest applied. The base game install button reads its BaseGame entry, and
    /// ScanService receives it when building launch and resume reports.
    /// </summary>
    private LauncherManifest? _lastManifest;
    /// <summary>
    /// Index of the news item on screen. ShowNews wraps it into range, so the Prev and Next
    /// handlers can pass any integer.
    /// </summary>
    private int _newsIndex;
    /// <summary>
    /// Shared effect set on MainContent while any overlay is open; see UpdateOverlayBlur.
    /// </summary>
    private readonly BlurEffect _overlayBlur = new() { Radius = 16 };
    /// <summary>
    /// Set when Play opened the terms overlay, so that accepting continues straight into a launch.
    /// The plain terms link and a decline both clear it.
    /// </summary>
    private bool _launchAfterTosAccept;

    /// <summary>
    /// Fallback list, used only when settings hold no KnownPackages saved from an earlier manifest.
    /// Entries that set Files name individual files, and the others name a Folder. They pass
    /// through the same ApplyPackages filter as manifest entries.
    /// </summary>
    private static readonly List<ModPackage> DefaultPackages = new()
    {
        new ModPackage { Id = "cleo4", Description = "CLEO 4 script runtime. HUD Fix and other .cs scripts need it, so keep it on unless you know why you are turning it off.", Name = "CLEO4", Files = new List<string> { "CLEO.asi", "cleo/" } },
        new ModPackage { Description = "Fixes things that break at high frame rates: swimming, bike leaning, animations and physics that were tuned for 30 FPS.", Name = "Framerate Vigilante", Folder = "FramerateVigilante" },
        new ModPackage { Description = "Removes the extra zeros from the HUD money counter. Needs CLEO4.", Name = "HUD Fix", Folder = "HudFix" },
        new ModPackage { Description = "Keeps HUD text and icons at their intended size on high resolutions instead of shrinking them.", Name = "HUD Scale Fix", Folder = "HudScaleFix" },
        new ModPackage { Description = "Fixes the radar disc not being able to be recoloured, so radar colour changes actually show.", Name = "Radar Color Fix", Folder = "RadarColorFix" },
        new ModPackage { Description = "A large collection of bug fixes for GTA San Andreas on modern PCs. Crashes with SA-MP Addon, so keep it off if you use the Addon.", Name = "SilentPatch", Folder = "SilentPatch" },
        new ModPackage { Description = "Restores the smooth sky gradient from the PS2 version of the game.", Name = "Sky Gradient", Folder = "SkyGrad" },
        new ModPackage { Description = "Hold the sprint key to keep running instead of tapping it.", Name = "Sprint Hook", Folder = "SprintHook" },
        new ModPackage { Description = "Vice City style HUD textures: weapon icons, radar frame, health and armour bars.", Name = "Vice City HUD", Folder = "VC HUD" },
        new ModPackage { Description = "Menu click and navigation sounds from Vice City.", Name = "Vice City Menu Sounds", Folder = "VC Menu sounds" },
        new ModPackage { Description = "Vice City style pickup and marker models.", Name = "Vice City Pickups", Folder = "VC Pickups" },
        new ModPackage { Description = "Vice City lighting, sky colours and time-of-day atmosphere.", Name = "Vice City Timecyc", Folder = "VC Timecyc" },
        new ModPackage { Description = "Vice City liveries and decals on police, emergency and service vehicles.", Name = "Vice City Vehicle Decals", Folder = "VC Vehicle Decals" },
        new ModPackage { Description = "Vice City water colour and wave textures.", Name = "Vice City Water", Folder = "VC Water" },
        new ModPackage { Description = "Weapon sound effects from Vice City.", Name = "Vice City Weapon Sounds", Folder = "VC Weapon Sounds" },
        new ModPackage { Description = "Vice City weapon models.", Name = "Vice City Weapons", Folder = "VC Weapons" },
        new ModPackage { Id = "interfaceeditor", Description = "Move and resize HUD elements in game. The hotkey is set in InterfaceEditor.ini, which the launcher never overwrites once you edit it.", Name = "Interface Editor", Files = new List<string> { "InterfaceEditor.asi", "InterfaceEditor.ini" } },
        new ModPackage { Id = "framelimiter", Description = "Caps the frame rate precisely for smoother, more stable play. The cap is set in PreciseFramerateLimiter.cfg.", Name = "Precise Framerate Limiter", Files = new List<string> { "PreciseFramerateLimiter.asi", "PreciseFramerateLimiter.cfg" } },
        new ModPackage { Id = "refreshratefix", Description = "Runs the game at your monitor's refresh rate instead of being locked to 60 Hz.", Name = "Refresh Rate Fix", Files = new List<string> { "RefreshRateFixBySampleAuthor.ASI" } },
        new ModPackage { Id = "yaxisfix", Description = "Makes vertical mouse sensitivity match horizontal sensitivity.", Name = "Y-Axis Sensitivity Fix", Files = new List<string> { "Y-Axis_Sensitivity_Fix_gta3vcsa.asi" } }
    };

    /// <summary>
    /// Builds the services, loads the settings and then fills the UI from them. The order matters:
    /// InitializeUiValues and ApplyPackages both read _settings, and ApplyPackages also needs the
    /// saved disabled and optional package choices.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _settingsService = new SettingsService();
        _gtaDetectionService = new GtaDetectionService();
        _syncService = new SyncService();
        _gameLauncherService = new GameLauncherService(_gtaDetectionService);
        _settings = _settingsService.Load();

        InitializeUiValues();

        // On first use the recent-name list is seeded with the saved nickname, but only if that
        // nickname passes PlayerNameRegex, so the dropdown can show it.
        if (_settings.RecentPlayerNames.Count == 0 && PlayerNameRegex().IsMatch(_settings.PlayerName))
        {
            _settings.RecentPlayerNames.Add(_settings.PlayerName);
        }
        RefreshRecentNames();

        // Closes the recent-names popup when the window loses activation. The check is queued at
        // Input priority so IsActive and keyboard focus have settled first; the popup stays open
        // while its own content holds keyboard focus.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsActive && RecentNamesPopup.Child?.IsKeyboardFocusWithin != true)
            {
                RecentNamesPopup.IsOpen = false;
            }
        }), DispatcherPriority.Input);

        // The saved manifest list wins over the built-in defaults once any manifest has been
        // applied.
        ApplyPackages(_settings.KnownPackages.Count > 0
            ? _settings.KnownPackages
            : DefaultPackages);

        VersionTextBlock.Text = $"v{UpdateService.CurrentVersion}";
        SettingsVersionTextBlock.Text = $"Launcher v{UpdateService.CurrentVersion}";
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets the static brushes be shared and skips change
    /// tracking on every use.
    /// </summary>
    private static Brush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Rebuilds the bound package list from a manifest or default list. A package is kept only when
    /// its Key is non-blank, contains no '/', '\\' or ':', and the package is locked or names a
    /// folder or at least one file. For example, a Key of "mods/x" or a package with no Folder and
    /// no Files is dropped.
    /// </summary>
    private void ApplyPackages(List<ModPackage> packages)
    {
        var usable = packages
            .Where(p => !string.IsNullOrWhiteSpace(p.Key)
                        && p.Key.IndexOfAny(new[] { '/', '\\', ':' }) < 0
                        && (p.Locked || !string.IsNullOrWhiteSpace(p.Folder) || p.Files.Count > 0))
            .ToList();

        // Skips the rebuild when the kept packages match the current items one for one, in order,
        // on key, name, description, warning, lock state and note. Re-applying the same manifest
        // then does not reset the list. Zip pairs items by position, so a reordered list counts as
        // changed.
        var unchanged = usable.Count == _packages.Count
                        && usable.Zip(_packages).All(pair =>
                            pair.Item1.Key == pair.Item2.PackageKey
                            && DisplayName(pair.Item1) == pair.Item2.Name
                            && Description(pair.Item1) == pair.Item2.Description
                            && (pair.Item1.Warning ?? string.Empty) == pair.Item2.Warning
                            && pair.Item1.Locked == pair.Item2.IsLocked
                            && Note(pair.Item1) == pair.Item2.Note);
        if (unchanged)
        {
            return;
        }

        // Saved choices are matched to package keys without regard to case.
        var disabled = new HashSet<string>(_settings.DisabledPackages, StringComparer.OrdinalIgnoreCase);
        var enabledOptional = new HashSet<string>(_settings.EnabledOptionalPackages, StringComparer.OrdinalIgnoreCase);

        _packages.Clear();
        foreach (var package in usable)
        {
            // Locked packages are never enabled and lose their warning. A package without a
            // warning is on unless its key is in DisabledPackages; a package with a warning is off
            // unless its key is in EnabledOptionalPackages. For example, a warned package that has
            // never been opted into starts unchecked.
            _packages.Add(new ModPackageItem
            {
                Name = DisplayName(package),
                Description = Description(package),
                PackageKey = package.Key,
                Warning = package.Locked ? string.Empty : (package.Warning ?? string.Empty),
                IsLocked = package.Locked,
                Note = Note(package),
                IsEnabled = !package.Locked && (string.IsNullOrEmpty(package.Warning)
                    ? !disabled.Contains(package.Key)
                    : enabledOptional.Contains(package.Key))
            });
        }

        // Clearing ItemsSource first forces the control to regenerate its rows, because assigning
        // the same List instance again would not count as a change.
        PackagesItemsControl.ItemsSource = null;
        PackagesItemsControl.ItemsSource = _packages;
        UpdatePackagesSummary();
    }

    /// <summary>
    /// A blank display name falls back to the package key.
    /// </summary>
    private static string DisplayName(ModPackage package)
    {
        return string.IsNullOrWhiteSpace(package.Name) ? package.Key : package.Name;
    }

    private static string Description(ModPackage package)
    {
        // Descriptions are trimmed and capped at 240 characters by Truncate.
        return Truncate((package.Description ?? string.Empty).Trim(), 240);
    }

    /// <summary>
    /// Only locked packages carry a note, capped at 60 characters. An empty note on a locked
    /// package becomes the "COMING SOON" label.
    /// </summary>
    private static string Note(ModPackage package)
    {
        if (!package.Locked)
        {
            return string.Empty;
        }
        var note = Truncate((package.Note ?? string.Empty).Trim(), 60);
        return note.Length == 0 ? "COMING SOON" : note;
    }

    /// <summary>
    /// Applies the server address, news, promos, base game and package list from a manifest. It
    /// returns true only when a launcher self-update should be installed. A host that fails
    /// HostRegex or a port outside 1..65535 is ignored, and the previous value stays.
    /// </summary>
    private bool ApplyManifestMetadata(LauncherManifest manifest)
    {
        var previousServer = $"{_serverHost}:{_serverPort}";
        if (HostRegex().IsMatch(manifest.ServerIp ?? string.Empty))
        {
            _serverHost = manifest.ServerIp;
        }
        if (manifest.ServerPort is > 0 and <= 65535)
        {
            _serverPort = manifest.ServerPort;
        }
        // A changed address starts an immediate poll without awaiting it. RefreshServerStatusAsync
        // catches its own errors, so discarding the task loses nothing.
        if (previousServer != $"{_serverHost}:{_serverPort}")
        {
            _ = RefreshServerStatusAsync();
        }

        ApplyNews(manifest.News);
        ApplyPromos(manifest.Promos);
        ApplyBaseGame(manifest.BaseGame);
        _lastManifest = manifest;

        // The list is built in this order: unlocked main packages, then optional packages, then
        // the entries of LockedPackages that really are locked. That order is both the display
        // order and the positional order ApplyPackages compares against. It is saved as
        // KnownPackages so the next start shows the same list before any fetch.
        if (manifest.Packages is { Count: > 0 } packages)
        {
            var locked = (manifest.LockedPackages ?? new List<ModPackage>()).Where(p => p.Locked);
            var combined = manifest.Packages.Where(p => !p.Locked)
                .Concat(manifest.OptionalPackages ?? new List<ModPackage>())
                .Concat(locked)
                .ToList();
            ApplyPackages(combined);
            _settings.KnownPackages = combined;
            _settingsService.Save(_settings);
        }

        // An update is reported only if the manifest URL parses as absolute, self-update is
        // supported and the manifest offers a newer launcher. An unparsable override URL therefore
        // never triggers an update.
        return Uri.TryCreate(GetManifestUrl(), UriKind.Absolute, out var manifestUri)
               && UpdateService.CanSelfUpdate
               && UpdateService.IsUpdateAvailable(manifest, manifestUri);
    }

    private string GetManifestUrl()
    {
        // A non-blank override in settings replaces the built-in manifest address for every fetch
        // and the update check.
        return string.IsNullOrWhiteSpace(_settings.ManifestUrlOverride)
            ? "https://gameserver.example/mods/manifest.json"
            : _settings.ManifestUrlOverride;
    }

    private void ApplyNews(List<NewsItem>? news)
    {
        // Keeps at most 8 items that have a non-blank title, trims the fields and caps bodies at
        // 600 characters. A link is kept only if it is an absolute http or https URL.
        var valid = (news ?? new List<NewsItem>())
            .Where(n => !string.IsNullOrWhiteSpace(n.Title))
            .Take(8)
            .Select(n => new NewsViewItem
            {
                Title = n.Title.Trim(),
                Date = (n.Date ?? string.Empty).Trim(),
                Body = Truncate((n.Body ?? string.Empty).Trim(), 600),
                Url = IsWebUrl(n.Url) ? n.Url : string.Empty
            })
            .ToList();

        _newsItems.Clear();
        _newsItems.AddRange(valid);
        _newsIndex = 0;
        NewsDotsPanel.Children.Clear();
        // One dot per item, each tagged with its index so OnNewsDotClicked knows which item to
        // show.
        for (var i = 0; i < _newsItems.Count; i++)
        {
            var dot = new Border
            {
                Width = 22,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                Tag = i
            };
            dot.MouseLeftButtonDown += OnNewsDotClicked;
            NewsDotsPanel.Children.Add(dot);
        }
        // The panel collapses when no valid items remain. ShowNews(0) then returns at once without
        // touching the text.
        NewsPanel.Visibility = _newsItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowNews(0);
    }

    private void ShowNews(int index)
    {
        if (_newsItems.Count == 0)
        {
            return;
        }
        // Wraps any index into range, including negatives. With 3 items, -1 gives (-1 % 3 + 3) % 3
        // = 2, and 3 gives (0 + 3) % 3 = 0, so Prev on the first item shows the last one.
        _newsIndex = (index % _newsItems.Count + _newsItems.Count) % _newsItems.Count;
        var item = _newsItems[_newsIndex];
        NewsDateTextBlock.Text = item.Date;
        NewsTitleTextBlock.Text = item.Title;
        NewsBodyTextBlock.Text = item.Body;
        NewsLinkButton.Visibility = item.LinkVisibility;
        NewsLinkButton.Tag = item.Url;

        // With a single item there is nothing to page to, so both arrows are disabled.
        NewsPrevButton.IsEnabled = _newsItems.Count > 1;
        NewsNextButton.IsEnabled = _newsItems.Count > 1;
        // The cast relies on ApplyNews adding only Border dots, one per item, so dot i matches
        // item i.
        for (var i = 0; i < NewsDotsPanel.Children.Count; i++)
        {
            ((Border)NewsDotsPanel.Children[i]).Background = i == _newsIndex ? AccentBrush : DotBrush;
        }
    }

    private void OnNewsDotClicked(object sender, MouseButtonEventArgs e)
    {
        // The pattern matches only dots created by ApplyNews, whose Tag holds the index.
        if (sender is Border { Tag: int index })
        {
            ShowNews(index);
        }
    }

    /// <summary>
    /// These pass indexes that may be out of range; ShowNews wraps them.
    /// </summary>
    private void OnNewsPrevClicked(object sender, RoutedEventArgs e) => ShowNews(_newsIndex - 1);
    private void OnNewsNextClicked(object sender, RoutedEventArgs e) => ShowNews(_newsIndex + 1);

    /// <summary>
    /// Routes each valid promo to the tile for its normalised slot. A null list leaves every tile
    /// as it was, and promos with unknown slots are ignored. When several promos share a slot, the
    /// later one overwrites the earlier one's text and link.
    /// </summary>
    private void ApplyPromos(List<PromoTile>? promos)
    {
        if (promos == null)
        {
            return;
        }
        foreach (var promo in promos.Where(PromoService.IsValid))
        {
            switch (PromoService.NormalizeSlot(promo.Slot))
            {
                case "hero":
                    // The hero tile keeps its own background (applyBrush is false) and has no
                    // caption block or shade.
                    ApplyTile(HeroTile, promo, HeroTitleTextBlock, HeroTextTextBlock, null, HeroImage, null, false);
                    break;
                case "side-top":
                    ApplyTile(SideTopTile, promo, SideTopTitleTextBlock, null, SideTopCaptionTextBlock, SideTopImage, SideTopShade);
                    break;
                case "side-bottom":
                    ApplyTile(SideBottomTile, promo, SideBottomTitleTextBlock, null, SideBottomCaptionTextBlock, SideBottomImage, SideBottomShade);
                    break;
                case "banner":
                    // The banner's Tag holds its link for OnPromoClicked. A trailing space is
                    // added to the text so it does not run into the title. The background changes
                    // only when the colours parse.
                    BannerTile.Tag = promo.Url;
                    BannerTextRun.Text = string.IsNullOrWhiteSpace(promo.Text) ? string.Empty : promo.Text.Trim() + " ";
                    BannerTitleRun.Text = (promo.Title ?? string.Empty).Trim();
                    if (PromoService.TryParseBrush(promo.Colors, out var bannerBrush))
                    {
                        BannerTile.Background = bannerBrush;
                    }
                    break;
                case "wide":
                    ApplyTile(WideTile, promo, WideTitleTextBlock, WideTextTextBlock, null, WideImage, WideShade);
                    break;
            }
        }
    }

    /// <summary>
    /// Stores the tile's link in Tag for OnPromoClicked and fills whichever text blocks the tile
    /// has; null blocks are skipped inside SetText. The image loads in the background and appears
    /// only once it arrives.
    /// </summary>
    private void ApplyTile(Button button, PromoTile tile, TextBlock? title, TextBlock? text, TextBlock? caption, Image? image, System.Windows.Shapes.Rectangle? shade, bool applyBrush = true)
    {
        button.Tag = tile.Url;
        SetText(title, tile.Title);
        SetText(text, tile.Text);
        SetText(caption, tile.Caption);
        if (applyBrush && PromoService.TryParseBrush(tile.Colors, out var brush))
        {
            button.Background = brush;
        }
        if (!string.IsNullOrWhiteSpace(tile.Image))
        {
            _ = LoadPromoImageAsync(tile.Image.Trim(), image, shade);
        }
    }

    private static void SetText(TextBlock? block, string? value)
    {
        if (block == null)
        {
            return;
        }
        // Blank values collapse the block, so an unused line takes no space in the tile.
        var text = (value ?? string.Empty).Trim();
        block.Text = text;
        block.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fetches a promo image and shows it together with the tile's shade, if the tile has one. A
    /// null bitmap leaves both hidden. The await resumes on the UI thread, so the controls can be
    /// set directly, and any failure is only logged.
    /// </summary>
    private async Task LoadPromoImageAsync(string url, Image? target, System.Windows.Shapes.Rectangle? shade)
    {
        try
        {
            var bitmap = await _promoService.GetImageAsync(url);
            if (bitmap == null)
            {
                return;
            }
            target!.Source = bitmap;
            target.Visibility = Visibility.Visible;
            if (shade != null)
            {
                shade.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Promo image {url} could not be loaded: {ex.Message}");
        }
    }

    private void OnPromoClicked(object sender, RoutedEventArgs e)
    {
        // Tags beginning with "launcher:" trigger actions inside the launcher. Anything else goes
        // to OpenUrl, which ignores strings that are not http or https links.
        if (sender is not FrameworkElement element || element.Tag as string is not { } url)
        {
            return;
        }
        switch (url)
        {
            case "launcher:terms":
                OnTosLinkClicked(sender, e);
                break;
            case "launcher:readme":
                OnReadmeClicked(sender, e);
                break;
            case "launcher:settings":
                // The tab is chosen before the overlay opens, so the settings panel shows the
                // section the promo points to.
                ClientTab.IsChecked = true;
                OnSettingsClicked(sender, e);
                break;
            case "launcher:mods":
                ModsTab.IsChecked = true;
                OnSettingsClicked(sender, e);
                break;
            default:
                OpenUrl(url);
                break;
        }
    }

    private void ApplyBaseGame(BaseGameRelease? release)
    {
        // The card hides when the manifest has no valid release, and the install handler checks
        // the same condition again.
        var visible = BaseGameService.IsValid(release);
        BaseGameCard.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            return;
        }
        var name = string.IsNullOrWhiteSpace(release!.Name) ? "GTA San Andreas 1.0 US" : release.Name.Trim();
        // Sizes are in bytes and are shown in binary units. An UnpackedSize of 5,368,709,120 shows
        // as 5.0 GB, and a Size of 1,048,576,000 shows as 1000 MB. A zero or negative unpacked
        // size omits the on-disk part.
        var size = release.UnpackedSize > 0
            ? $", {release.UnpackedSize / 1_073_741_824.0:F1} GB on disk"
            : string.Empty;
        BaseGameDescriptionTextBlock.Text = $"Download {name} into an empty folder ({release.Size / 1_048_576.0:F0} MB download{size}). SA-MP 0.3.DL must be installed into it afterwards.";
    }

    /// <summary>
    /// Installs the base game from the last manifest into a folder the user picks. It does nothing
    /// while another operation runs or when the manifest has no valid release. On success the
    /// folder becomes the game folder in settings and the registry, and the user is offered the
    /// multiplayer client installer.
    /// </summary>
    private async void OnInstallBaseGameClicked(object sender, RoutedEventArgs e)
    {
        var release = _lastManifest?.BaseGame;
        if (_operationCts != null || !BaseGameService.IsValid(release))
        {
            return;
        }

        var picker = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose an empty folder for GTA San Andreas",
            InitialDirectory = Directory.Exists(@"C:\Games")
                ? @"C:\Games"
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
        if (picker.ShowDialog(this) != true)
        {
            return;
        }
        var target = picker.FolderName;

        // ValidateTarget returns a message describing why the folder is unsuitable, or null when
        // it can be used.
        var problem = BaseGameService.ValidateTarget(target);
        if (problem != null)
        {
            MessageBox.Show(this, problem, "Clean Game Install", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _operationCts = new CancellationTokenSource();
        var cancellationToken = _operationCts.Token;
        var runSampInstaller = false;
        SetUiBusy(true);
        try
        {
            Log.Info($"Clean game install started: {target}");
            // Progress is created on the UI thread, so its callback runs there. Reports that
            // arrive after cancellation are dropped so they do not overwrite the "Cancelled"
            // status.
            var progress = new Progress<SyncProgressReport>(report =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    StatusTextBlock.Text = report.Status;
                    SyncProgressBar.Value = report.Percentage;
                }
            });
            await _baseGameService.InstallAsync(release!, target, progress, cancellationToken);

            // The folder is saved only after the install has finished without error, so a failed
            // install never changes the game folder setting.
            _settings.GtaDirectory = target;
            GtaPathTextBox.Text = target;
            _settingsService.Save(_settings);
            _gtaDetectionService.SaveGtaExeToRegistry(target);
            SyncProgressBar.Value = 100;
            StatusTextBlock.Text = "Clean game installed";
            Log.Info($"Clean game installed to {target}");
            var result = MessageBox.Show(this,
                $"GTA San Andreas was installed to:\n{target}\n\nThe launcher now uses this folder. SA-MP 0.3.DL is still required to play: download and run its installer now? Point it at this folder when it asks.",
                "Clean Game Installed", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes);
            runSampInstaller = result == MessageBoxResult.Yes;
        }
        catch (OperationCanceledException)
        {
            StatusTextBlock.Text = "Cancelled";
            SyncProgressBar.Value = 0;
        }
        catch (Exception ex)
        {
            Log.Error("Clean game install failed", ex);
            StatusTextBlock.Text = "Clean game install failed";
            SyncProgressBar.Value = 0;
            MessageBox.Show(this, DescribeError(ex, target), "Clean Game Install", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SyncProgressBar.IsIndeterminate = false;
            _operationCts?.Dispose();
            _operationCts = null;
            SetUiBusy(false);
        }

        // The installer download runs after the finally block, once this install's _operationCts
        // has been cleared, because DownloadAndRunInstallerAsync creates and clears its own.
        if (runSampInstaller)
        {
            await DownloadAndRunInstallerAsync(
                "SA-MP 0.3.DL",
                "https://gameserver.example/mods/installers/sa-mp-0.3.DL-R1-install.exe",
                "sa-mp-0.3.DL-R1-install.exe",
                "fddbef743914d6a4a8d9b9895f219864bbb238a447bf36b8a8d652e303d78acb");
        }
    }

    private const int MaxRecentNames = 3;

    /// <summary>
    /// Moves a nickname to the front of the recent list, dropping any entry that differs only in
    /// case, and trims the list to MaxRecentNames. ["A","b","C"] plus "B" becomes ["B","A","C"]. It
    /// does not save; RunAsync saves right after calling it.
    /// </summary>
    private void RememberPlayerName(string playerName)
    {
        var names = _settings.RecentPlayerNames;
        names.RemoveAll(n => n.Equals(playerName, StringComparison.OrdinalIgnoreCase));
        names.Insert(0, playerName);
        if (names.Count > MaxRecentNames)
        {
            names.RemoveRange(MaxRecentNames, names.Count - MaxRecentNames);
        }
        RefreshRecentNames();
    }

    private void RefreshRecentNames()
    {
        // Names that fail PlayerNameRegex are hidden from the dropdown but stay in settings.
        var names = _settings.RecentPlayerNames
            .Where(n => PlayerNameRegex().IsMatch(n))
            .Take(MaxRecentNames)
            .ToList();
        // New RecentNameItem objects are built on every refresh, so any row that was being edited
        // ends its edit here.
        RecentNamesItemsControl.ItemsSource = names
            .Select(n => new RecentNameItem { Name = n, EditText = n })
            .ToList();
        // With no names the dropdown button hides, and the popup closes so an empty list is never
        // left open.
        NicknameDropdownButton.Visibility = names.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (names.Count == 0)
        {
            RecentNamesPopup.IsOpen = false;
        }
    }

    private static RecentNameItem? ItemOf(object sender)
    {
        // Row buttons and editors get their RecentNameItem through the DataContext inherited from
        // the item template.
        return (sender as FrameworkElement)?.DataContext as RecentNameItem;
    }

    private void OnRecentNameEditClicked(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item
            || RecentNamesItemsControl.ItemsSource is not IEnumerable<RecentNameItem> items)
        {
            return;
        }
        // Only one row can be edited at a time, so every other row leaves edit mode first.
        foreach (var other in items)
        {
            other.IsEditing = false;
        }
        item.EditText = item.Name;
        item.ShowError = false;
        item.IsEditing = true;
        // The focus call is queued at Input priority so it runs after the IsEditing change has
        // been applied to the row. FindChild then finds the row's TextBox inside its container.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (RecentNamesItemsControl.ItemContainerGenerator.ContainerFromItem(item) is { } container
                && FindChild<TextBox>(container) is { } box)
            {
                box.Focus();
                box.SelectAll();
            }
        }), DispatcherPriority.Input);
    }

    private void OnRecentNameRemoveClicked(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item)
        {
            return;
        }
        // The removal ignores case, matching how names are stored, and it is saved at once.
        _settings.RecentPlayerNames.RemoveAll(n => n.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
        _settingsService.Save(_settings);
        RefreshRecentNames();
    }

    private void OnRecentNameSaveClicked(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            CommitRecentNameEdit(item);
        }
    }

    private void OnRecentNameCancelClicked(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            item.IsEditing = false;
        }
    }

    /// <summary>
    /// Enter commits the edit and Escape cancels it. Both mark the key handled so it goes no
    /// further up the tree.
    /// </summary>
    private void OnRecentNameEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (ItemOf(sender) is not { } item)
        {
            return;
        }
        if (e.Key == Key.Enter)
        {
            CommitRecentNameEdit(item);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            item.IsEditing = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Renames a recent name in place. An invalid name only sets ShowError and leaves the row
    /// editing. Any other entry equal to the new name is removed first, and the new name then takes
    /// the old one's position, clamped to the shortened list. ["Alpha","Beta","Gamma"] with Gamma
    /// renamed to "alpha" becomes ["Beta","alpha"], because position 2 is clamped to 1.
    /// </summary>
    private void CommitRecentNameEdit(RecentNameItem item)
    {
        var newName = item.EditText.Trim();
        if (!PlayerNameRegex().IsMatch(newName))
        {
            item.ShowError = true;
            return;
        }

        var names = _settings.RecentPlayerNames;
        var position = names.FindIndex(n => n.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
        // The old name is excluded here, so a change of case only (Alpha to ALPHA) keeps its slot
        // instead of being treated as a duplicate.
        names.RemoveAll(n => n.Equals(newName, StringComparison.OrdinalIgnoreCase)
                             && !n.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
        position = position < 0 ? 0 : Math.Min(position, names.Count);
        names.RemoveAll(n => n.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
        names.Insert(Math.Min(position, names.Count), newName);

        // If the nickname box shows the old name, it follows the rename so the next launch uses
        // the new spelling.
        if (PlayerNameTextBox.Text.Trim().Equals(item.Name, StringComparison.OrdinalIgnoreCase))
        {
            PlayerNameTextBox.Text = newName;
            _settings.PlayerName = newName;
        }

        _settingsService.Save(_settings);
        RefreshRecentNames();
    }

    private void OnNicknameDropdownClicked(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle, but the popup cannot open while an operation runs.
        RecentNamesPopup.IsOpen = !RecentNamesPopup.IsOpen && _operationCts == null;
    }

    private void OnPlayerNameBoxClicked(object sender, MouseButtonEventArgs e)
    {
        // The name box opens the popup only when there are names to offer (the dropdown button is
        // visible) and nothing is running.
        if (!RecentNamesPopup.IsOpen && _operationCts == null && NicknameDropdownButton.Visibility == Visibility.Visible)
        {
            RecentNamesPopup.IsOpen = true;
        }
    }

    /// <summary>
    /// Picking a name fills the box, saves it as the current nickname and puts the caret at the
    /// end. The popup closes even if the sender carries no item.
    /// </summary>
    private void OnRecentNameClicked(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            var name = item.Name;
            PlayerNameTextBox.Text = name;
            _settings.PlayerName = name;
            _settingsService.Save(_settings);
            PlayerNameTextBox.Focus();
            PlayerNameTextBox.CaretIndex = name.Length;
        }
        RecentNamesPopup.IsOpen = false;
    }

    /// <summary>
    /// Preview events tunnel, so this runs before any control handles the click. It closes the
    /// popup for clicks outside both the popup's content and NicknameCard; clicks inside the card
    /// are left to that card's own handlers.
    /// </summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        if (RecentNamesPopup.IsOpen
            && e.OriginalSource is DependencyObject source
            && !IsDescendantOf(source, RecentNamesPopup.Child)
            && !IsDescendantOf(source, NicknameCard))
        {
            RecentNamesPopup.IsOpen = false;
        }
        base.OnPreviewMouseDown(e);
    }

    /// <summary>
    /// Walks up from node and reports whether ancestor is on the way. Visual nodes follow their
    /// visual parent. Other nodes, such as text elements, follow their logical parent, because
    /// VisualTreeHelper.GetParent accepts only visuals. A null ancestor never matches, so the walk
    /// ends false at the root.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject node, DependencyObject? ancestor)
    {
        while (node != null)
        {
            if (node == ancestor)
            {
                return true;
            }
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth first through the visual tree, as the row's TextBox sits inside its template.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // Returns the first match in depth-first order, or null when the subtree has none.
            if ((child as T ?? FindChild<T>(child)) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Longer strings are cut to maxLength, trailing whitespace is trimmed, and "..." is appended.
    /// "Hello world" with a limit of 6 gives "Hello...", so the result can be up to three
    /// characters over the limit.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength].TrimEnd() + "...";
    }

    private static bool IsWebUrl(string? url)
    {
        // Null, relative and non-web strings fail here. Only absolute http or https URLs pass.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    private void OnNewsLinkClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string url)
        {
            OpenUrl(url);
        }
    }

    /// <summary>
    /// These buttons open fixed addresses through the same OpenUrl checks.
    /// </summary>
    private void OnWebsiteClicked(object sender, RoutedEventArgs e) => OpenUrl("https://gameserver.example/");
    private void OnDiscordClicked(object sender, RoutedEventArgs e) => OpenUrl("https://discord.gg/example-invite");
    private void OnAccountClicked(object sender, RoutedEventArgs e) => OpenUrl("https://cp.gameserver.example/");

    /// <summary>
    /// Opens a link in the default browser through the shell. Only absolute http or https URLs
    /// reach Process.Start; anything else, including manifest text that looks like a file path, is
    /// silently ignored. The returned process handle, if any, is released at once, and failures are
    /// only logged.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (!IsWebUrl(url))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not open link {url}: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the settings overlay on whichever tab is already selected; OpenSettings picks the tab
    /// explicitly.
    /// </summary>
    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Visible;
        UpdateOverlayBlur();
    }

    private void OnOpenSettingsClicked(object sender, RoutedEventArgs e) => OpenSettings(false);

    private void OnOpenModsClicked(object sender, RoutedEventArgs e) => OpenSettings(true);

    private void OpenSettings(bool mods)
    {
        if (mods)
        {
            ModsTab.IsChecked = true;
        }
        else
        {
            ClientTab.IsChecked = true;
        }
        SettingsOverlay.Visibility = Visibility.Visible;
        UpdateOverlayBlur();
    }

    /// <summary>
    /// Shared by the close button and the backdrop. The OriginalSource check means only a click on
    /// the backdrop itself closes the overlay; clicks inside the panel that bubble up do not.
    /// </summary>
    private void OnSettingsClosed(object sender, RoutedEventArgs e)
    {
        if (sender is Button || e.OriginalSource == SettingsOverlay)
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
            UpdateOverlayBlur();
        }
    }

    private void OnSettingsTabChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before these named panels are
        // assigned, so the null check skips those early calls.
        if (ModsSettingsPanel == null || ClientSettingsPanel == null)
        {
            return;
        }
        var mods = ModsTab.IsChecked == true;
        ClientSettingsPanel.Visibility = mods ? Visibility.Collapsed : Visibility.Visible;
        ModsSettingsPanel.Visibility = mods ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateOverlayBlur()
    {
        // The main content is blurred while any of the three overlays is visible. Every handler
        // that shows or hides an overlay calls this afterwards.
        var panelOpen = SettingsOverlay.Visibility == Visibility.Visible
                        || ReadmeOverlay.Visibility == Visibility.Visible
                        || TosOverlay.Visibility == Visibility.Visible;
        MainContent.Effect = panelOpen ? _overlayBlur : null;
    }

    /// <summary>
    /// Runs once the window is shown. It opens settings when no game folder is known and starts the
    /// status polling. It then fetches the manifest: if an update is offered it installs it, and
    /// otherwise it checks whether a game left running from before needs monitoring again. Metadata
    /// is applied only if the user has not started an operation while the fetch was pending.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.GtaDirectory))
        {
            Log.Info("No GTA folder known; opening Settings");
            OpenSettings(false);
        }
        _statusTimer.Tick += async (_, _) => await RefreshServerStatusAsync();
        _statusTimer.Start();
        // Polls are skipped while minimized, so a state change such as restoring the window
        // triggers a fresh poll at once.
        StateChanged += async (_, _) => await RefreshServerStatusAsync();
        _ = RefreshServerStatusAsync();

        var updateAvailable = false;
        try
        {
            var manifest = await _syncService.FetchManifestAsync(GetManifestUrl());
            if (_operationCts == null && ApplyManifestMetadata(manifest))
            {
                updateAvailable = true;
                await UpdateLauncherAsync(manifest.Launcher!);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Startup manifest check failed: {ex.Message}");
        }
        if (!updateAvailable)
        {
            await ResumeMonitoringIfGameRunningAsync();
        }
    }

    /// <summary>
    /// Queries the server and updates the status dot and text. It is skipped while minimized or
    /// while another poll runs, and the flag is cleared in finally so a failed poll does not block
    /// the next one. A log line is written only when the online state changes. The first poll
    /// always logs, because null differs from either value.
    /// </summary>
    private async Task RefreshServerStatusAsync()
    {
        if (_statusRefreshing || WindowState == WindowState.Minimized)
        {
            return;
        }
        _statusRefreshing = true;
        try
        {
            var status = await ServerQueryService.QueryAsync(_serverHost, _serverPort);
            if (_serverStatus?.Online != status.Online)
            {
                Log.Info(status.Online
                    ? $"Server {_serverHost}:{_serverPort} online: {status.Players}/{status.MaxPlayers}, {status.PingMs} ms"
                    : $"Server {_serverHost}:{_serverPort} did not answer the status query");
            }
            _serverStatus = status;
            var brush = status.Online ? OnlineBrush : AllDisabledBrush;
            ServerStatusDot.Fill = brush;
            ServerStatusTextBlock.Foreground = brush;
            ServerStatusTextBlock.Text = status.Online
                ? (status.Passworded ? "Online, password required" : "Online")
                : "Offline";
            ServerPlayersTextBlock.Text = status.Online ? $"{status.Players} / {status.MaxPlayers}" : "--";
            ServerPingTextBlock.Text = status.Online ? $"{status.PingMs} ms" : "--";
            // A blank host name leaves the last shown name in place rather than clearing it.
            if (status.Online && status.HostName.Length > 0)
            {
                ServerNameTextBlock.Text = status.HostName;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Server status refresh failed: {ex.Message}");
        }
        finally
        {
            _statusRefreshing = false;
        }
    }

    /// <summary>
    /// Restarts anti-cheat monitoring when the launcher starts while the game is already running
    /// from its folder. It needs no monitor already running, a known folder and a valid saved
    /// nickname. A failed scan only leaves the report null, and any other failure is logged rather
    /// than shown.
    /// </summary>
    private async Task ResumeMonitoringIfGameRunningAsync()
    {
        if (_antiCheat != null)
        {
            return;
        }
        var gtaDir = _settings.GtaDirectory;
        var playerName = _settings.PlayerName?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(gtaDir) || !PlayerNameRegex().IsMatch(playerName)
            || !GameLauncherService.IsGameRunning(gtaDir))
        {
            return;
        }

        try
        {
            Log.Info("Game already running at launcher start; resuming anti-cheat monitoring");
            // The same client choice as RunAsync: SA-MP when chosen outright or when Auto finds no
            // open.mp client DLL, otherwise open.mp.
            var client = _settings.ClientMode == ClientMode.Samp
                         || (_settings.ClientMode == ClientMode.Auto
                             && GameLauncherService.FindOpenMpClientDll(gtaDir) == null)
                ? ClientMode.Samp
                : ClientMode.OpenMp;
            string? report = null;
            try
            {
                report = await ScanService.BuildReportAsync(gtaDir, _lastManifest, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warn($"Resume scan failed: {ex.Message}");
            }
            var freshToken = await SessionService.RegisterAsync(playerName, client, report,
                CancellationToken.None);
            // The stored token is reused only when it is non-empty and was saved for the same
            // nickname (exact case) and the same game folder (any case). Otherwise the newly
            // registered token is used and saved.
            var reusable = string.Equals(_settings.SessionPlayerName, playerName, StringComparison.Ordinal)
                           && string.Equals(_settings.SessionGtaDirectory, gtaDir, StringComparison.OrdinalIgnoreCase)
                           && !string.IsNullOrEmpty(_settings.SessionToken);
            var token = reusable ? _settings.SessionToken : freshToken;
            if (string.IsNullOrEmpty(token))
            {
                Log.Warn("No launcher session available; anti-cheat monitoring will not run");
                return;
            }
            if (!reusable)
            {
                SaveSession(token, playerName, gtaDir);
            }
            _antiCheat = CreateAntiCheat(gtaDir, token);
            _antiCheat.Start();
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not resume monitoring: {ex.Message}");
        }
    }

    /// <summary>
    /// Stores the session token with the nickname and folder it belongs to.
    /// ResumeMonitoringIfGameRunningAsync compares these three after a launcher restart. A failed
    /// save is logged, and the running session continues in memory.
    /// </summary>
    private void SaveSession(string token, string playerName, string gtaDirectory)
    {
        _settings.SessionToken = token;
        _settings.SessionPlayerName = playerName;
        _settings.SessionGtaDirectory = gtaDirectory;
        if (!_settingsService.Save(_settings))
        {
            Log.Warn("Could not save launcher session; monitoring cannot resume after a launcher restart");
        }
    }

    private AntiCheatService CreateAntiCheat(string gtaDirectory, string token)
    {
        var antiCheat = new AntiCheatService(gtaDirectory, token, MachineIdService.GetMachineId());
        // BeginInvoke moves the settings write onto the UI thread, which is where _settings is
        // changed everywhere else.
        antiCheat.TokenRotated += rotated => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Only the current session may keep rotating; an instance from an earlier launch must not
            // take over the stored token once a newer session owns it.
            if (ReferenceEquals(_antiCheat, antiCheat))
            {
                _settings.SessionToken = rotated;
                _settingsService.Save(_settings);
            }
        }));
        return antiCheat;
    }

    /// <summary>
    /// Downloads and applies a launcher update with progress shown in the status bar. On success it
    /// releases the app instance and asks the application to shut down. On failure or cancellation
    /// the current version keeps running, and the finally block unlocks the UI in either case.
    /// </summary>
    private async Task UpdateLauncherAsync(LauncherRelease release)
    {
        _operationCts = new CancellationTokenSource();
        var cancellationToken = _operationCts.Token;
        SetUiBusy(true);
        try
        {
            StatusTextBlock.Text = $"Updating launcher to {release.Version}...";
            var progress = new Progress<SyncProgressReport>(report =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    StatusTextBlock.Text = report.Status;
                    SyncProgressBar.Value = report.Percentage;
                }
            });
            await _updateService.DownloadAndApplyAsync(release, progress, cancellationToken);
            ((App)Application.Current).ReleaseInstance();
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            StatusTextBlock.Text = "Update cancelled";
            SyncProgressBar.Value = 0;
        }
        catch (Exception ex)
        {
            Log.Error("Launcher update failed", ex);
            StatusTextBlock.Text = "Update failed, using the current version";
            SyncProgressBar.Value = 0;
        }
        finally
        {
            _operationCts?.Dispose();
            _operationCts = null;
            SetUiBusy(false);
        }
    }

    /// <summary>
    /// Shows the readme overlay and blurs the content behind it.
    /// </summary>
    private void OnReadmeClicked(object sender, RoutedEventArgs e)
    {
        ReadmeOverlay.Visibility = Visibility.Visible;
        UpdateOverlayBlur();
    }

    private void OnReadmeClosed(object sender, RoutedEventArgs e)
    {
        // Same backdrop-only rule as OnSettingsClosed, so clicks inside the readme do not close
        // it.
        if (sender is Button || e.OriginalSource == ReadmeOverlay)
        {
            ReadmeOverlay.Visibility = Visibility.Collapsed;
            UpdateOverlayBlur();
        }
    }

    private void OnOpenLogClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            Log.Info("Log opened by user");
            // The log opens in the program the shell associates with its file type. Any failure
            // shows the path so the user can find the file by hand.
            Process.Start(new ProcessStartInfo { FileName = Log.FilePath, UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open the log file:\n{Log.FilePath}\n\n{ex.Message}",
                "Open Log", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Copies a diagnostic header plus the log text to the clipboard. The header lists version, OS
    /// and architecture, game folder, client mode, disabled packages and server state. A missing
    /// log file yields only the header. Clipboard or read errors are shown instead of being thrown.
    /// </summary>
    private void OnCopyLogClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath) : string.Empty;
            // Send the tail of the log; long sessions can make the whole file unpasteable.
            const int MaxCharacters = 64 * 1024;
            // Only the last 64 KiB of characters are kept. A 100,000-character log loses its first
            // 34,464 characters, and a marker line notes the cut.
            if (text.Length > MaxCharacters)
            {
                text = "[... earlier lines omitted ...]" + Environment.NewLine
                       + text[^MaxCharacters..];
            }
            var header = $"ZenviVo {UpdateService.CurrentVersion} on {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")}){Environment.NewLine}"
                         + $"GTA folder: {_settings.GtaDirectory}{Environment.NewLine}"
                         + $"Client mode: {_settings.ClientMode}, disabled packages: {(_settings.DisabledPackages.Count > 0 ? string.Join(", ", _settings.DisabledPackages) : "none")}{Environment.NewLine}"
                         + $"Server: {_serverHost}:{_serverPort} ({(_serverStatus?.Online == true ? "online" : "offline")}){Environment.NewLine}{Environment.NewLine}";
            Clipboard.SetText(header + text);
            StatusTextBlock.Text = "Log copied to clipboard";
            Log.Info("Log copied to clipboard by user");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not copy the log:\n{ex.Message}",
                "Copy Log", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shows warnings when a package checkbox is turned on, then saves all choices. The package
    /// keyed SilentPatch gets an informational warning only. Optional packages need an explicit
    /// Yes, with No as the default, and a refusal unchecks the box before saving.
    /// </summary>
    private void OnPackageCheckChanged(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkbox
            && checkbox.IsChecked == true
            && checkbox.DataContext is ModPackageItem item
            && item.PackageKey.Equals("SilentPatch", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                "SilentPatch will crash your game if you're using SA-MP Addon.\n\nKeep SilentPatch disabled if you have SA-MP Addon installed.",
                "SilentPatch Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        if (sender is CheckBox optionalCheckbox
            && optionalCheckbox.IsChecked == true
            && optionalCheckbox.DataContext is ModPackageItem optionalItem
            && optionalItem.IsOptional)
        {
            var result = MessageBox.Show(this,
                $"{optionalItem.Warning}\n\nIf your game crashes after turning on {optionalItem.Name}, turn it back off here.\n\nTurn it on anyway?",
                $"{optionalItem.Name} Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                optionalCheckbox.IsChecked = false;
            }
        }
        SavePackageChoices();
    }

    /// <summary>
    /// Persists the choices as two lists. DisabledPackages holds standard packages turned off, and
    /// EnabledOptionalPackages holds optional packages turned on. Locked packages go in neither,
    /// matching how ApplyPackages reads the lists back.
    /// </summary>
    private void SavePackageChoices()
    {
        _settings.DisabledPackages = _packages
            .Where(p => !p.IsOptional && !p.IsLocked && !p.IsEnabled)
            .Select(p => p.PackageKey)
            .ToList();
        _settings.EnabledOptionalPackages = _packages
            .Where(p => p.IsOptional && p.IsEnabled)
            .Select(p => p.PackageKey)
            .ToList();
        _settingsService.Save(_settings);
        UpdatePackagesSummary();
    }

    private void OnEnableAllPackagesClicked(object sender, RoutedEventArgs e)
    {
        SetAllPackages(true);
    }

    private void OnDisableAllPackagesClicked(object sender, RoutedEventArgs e)
    {
        SetAllPackages(false);
    }

    /// <summary>
    /// Enable all leaves optional packages untouched, so they can only be turned on through their
    /// confirmation. Disable all turns them off too. Locked packages are never changed. ItemsSource
    /// is reset so the checkboxes show the new IsEnabled values.
    /// </summary>
    private void SetAllPackages(bool enabled)
    {
        foreach (var package in _packages.Where(p => !p.IsLocked && (!enabled || !p.IsOptional)))
        {
            package.IsEnabled = enabled;
        }
        PackagesItemsControl.ItemsSource = null;
        PackagesItemsControl.ItemsSource = _packages;
        // The warning appears whenever the list contains that package and all were enabled, even
        // if it was already on.
        if (enabled && _packages.Any(p => p.PackageKey.Equals("SilentPatch", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this,
                "SilentPatch will crash your game if you're using SA-MP Addon.\n\nKeep SilentPatch disabled if you have SA-MP Addon installed.",
                "SilentPatch Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        SavePackageChoices();
    }

    /// <summary>
    /// Counts only standard packages, leaving out optional and locked ones. With 5 of 8 enabled it
    /// shows "5 of 8 packages enabled" in the partial colour. With no standard packages at all,
    /// enabled and total are both 0, so the first branch shows "All 0 packages enabled".
    /// </summary>
    private void UpdatePackagesSummary()
    {
        var standard = _packages.Where(p => !p.IsOptional && !p.IsLocked).ToList();
        var enabled = standard.Count(p => p.IsEnabled);
        var total = standard.Count;
        if (enabled == total)
        {
            PackagesSummaryTextBlock.Text = $"All {total} packages enabled";
            PackagesSummaryTextBlock.Foreground = AllEnabledBrush;
        }
        else if (enabled == 0)
        {
            PackagesSummaryTextBlock.Text = "All packages disabled";
            PackagesSummaryTextBlock.Foreground = AllDisabledBrush;
        }
        else
        {
            PackagesSummaryTextBlock.Text = $"{enabled} of {total} packages enabled";
            PackagesSummaryTextBlock.Foreground = PartialBrush;
        }
    }

    private void InitializeUiValues()
    {
        // A saved folder that no longer exists is replaced by detection, which may find nothing
        // and leave it empty. Detected values are written out by the next Save.
        if (string.IsNullOrWhiteSpace(_settings.GtaDirectory) || !Directory.Exists(_settings.GtaDirectory))
        {
            _settings.GtaDirectory = _gtaDetectionService.DetectGtaDirectory() ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(_settings.PlayerName))
        {
            _settings.PlayerName = _gtaDetectionService.DetectPlayerName() ?? string.Empty;
        }

        PlayerNameTextBox.Text = _settings.PlayerName;
        ServerPasswordBox.Password = _settings.ServerPassword;
        GtaPathTextBox.Text = _settings.GtaDirectory;

        // Exactly one radio matches the loaded mode, which keeps OnClientModeChanged's reading of
        // the radios consistent.
        ClientAutoRadio.IsChecked = _settings.ClientMode == ClientMode.Auto;
        ClientSampRadio.IsChecked = _settings.ClientMode == ClientMode.Samp;
        ClientOmpRadio.IsChecked = _settings.ClientMode == ClientMode.OpenMp;
    }

    private void OnClientModeChanged(object sender, RoutedEventArgs e)
    {
        // Auto is the fallback whenever neither the SA-MP nor the open.mp radio is checked.
        _settings.ClientMode = ClientSampRadio.IsChecked == true
            ? ClientMode.Samp
            : ClientOmpRadio.IsChecked == true
                ? ClientMode.OpenMp
                : ClientMode.Auto;
        _settingsService.Save(_settings);
    }

    private void OnMinimizeClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Warns before closing only while monitoring is active and the game runs from the known
    /// folder. Declining cancels the close. Accepting closes the game first and then lets the
    /// window close.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        var gtaDir = _settings.GtaDirectory;
        if (_antiCheat != null
            && !string.IsNullOrEmpty(gtaDir)
            && GameLauncherService.IsGameRunning(gtaDir))
        {
            var result = MessageBox.Show(this,
                "GTA San Andreas is still running. The launcher keeps anti-cheat monitoring active while you play, " +
                "so closing it also closes the game.\n\nClose the launcher and the game?",
                "Game Running", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                base.OnClosing(e);
                return;
            }
            CloseGame(gtaDir);
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Asks the game to close through its main window and waits up to 3 seconds. It kills the
    /// process if no close message could be sent or the game has not exited by then. The process
    /// handle is disposed by the using declaration, and errors are only logged.
    /// </summary>
    private static void CloseGame(string gtaDirectory)
    {
        try
        {
            using var game = GameLauncherService.FindGameProcess(gtaDirectory);
            if (game == null)
            {
                return;
            }
            if (!game.CloseMainWindow() || !game.WaitForExit(3000))
            {
                game.Kill();
            }
            Log.Info("Game closed together with the launcher");
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not close the game with the launcher: {ex.Message}");
        }
    }

    /// <summary>
    /// A running operation is cancelled rather than awaited, and its own finally block does the
    /// cleanup. Disposing the monitor ends anti-cheat monitoring with the window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _statusTimer.Stop();
        _operationCts?.Cancel();
        _antiCheat?.Dispose();
        base.OnClosed(e);
    }

    private void OnBrowseGtaPathClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select gta_sa.exe in your GTA folder",
            Filter = "GTA Executable (gta_sa.exe)|gta_sa.exe",
            CheckFileExists = true
        };
        if (Directory.Exists(_settings.GtaDirectory))
        {
            dialog.InitialDirectory = _settings.GtaDirectory;
        }
        if (dialog.ShowDialog(this) == true)
        {
            // The game folder is the directory of the chosen executable, saved straight away.
            var selectedDir = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            GtaPathTextBox.Text = selectedDir;
            _settings.GtaDirectory = selectedDir;
            _settingsService.Save(_settings);
        }
    }

    /// <summary>
    /// While busy the Play button acts as Cancel. Otherwise the terms must be accepted at the
    /// current version first; if they are not, the terms overlay opens and the launch continues
    /// from OnTosAccepted.
    /// </summary>
    private async void OnPlayClicked(object sender, RoutedEventArgs e)
    {
        if (_operationCts != null)
        {
            _operationCts.Cancel();
            return;
        }
        if (!TosIsCurrent)
        {
            _launchAfterTosAccept = true;
            ShowTosOverlay();
            return;
        }
        await RunAsync(launch: true);
    }

    /// <summary>
    /// Both the accepted flag and the exact version string must match, so a new terms version
    /// requires accepting again.
    /// </summary>
    private bool TosIsCurrent => _settings.TosAccepted && _settings.TosVersion == "1.2";

    private void ShowTosOverlay()
    {
        // Before acceptance only the accept panel is shown, so the overlay can be left only by
        // accepting or declining. Once accepted, it shows a plain close button instead.
        TosAcceptPanel.Visibility = TosIsCurrent ? Visibility.Collapsed : Visibility.Visible;
        TosCloseButton.Visibility = TosIsCurrent ? Visibility.Visible : Visibility.Collapsed;
        TosOverlay.Visibility = Visibility.Visible;
        UpdateOverlayBlur();
    }

    private void OnTosLinkClicked(object sender, RoutedEventArgs e)
    {
        // Opening the terms from a link never leads to a launch.
        _launchAfterTosAccept = false;
        ShowTosOverlay();
    }

    /// <summary>
    /// Records acceptance with a UTC ISO 8601 timestamp and saves it before closing the overlay. A
    /// launch that was waiting on acceptance then starts.
    /// </summary>
    private async void OnTosAccepted(object sender, RoutedEventArgs e)
    {
        _settings.TosAccepted = true;
        _settings.TosVersion = "1.2";
        _settings.TosAcceptedTimestamp = DateTimeOffset.UtcNow.ToString("o");
        _settingsService.Save(_settings);
        Log.Info("Terms of Service v1.2 accepted");
        TosOverlay.Visibility = Visibility.Collapsed;
        UpdateOverlayBlur();
        if (_launchAfterTosAccept)
        {
            _launchAfterTosAccept = false;
            await RunAsync(launch: true);
        }
    }

    private void OnTosDeclined(object sender, RoutedEventArgs e)
    {
        // Same backdrop-only rule as the other overlays. Any pending launch is dropped, but it is
        // logged only if the terms are still unaccepted.
        if (sender is Button || e.OriginalSource == TosOverlay)
        {
            if (_launchAfterTosAccept && !TosIsCurrent)
            {
                Log.Info("Launch aborted: Terms of Service not accepted");
            }
            _launchAfterTosAccept = false;
            TosOverlay.Visibility = Visibility.Collapsed;
            UpdateOverlayBlur();
        }
    }

    private async void OnVerifyClicked(object sender, RoutedEventArgs e)
    {
        await RunAsync(launch: false);
    }

    /// <summary>
    /// Reads and validates the inputs for Play (launch true) or Verify. The nickname and password
    /// rules apply only to Play. Both need a folder containing the game executable and a game that
    /// is not running. On the first failing check it shows a message, moves focus where useful and
    /// returns false.
    /// </summary>
    private bool TryCollectInputs(bool launch, out string gtaDir, out string playerName, out string serverPassword)
    {
        playerName = PlayerNameTextBox.Text?.Trim() ?? string.Empty;
        serverPassword = ServerPasswordBox.Password ?? string.Empty;
        gtaDir = GtaPathTextBox.Text?.Trim() ?? string.Empty;

        if (launch && !PlayerNameRegex().IsMatch(playerName))
        {
            MessageBox.Show(this,
                "Please enter a valid nickname (3-24 characters: letters, numbers and _ [ ] . $ ( ) @ =), e.g. Tommy_Vercetti.",
                "Nickname Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            PlayerNameTextBox.Focus();
            return false;
        }

        if (launch && serverPassword.Any(char.IsWhiteSpace))
        {
            MessageBox.Show(this, "The server password cannot contain spaces.",
                "Invalid Password", MessageBoxButton.OK, MessageBoxImage.Warning);
            ServerPasswordBox.Focus();
            return false;
        }

        if (string.IsNullOrWhiteSpace(gtaDir) || !File.Exists(Path.Combine(gtaDir, "gta_sa.exe")))
        {
            MessageBox.Show(this,
                "The launcher needs your GTA San Andreas folder (the one containing gta_sa.exe).\n\nPick it under Settings > Client, or download a clean copy of the game there.",
                "Game Folder Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            OpenSettings(false);
            return false;
        }

        var gtaExe = Path.Combine(gtaDir, "gta_sa.exe");
        // The version check result is remembered by executable path and size ("path|size").
        // Replacing the file with one of a different size asks again. The key is saved by
        // RunAsync's next Save.
        var gtaExeKey = $"{gtaExe}|{new FileInfo(gtaExe).Length}";
        if (launch && !string.Equals(_settings.AcceptedGtaExe, gtaExeKey, StringComparison.OrdinalIgnoreCase))
        {
            var detected = GtaDetectionService.DetectGtaVersion(gtaExe);
            Log.Info($"GTA exe check: {gtaExeKey} -> {detected}");
            if (detected != GtaVersion.V10Us)
            {
                var reason = detected switch
                {
                    GtaVersion.Incompatible => "This gta_sa.exe is not version 1.0 US.",
                    _ => "This gta_sa.exe could not be identified as version 1.0 US (Steam and Rockstar Launcher copies are newer)."
                };
                var answer = MessageBox.Show(this,
                    $"{reason}\n\nSA-MP and open.mp only work with GTA San Andreas 1.0 US, so the game will most likely crash or never connect. Downgrade the game or select a 1.0 US installation.\n\nLaunch anyway and stop asking for this file?",
                    "Unsupported Game Version", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    return false;
                }
            }
            _settings.AcceptedGtaExe = gtaExeKey;
        }

        // Running game files cannot be updated, so both Play and Verify stop while the game is
        // open.
        if (GameLauncherService.IsGameRunning(gtaDir))
        {
            MessageBox.Show(this,
                "GTA San Andreas is currently running. Close the game first so its files can be updated.",
                "Game Running", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shared flow for Play and Verify. Inputs are checked and saved, the manifest is fetched, and
    /// mods and the server cache are synced. Verify stops there. Play goes on to check the server,
    /// register a session, start the game and attach monitoring. If the manifest offers a launcher
    /// update, the flow stops and the update runs from the finally block, after this operation's
    /// _operationCts has been cleared.
    /// </summary>
    private async Task RunAsync(bool launch)
    {
        if (!TryCollectInputs(launch, out var gtaDir, out var playerName, out var serverPassword))
        {
            return;
        }

        if (launch)
        {
            _settings.PlayerName = playerName;
            _settings.ServerPassword = serverPassword;
            RememberPlayerName(playerName);
        }
        _settings.GtaDirectory = gtaDir;
        _settingsService.Save(_settings);

        _operationCts = new CancellationTokenSource();
        var cancellationToken = _operationCts.Token;
        LauncherRelease? updateRelease = null;
        SetUiBusy(true);
        try
        {
            var manifestUrl = GetManifestUrl();
            Log.Info($"{(launch ? "Connect" : "Verify")} started: gta={gtaDir} client={_settings.ClientMode} manifest={manifestUrl}");
            // Only https or loopback manifest URLs are fetched. Anything else skips the sync: Play
            // launches with the files as they are, and Verify fails because nothing was checked.
            if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri)
                && (manifestUri.Scheme == Uri.UriSchemeHttps || manifestUri.IsLoopback))
            {
                StatusTextBlock.Text = "Checking mod files...";
                SyncProgressBar.IsIndeterminate = true;
                LauncherManifest? manifest = null;
                try
                {
                    manifest = await _syncService.FetchManifestAsync(manifestUrl, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error("Manifest fetch failed", ex);
                    SyncProgressBar.IsIndeterminate = false;
                    // Verify rethrows, so the failure is reported as an error. Play asks whether
                    // to continue; on Yes the manifest stays null, so the sync is skipped and the
                    // launch uses the files already on disk.
                    if (!launch)
                    {
                        throw;
                    }
                    var proceed = MessageBox.Show(this,
                        $"Could not reach the mod server:\n{ex.Message}\n\nDo you want to continue launching without updating mods?",
                        "Mod Server Unreachable", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (proceed != MessageBoxResult.Yes)
                    {
                        throw new OperationCanceledException();
                    }
                }
                SyncProgressBar.IsIndeterminate = false;

                // When an update is due, nothing is synced; the return sends control through
                // finally, which starts UpdateLauncherAsync.
                if (manifest != null && ApplyManifestMetadata(manifest))
                {
                    updateRelease = manifest.Launcher;
                    return;
                }
                if (manifest != null)
                {
                    var progress = new Progress<SyncProgressReport>(report =>
                    {
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            StatusTextBlock.Text = report.Status;
                            SyncProgressBar.Value = report.Percentage;
                        }
                    });
                    // Disabled here covers every unlocked package that is off, optional ones
                    // included. This is broader than the DisabledPackages list that
                    // SavePackageChoices stores.
                    var disabled = new HashSet<string>(
                        _packages.Where(p => !p.IsLocked && !p.IsEnabled).Select(p => p.PackageKey),
                        StringComparer.OrdinalIgnoreCase);
                    var enabledOptional = new HashSet<string>(
                        _packages.Where(p => p.IsOptional && p.IsEnabled).Select(p => p.PackageKey),
                        StringComparer.OrdinalIgnoreCase);
                    // The mod sync runs before the server cache sync. Verify passes forceVerify to
                    // both, so every file is hashed and whatever differs is downloaded again.
                    await _syncService.SyncAsync(gtaDir, manifestUrl, manifest, disabled, forceVerify: !launch, progress, cancellationToken, enabledOptional);
                    await ServerCacheService.SyncAsync(manifest, manifestUrl, _serverHost, _serverPort,
                        forceVerify: !launch, progress, cancellationToken);
                }
            }
            else if (!launch)
            {
                // Verify refuses a manifest address that is neither https nor loopback, because
                // otherwise it would report success without having checked any file.
                throw new InvalidOperationException($"The manifest URL must use https or point to this computer, so no files were verified:\n{manifestUrl}");
            }

            SyncProgressBar.Value = 100;
            if (!launch)
            {
                StatusTextBlock.Text = "All files verified";
                return;
            }

            // Cancelling during the sync's final steps stops here, before anything is launched.
            cancellationToken.ThrowIfCancellationRequested();
            // The address is copied so the query, the launch and the log line all use the same
            // host and port, even if a manifest changes the fields meanwhile.
            var host = _serverHost;
            var port = _serverPort;
            StatusTextBlock.Text = "Checking server...";
            var serverStatus = await ServerQueryService.QueryAsync(host, port, cancellationToken);
            if (!serverStatus.Online)
            {
                Log.Warn($"Server {host}:{port} did not answer before launch");
                var proceed = MessageBox.Show(this,
                    "The server is not responding right now. It may be offline or restarting.\n\nLaunch the game anyway?",
                    "Server Not Responding", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (proceed != MessageBoxResult.Yes)
                {
                    throw new OperationCanceledException();
                }
            }

            StatusTextBlock.Text = "Registering session...";
            // SA-MP when chosen outright or when Auto finds no open.mp client DLL in the folder,
            // otherwise open.mp. This expected client is sent with the session registration.
            var expectedClient = _settings.ClientMode == ClientMode.Samp
                                 || (_settings.ClientMode == ClientMode.Auto
                                     && GameLauncherService.FindOpenMpClientDll(gtaDir) == null)
                ? ClientMode.Samp
                : ClientMode.OpenMp;
            string? report = null;
            try
            {
                report = await ScanService.BuildReportAsync(gtaDir, _lastManifest, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The file check is advisory; it must never block a launch.
                Log.Warn($"Folder check failed: {ex.Message}");
            }
            var sessionToken = await SessionService.RegisterAsync(playerName, expectedClient,
                report, cancellationToken);
            // Without a session token the game is not launched. The status text stays as it was,
            // since this path is neither a cancellation nor an exception.
            if (sessionToken == null)
            {
                MessageBox.Show(this,
                    "Could not register a session with the server. Check your internet connection and try again.",
                    "Session Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            SaveSession(sessionToken, playerName, gtaDir);

            StatusTextBlock.Text = "Launching game...";
            // LaunchGame runs on a pool thread so the window stays responsive. It receives the
            // configured mode and returns the mode it actually used, which the status text
            // reports.
            var launchedMode = await Task.Run(() =>
                _gameLauncherService.LaunchGame(gtaDir, playerName, host, port, serverPassword, _settings.ClientMode));
            Log.Info($"Game launched with {launchedMode} -> {host}:{port} as {playerName}");
            StatusTextBlock.Text = launchedMode == ClientMode.OpenMp
                ? "Launched with open.mp"
                : "Launched with SA-MP";

            // The previous monitor is disposed before a new one takes its place, so only one is
            // active.
            _antiCheat?.Dispose();
            _antiCheat = CreateAntiCheat(gtaDir, sessionToken);
            _antiCheat.Start();

            // Minimizing also pauses status polling until the window is restored.
            WindowState = WindowState.Minimized;
        }
        catch (OperationCanceledException)
        {
            StatusTextBlock.Text = "Cancelled";
            SyncProgressBar.Value = 0;
        }
        catch (Exception ex)
        {
            Log.Error(launch ? "Connect failed" : "Verify failed", ex);
            StatusTextBlock.Text = "Something went wrong";
            SyncProgressBar.Value = 0;
            MessageBox.Show(this, DescribeError(ex, gtaDir), launch ? "Launch Error" : "Verification Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SyncProgressBar.IsIndeterminate = false;
            _operationCts?.Dispose();
            _operationCts = null;
            SetUiBusy(false);

            if (updateRelease != null)
            {
                await UpdateLauncherAsync(updateRelease);
            }
        }
    }

    /// <summary>
    /// Turns common failures into actionable messages. Access denial points at the game folder, and
    /// HTTP errors point at the connection. Missing or bad assemblies are reported as a damaged
    /// launcher; a FileNotFoundException counts only when its file name holds an assembly identity
    /// with PublicKeyToken. Anything else falls through to the exception message, or to its type
    /// name when the message is blank.
    /// </summary>
    private static string DescribeError(Exception ex, string gtaDir)
    {
        switch (ex)
        {
            case UnauthorizedAccessException:
                return $"Windows denied write access to:\n{gtaDir}\n\nMove GTA San Andreas out of Program Files (for example to C:\\Games\\GTA San Andreas) and select the new folder in Settings.";
            case HttpRequestException:
                return $"A download failed:\n{ex.Message}\n\nCheck your internet connection and try again.";
            case FileNotFoundException notFound:
                if (notFound.FileName != null && notFound.FileName.Contains("PublicKeyToken"))
                {
                    return $"The launcher is damaged and could not load:\n{notFound.FileName}\n\nDownload the launcher again from gameserver.example and replace this copy.";
                }
                break;
            case FileLoadException or BadImageFormatException:
                return $"The launcher is damaged:\n{ex.GetType().Name}\n\nDownload the launcher again from gameserver.example and replace this copy.";
        }
        return string.IsNullOrWhiteSpace(ex.Message)
            ? $"{ex.GetType().Name}\n\nOpen the log from Settings for details."
            : ex.Message;
    }

    /// <summary>
    /// Going busy closes the recent-names popup and the settings overlay so no setting changes
    /// mid-operation. The Play button turns into Cancel while the other inputs and package controls
    /// are disabled.
    /// </summary>
    private void SetUiBusy(bool isBusy)
    {
        if (isBusy)
        {
            RecentNamesPopup.IsOpen = false;
        }
        if (isBusy && SettingsOverlay.Visibility == Visibility.Visible)
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
            UpdateOverlayBlur();
        }
        PlayButtonLabel.Text = isBusy ? "Cancel" : "Play";
        PlayButtonSubText.Text = isBusy ? "Stop the current operation" : "Sync mods and connect";
        PlayButtonIcon.Text = isBusy ? "\uE711" : "\uE768";
        PlayButton.IsDefault = !isBusy;
        VerifyButton.IsEnabled = !isBusy;
        PlayerNameTextBox.IsEnabled = !isBusy;
        ServerPasswordBox.IsEnabled = !isBusy;
        GtaPathTextBox.IsEnabled = !isBusy;
        BrowseButton.IsEnabled = !isBusy;
        InstallSampButton.IsEnabled = !isBusy;
        InstallBaseGameButton.IsEnabled = !isBusy;
        ClientModePanel.IsEnabled = !isBusy;
        PackagesItemsControl.IsEnabled = !isBusy;
        EnableAllPackagesButton.IsEnabled = !isBusy;
        DisableAllPackagesButton.IsEnabled = !isBusy;
    }

    /// <summary>
    /// The same installer download that the base game install offers after it finishes.
    /// </summary>
    private async void OnDownloadSampDlClicked(object sender, RoutedEventArgs e)
    {
        await DownloadAndRunInstallerAsync(
            "SA-MP 0.3.DL",
            "https://gameserver.example/mods/installers/sa-mp-0.3.DL-R1-install.exe",
            "sa-mp-0.3.DL-R1-install.exe",
            "fddbef743914d6a4a8d9b9895f219864bbb238a447bf36b8a8d652e303d78acb");
    }

    /// <summary>
    /// Downloads an installer, checks its SHA-256 against the expected hex digest and starts it
    /// through the shell. The hash is computed from the same buffers written to disk, so the file
    /// is read only once. A mismatch deletes the file and throws before anything runs.
    /// </summary>
    private async Task DownloadAndRunInstallerAsync(string displayName, string downloadUrl, string fileName, string expectedSha256)
    {
        _operationCts = new CancellationTokenSource();
        var cancellationToken = _operationCts.Token;
        SetUiBusy(true);

        try
        {
            StatusTextBlock.Text = $"Downloading {displayName}...";
            SyncProgressBar.IsIndeterminate = true;

            var installerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviVo", "downloads");
            Directory.CreateDirectory(installerDir);
            // A new GUID prefix gives each download its own file name, so FileMode.CreateNew never
            // collides with an earlier download.
            var installerPath = Path.Combine(installerDir, $"{Guid.NewGuid():N}-{fileName}");

            // ResponseHeadersRead lets the body stream into the file instead of being buffered in
            // memory first, within a 10-minute timeout.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using (var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            using (var hashAlgorithm = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[65536];
                int bytesRead;
                while ((bytesRead = await remoteStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    hashAlgorithm.AppendData(buffer, 0, bytesRead);
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                }

                // The digest is uppercase hex and the comparison ignores case, so a lowercase
                // expected value still matches.
                var hash = Convert.ToHexString(hashAlgorithm.GetHashAndReset());
                if (expectedSha256.Length > 0 && !hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The stream is disposed before the delete, because its FileShare.None handle
                    // would otherwise keep the file from being deleted.
                    await fileStream.DisposeAsync();
                    File.Delete(installerPath);
                    throw new InvalidDataException("The downloaded installer failed its integrity check and was not run.");
                }
            }

            StatusTextBlock.Text = "Running installer...";
            // The installer starts without being awaited. The launcher does not wait for it, and
            // its download is left in the downloads folder.
            Process.Start(new ProcessStartInfo { FileName = installerPath, UseShellExecute = true })?.Dispose();
        }
        catch (OperationCanceledException)
        {
            StatusTextBlock.Text = "Cancelled";
        }
        catch (Exception ex)
        {
            Log.Error($"{displayName} installer download failed", ex);
            StatusTextBlock.Text = "Download failed";
            MessageBox.Show(this, $"Failed to download the {displayName} installer:\n{ex.Message}", "Download Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SyncProgressBar.IsIndeterminate = false;
            _operationCts?.Dispose();
            _operationCts = null;
            SetUiBusy(false);
        }
    }

    /// <summary>
    /// Nicknames are 3 to 24 characters drawn from letters, digits and _ [ ] . $ ( ) @ =.
    /// "Tommy_Vercetti" passes, while "ab" (too short) and "John Doe" (space) fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_\[\]\.\$\(\)@=]{3,24}$")]
    private static partial Regex PlayerNameRegex();

    [GeneratedRegex(@"^[A-Za-z0-9](?:[A-Za-z0-9.\-]{0,251}[A-Za-z0-9])?$")]
    private static partial Regex HostRegex();

}

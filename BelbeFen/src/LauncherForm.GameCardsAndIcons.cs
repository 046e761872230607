/*
 * Builds the library's game cards and loads their cover icons. CreateGameCard lays out a
 * fixed-height card with a cover box, a letter placeholder, badges, a title, a genre/status line,
 * a version line and optional buttons, records the card's parts in _libraryCardMediaByGameId, and
 * routes clicks to a LibraryCardState. Icons go from LoadGameIconIntoAsync through a shared cache,
 * then through a per-key request table that lets callers share one load, then to source-specific
 * loading: a data URI, an http(s) URL, a site-relative asset, a local file or raw base64.
 * TryDecodeImage decodes the bytes with GDI+ and falls back to ImageSharp. Each picture's Tag
 * holds the key it last asked for, so a late result can't overwrite a newer request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using SysTimer = System.Windows.Forms.Timer;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// current only changes the background and border colours. owned drives the status text,
        /// the LOCKED badge and the button widths. pendingAccess shows a checking status and
        /// suppresses the unlock button.
        /// </summary>
        private Control CreateGameCard(LauncherGameItem game, bool current, bool owned, bool pendingAccess = false)
        {
            var card = CreateLibraryCard();
            card.Tag = GetLibraryGameId(game);
            card.Width = GetLibraryGridCardWidth();
            // Children sit at fixed offsets: the cover spans 16 to 190, the text lines run from
            // 202 to 276, and the buttons end at 286 + 32 = 318, leaving a 16 px bottom margin
            // within 334.
            card.Height = 334;
            card.Margin = new Padding(0, 0, LibraryCardGap, LibraryCardGap);
            card.Cursor = Cursors.Hand;
            card.BackColor = current ? Color.FromArgb(30, 35, 56) : Color.FromArgb(25, 27, 36);
            // The border is drawn one pixel inside the width and height so that its right and
            // bottom edges fall within the client area.
            card.Paint += (_, e) =>
            {
                using var pen = new Pen(current ? Color.FromArgb(88, 101, 242) : Color.FromArgb(34, 38, 52));
                e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            var iconBox = new CoverPictureBox
            {
                Location = new Point(16, 16),
                Size = new Size(Math.Max(1, card.Width - 32), 174),
                BackColor = Color.FromArgb(42, 46, 62)
            };
            // The placeholder covers exactly the cover bounds. ApplyGameIcon shows it while there
            // is no image and hides it once one is applied.
            var initial = new Label
            {
                Text = DisplayGameTitle(game).Substring(0, Math.Min(1, DisplayGameTitle(game).Length)).ToUpperInvariant(),
                Location = iconBox.Location,
                Size = iconBox.Size,
                BackColor = Color.FromArgb(42, 46, 62),
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 30, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            card.Controls.Add(iconBox);
            card.Controls.Add(initial);
            // The context string only appears in the debug log lines of the icon loader.
            LoadGameIconIntoAsync(game.Icon, iconBox, initial, $"card:{GetLibraryGameId(game)}");

            // Badges are stacked above the cover. Their location is left to the card's layout
            // pass.
            var badgeLabels = BuildLauncherGameBadges(game, owned)
                .Select(badge => CreateLibraryBadgeLabel(badge.Text, badge.BackColor, badge.ForeColor))
                .ToList();
            foreach (var label in badgeLabels)
            {
                card.Controls.Add(label);
                label.BringToFront();
            }
            var media = new LibraryGameCardMedia
            {
                Game = game,
                Card = card,
                Icon = iconBox,
                Initial = initial,
                Overlays = badgeLabels.Cast<Control>().ToList()
            };
            // The entry is keyed by game id, so building a second card for the same game replaces
            // the earlier entry.
            _libraryCardMediaByGameId[GetLibraryGameId(game)] = media;
            var title = new Label
            {
                Text = $"{DisplayGameTitle(game)}",
                Location = new Point(16, 202),
                Size = new Size(Math.Max(1, card.Width - 32), 28),
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 11.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var weeklyFreeAccess = IsWeeklyFreeAccess(game);
            var newReleaseFreeAccess = IsNewReleaseFreeAccess(game);
            var genreText = String.IsNullOrWhiteSpace(game.Genre) ? "Game" : game.Genre.Trim();
            var external = IsExternalGame(game);
            // The checks run in priority order: pending access first, then external, then owned
            // (Weekly Free, then New Release Free, then ready), else the subscribe prompt. An
            // owned external game therefore reads "External link".
            var statusText = pendingAccess
                ? L.T("Checking access...")
                : external
                ? L.T("External link")
                : owned
                ? weeklyFreeAccess
                    ? L.T("Weekly Free")
                    : newReleaseFreeAccess
                        ? L.T("New Release Free")
                        : L.T("Ready to play")
                : L.T("Subscribe to unlock");
            var genre = new Label
            {
                Text = genreText + " • " + statusText,
                Location = new Point(16, 232),
                Size = new Size(Math.Max(1, card.Width - 32), 22),
                ForeColor = Color.FromArgb(145, 150, 165),
                Font = new Font(UiTypography.FamilyName, 8.7f),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var versionLabel = new Label
            {
                Text = String.IsNullOrWhiteSpace(game.PackageVersion) || external || IsRobloxGame(game)
                    ? String.Empty
                    : L.F("Version {0}", game.PackageVersion.Trim()),
                Location = new Point(16, 254),
                Size = new Size(Math.Max(1, card.Width - 32), 22),
                ForeColor = Color.FromArgb(175, 185, 205),
                Font = new Font(UiTypography.FamilyName, 8.7f),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                AccessibleDescription = L.T("Currently published game package version")
            };
            Button? howToPlayAction = null;
            if (HasHowToPlayUrl(game))
            {
                howToPlayAction = CreateLibraryActionButton(L.T("How to Play"), Color.FromArgb(35, 38, 50), Color.White, false, true);
                howToPlayAction.Location = new Point(16, 286);
                // Owned cards give the How to Play button the full width. Otherwise it takes half
                // of width minus 42, leaving a 10 px gap for the unlock button. With width 300,
                // both buttons are (300 − 42) / 2 = 129 and 300 − 32 − 129 − 10 = 129.
                howToPlayAction.Size = owned
                    ? new Size(Math.Max(1, card.Width - 32), 32)
                    : new Size(Math.Max(1, (card.Width - 42) / 2), 32);
                howToPlayAction.Font = new Font(UiTypography.FamilyName, 8.5f, FontStyle.Bold);
            }
            Button? unlockAction = null;
            // Unlock is offered only when the game is neither owned nor still having its access
            // checked.
            if (!owned && !pendingAccess)
            {
                unlockAction = CreateLibraryActionButton(LibrarySetupActionText, Color.FromArgb(182, 135, 34), Color.FromArgb(25, 18, 4), false, true);
                var actionLeft = howToPlayAction is null ? 16 : 16 + howToPlayAction.Width + 10;
                unlockAction.Location = new Point(actionLeft, 286);
                unlockAction.Size = howToPlayAction is null
                    ? new Size(Math.Max(1, card.Width - 32), 32)
                    : new Size(Math.Max(1, card.Width - 32 - howToPlayAction.Width - 10), 32);
                unlockAction.Font = new Font(UiTypography.FamilyName, 8.5f, FontStyle.Bold);
            }
            // Only the passive labels are added before the click-wiring loop. The buttons are
            // added after it, so a button click runs its own action rather than also triggering
            // card selection.
            card.Controls.AddRange(new Control[]
            {
                title,
                genre,
                versionLabel
            });
            var state = new LibraryCardState { card = card, form = this, game = game, owned = owned, iconBox = iconBox, initial = initial, badgeLabels = badgeLabels, title = title, genre = genre, versionLabel = versionLabel, unlockAction = unlockAction, howToPlayAction = howToPlayAction };
            media.Select = state.SelectCard;
            card.Click += state.Select;
            // This attaches selection to every control present so far: the cover, the placeholder,
            // the badges, the title, the genre line and the version line.
            foreach (Control cardControl in card.Controls)
            {
                cardControl.Click += state.Select;
            }
            if (howToPlayAction is not null)
            {
                howToPlayAction.Click += (_, _) => OpenGameHowToPlay(game);
                card.Controls.Add(howToPlayAction);
            }
            if (unlockAction is not null)
            {
                // The unlock button has no selection handler, so it selects its own card before
                // opening the purchase view.
                unlockAction.Click += (_, _) => { state.SelectCard(); ShowGamePurchase(); };
                card.Controls.Add(unlockAction);
            }
            // The Layout handler repositions children whenever the card resizes. The direct call
            // places them before the first layout event fires.
            card.Layout += state.OnCardLayout;
            state.LayoutChildren();

            return card;
        }

        /// <summary>
        /// The web badge, if any, comes first and is coloured by its text. At most one access badge
        /// follows it. A final pass collapses spaces and uppercases every badge. For example, a
        /// "hot" badge on an unowned game without free access yields HOT then LOCKED.
        /// </summary>
        private static IReadOnlyList<LauncherGameBadge> BuildLauncherGameBadges(LauncherGameItem? game, bool owned)
        {
            var badges = new List<LauncherGameBadge>();
            var webBadge = NormalizeWebBadgeText(game?.Badge);
            if (!String.IsNullOrWhiteSpace(webBadge))
            {
                badges.Add(webBadge switch
                {
                    "HOT" => new LauncherGameBadge(webBadge, Color.FromArgb(176, 62, 80), Color.White),
                    "SALE" => new LauncherGameBadge(webBadge, Color.FromArgb(182, 135, 34), Color.FromArgb(25, 18, 4)),
                    "NEW" => new LauncherGameBadge(webBadge, Color.FromArgb(186, 128, 28), Color.FromArgb(255, 245, 210)),
                    _ => new LauncherGameBadge(webBadge, Color.FromArgb(58, 66, 96), Color.White)
                });
            }
            // Weekly free takes precedence over the 24-hour badge. LOCKED appears only when
            // neither applies and a game exists, so a null game never gets it.
            if (IsWeeklyFreeBadge(game))
            {
                badges.Add(new LauncherGameBadge("WEEKLY FREE", Color.FromArgb(18, 162, 210), Color.White));
            }
            else if (IsNewReleaseFreeBadge(game))
            {
                badges.Add(new LauncherGameBadge("24H FREE", Color.FromArgb(114, 137, 218), Color.White));
            }
            else if (!owned && game is not null)
            {
                badges.Add(new LauncherGameBadge("LOCKED", Color.FromArgb(94, 54, 64), Color.White));
            }
            return badges.Select(badge => badge with { Text = FormatLibraryBadgeText(badge.Text).ToUpperInvariant() }).ToArray();
        }

        /// <summary>
        /// Underscores and hyphens become spaces. The three known words map to fixed uppercase
        /// text, and anything else is space-collapsed and uppercased, so "early_access" becomes
        /// "EARLY ACCESS".
        /// </summary>
        private static string NormalizeWebBadgeText(string? badge)
        {
            var value = (badge ?? String.Empty).Trim();
            if (value.Length == 0)
            {
                return String.Empty;
            }
            var normalized = value.Replace('_', ' ').Replace('-', ' ').Trim();
            // A badge made only of separators, such as "--", trims to empty here and produces no
            // badge.
            if (normalized.Length == 0)
            {
                return String.Empty;
            }
            return normalized.ToLowerInvariant() switch
            {
                "new" => "NEW",
                "hot" => "HOT",
                "sale" => "SALE",
                _ => FormatLibraryBadgeText(normalized).ToUpperInvariant()
            };
        }

        private static string FormatLibraryBadgeText(string value)
        {
            // Splitting with RemoveEmptyEntries collapses runs of spaces, so "a   b" becomes "a
            // b".
            return String.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        private static int MeasureLibraryBadgeWidth(string text)
        {
            // This font must match the one in CreateLibraryBadgeLabel, or the measured width won't
            // fit the rendered text.
            using var font = new Font(UiTypography.FamilyName, 7.8f, FontStyle.Bold);
            var textWidth = TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            // The width is 18 px of padding plus the text, with a 48 px minimum; a text 20 px wide
            // still gets 48.
            return Math.Max(48, 18 + textWidth);
        }

        private static Label CreateLibraryBadgeLabel(string text, Color backColor, Color foreColor)
        {
            return new Label
            {
                Text = text,
                Size = new Size(MeasureLibraryBadgeWidth(text), 22),
                BackColor = backColor,
                ForeColor = foreColor,
                Font = new Font(UiTypography.FamilyName, 7.8f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
        }

        /// <summary>
        /// Labels flow left to right with a 6 px gap and wrap to a new row 5 px below the previous
        /// one. A label is wrapped only when it isn't first in its row, so an oversized badge is
        /// still placed. With left 16, right 100 and two 48 px badges, the second would end at 70 +
        /// 48 = 118, so it moves to the next row.
        /// </summary>
        private static void LayoutLibraryBadgeLabels(IEnumerable<Label> labels, int left, int top, int right)
        {
            var x = left;
            var y = top;
            // The right limit is at least left + 48, so a very narrow area still fits one
            // minimum-width badge per row.
            var maxRight = Math.Max(left + 48, right);
            foreach (var label in labels)
            {
                if (x > left && x + label.Width > maxRight)
                {
                    x = left;
                    y += label.Height + 5;
                }
                label.Location = new Point(x, y);
                label.BringToFront();
                x += label.Width + 6;
            }
        }

        private void AttachActionPulse(Button button, Func<bool> enabled, Color color)
        {
            button.Paint += (_, e) =>
            {
                // When the predicate is false, the button paints normally with no outline.
                if (!enabled())
                {
                    return;
                }

                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The sine is shifted into the range 0 to 1. The pulse only moves when the button
                // is repainted while _authBackgroundPhase changes.
                var pulse = (float)((Math.Sin(_authBackgroundPhase * 5.8f) + 1f) / 2f);
                // Alpha runs from 90 to 200. The glow uses a third of that at a width of 4 to 7
                // px, and the border is 1.5 to 2.5 px wide.
                var alpha = 90 + (int)(110 * pulse);
                using var borderPen = new Pen(Color.FromArgb(alpha, color), 1.5f + pulse);
                using var glowPen = new Pen(Color.FromArgb(alpha / 3, color), 4f + pulse * 3f);
                var rect = new Rectangle(2, 2, button.Width - 5, button.Height - 5);
                e.Graphics.DrawRectangle(glowPen, rect);
                e.Graphics.DrawRectangle(borderPen, rect);
            };
        }

        private static bool HasHowToPlayUrl(LauncherGameItem? game)
        {
            // Only absolute https URLs count, so a plain http link hides the button.
            return Uri.TryCreate((game?.HowToPlayUrl ?? string.Empty).Trim(), UriKind.Absolute, out var url) &&
                   string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private void OpenGameHowToPlay(LauncherGameItem game)
        {
            // The URL is checked again because the game data may no longer have a usable link when
            // the button is clicked.
            if (!HasHowToPlayUrl(game))
            {
                LauncherDialog.Show(this, L.T("How to Play is not configured for this game."), L.T("How to Play"));
                return;
            }

            ConfirmAndOpenExternalUrl(
                (game.HowToPlayUrl ?? string.Empty).Trim(),
                L.T("Open How to Play"),
                L.T("This video opens in your browser."),
                L.T("Open Video"),
                "how_to_play");
        }

        private string DisplayGameTitle(LauncherGameItem? game)
        {
            // The fallback order is the title, then the English title, then the configured game
            // name.
            if (!string.IsNullOrWhiteSpace(game?.Title))
            {
                return game.Title;
            }
            if (!string.IsNullOrWhiteSpace(game?.TitleEn))
            {
                return game.TitleEn;
            }
            return _runtimeService.Config.GameName;
        }

        private static string FormatGameName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return L.T("None");
            }

            var normalized = value.Replace('_', ' ').Replace('-', ' ').Trim();
            if (normalized.Length == 0)
            {
                return L.T("None");
            }

            // Text containing any uppercase letter is returned as written. Only all-lowercase text
            // is title-cased, so "my_game" becomes "My Game" while "myGame" stays unchanged.
            if (!normalized.All(c => !char.IsLetter(c) || char.IsLower(c)))
            {
                return normalized;
            }

            var textInfo = System.Globalization.CultureInfo.InvariantCulture.TextInfo;
            return textInfo.ToTitleCase(normalized);
        }

        private Image? TryGetCachedGameIcon(string? icon)
        {
            if (string.IsNullOrWhiteSpace(icon))
            {
                return null;
            }
            // The cache key is the trimmed string, matching the key the loaders store under.
            var key = icon.Trim();
            lock (GameIconCacheGate)
            {
                return GameIconCache.TryGetValue(key, out var image) ? image : null;
            }
        }

        /// <summary>
        /// async void is used here, so every failure is caught inside. Setting Tag first marks
        /// which icon this picture now expects.
        /// </summary>
        private async void LoadGameIconIntoAsync(string? icon, PictureBox picture, Label initial, string context)
        {
            var key = icon?.Trim() ?? string.Empty;
            picture.Tag = key;
            var cached = TryGetCachedGameIcon(key);
            // When nothing is cached, applying a null image shows the letter placeholder straight
            // away.
            ApplyGameIcon(picture, initial, key, cached);
            if (string.IsNullOrWhiteSpace(key) || cached is not null)
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                // ConfigureAwait(false) means the code after this line may run off the UI thread,
                // so control updates go through BeginInvoke below.
                var loaded = await LoadGameIconAsync(key).ConfigureAwait(false);
                Logger.Debug($"[LibraryPerf] icon_loaded context={context} ok={loaded is not null} total={sw.ElapsedMilliseconds}ms");
                // BeginInvoke needs a live window handle, so a closed form or a disposed picture
                // ends the load quietly.
                if (IsDisposed || picture.IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    // The Tag is checked again on the UI thread, so a picture that has since been
                    // pointed at another icon ignores this result.
                    if (!picture.IsDisposed && string.Equals(picture.Tag as string, key, StringComparison.Ordinal))
                    {
                        ApplyGameIcon(picture, initial, key, loaded);
                    }
                }));
            }
            catch (Exception ex)
            {
                Logger.Debug($"[LibraryPerf] icon_load_failed context={context} total={sw.ElapsedMilliseconds}ms err={ex.Message}");
            }
        }

        private static void ApplyGameIcon(PictureBox picture, Label initial, string key, Image? image)
        {
            // A stale key leaves the picture as it is.
            if (!string.Equals(picture.Tag as string, key, StringComparison.Ordinal))
            {
                return;
            }
            picture.Image = image;
            picture.Visible = image is not null;
            initial.Visible = image is null;
        }

        private async Task<Image?> LoadGameIconAsync(string icon)
        {
            // Wrapping the task in a Lazy means that even if GetOrAdd races and runs its factory
            // twice, only the stored Lazy starts LoadGameIconCoreAsync, so concurrent callers for
            // one key share a single load.
            var pending = _gameIconRequests.GetOrAdd(icon, key => new Lazy<Task<Image>>(() => LoadGameIconCoreAsync(key)!));
            try
            {
                return await pending.Value.ConfigureAwait(false);
            }
            finally
            {
                // The pair overload removes the entry only if it still holds this same Lazy.
                // Finished or failed loads are not retained, so a later call can retry.
                _gameIconRequests.TryRemove(new KeyValuePair<string, Lazy<Task<Image>>>(icon, pending));
            }
        }

        private async Task<Image?> LoadGameIconCoreAsync(string icon)
        {
            // Checking the cache inside the load lets a request that arrives after another has
            // finished skip downloading.
            lock (GameIconCacheGate)
            {
                if (GameIconCache.TryGetValue(icon, out var cached))
                {
                    return cached;
                }
            }

            var loaded = await LoadGameIconUncachedAsync(icon).ConfigureAwait(false);
            if (loaded is null)
            {
                // Null results are never cached, so a failed icon is attempted again next time.
                return null;
            }

            lock (GameIconCacheGate)
            {
                // A second check is needed after the await because another load may have stored
                // this key meanwhile. The duplicate is disposed, so all callers share one Image
                // instance.
                if (!GameIconCache.ContainsKey(icon))
                {
                    GameIconCache[icon] = loaded;
                }
                else
                {
                    loaded.Dispose();
                }
                return GameIconCache[icon];
            }
        }

        private async Task<Image?> LoadGameIconUncachedAsync(string icon)
        {
            try
            {
                // The branches are order-sensitive: data URI, then http(s), then a site-relative
                // path, then an existing local file, then raw base64. Any exception, such as bad
                // base64 or an IO error, yields null.
                if (icon.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                {
                    var comma = icon.IndexOf(',');
                    // A data URI without a comma falls through to the later branches.
                    if (comma >= 0)
                    {
                        // Base64 conversion and decoding run on the thread pool to keep them off
                        // the UI thread.
                        return await Task.Run(() => TryDecodeImage(Convert.FromBase64String(icon[(comma + 1)..]))).ConfigureAwait(false);
                    }
                }
                if (Uri.TryCreate(icon, UriKind.Absolute, out var remoteUrl) &&
                    (string.Equals(remoteUrl.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(remoteUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                {
                    return await TryDownloadImageAsync(remoteUrl.ToString()).ConfigureAwait(false);
                }
                if (icon.StartsWith("/", StringComparison.Ordinal))
                {
                    // Candidates are tried in order and iteration stops at the first one that
                    // decodes, so later URLs are not requested.
                    foreach (var url in ResolvePublicAssetUrls(icon))
                    {
                        var downloaded = await TryDownloadImageAsync(url).ConfigureAwait(false);
                        if (downloaded is not null)
                        {
                            return downloaded;
                        }
                    }
                    return null;
                }
                if (File.Exists(icon))
                {
                    return await Task.Run(() => TryDecodeImage(File.ReadAllBytes(icon))).ConfigureAwait(false);
                }
                return await Task.Run(() => TryDecodeImage(Convert.FromBase64String(icon))).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        private IEnumerable<string> ResolvePublicAssetUrls(string assetPath)
        {
            var path = assetPath.TrimStart('/');
            // When ApiBaseUrl is not an absolute URI, no candidates are produced and the icon
            // resolves to null.
            if (!Uri.TryCreate(_runtimeService.Config.ApiBaseUrl, UriKind.Absolute, out var apiBase))
            {
                yield break;
            }

            if (assetPath.StartsWith("/api/", StringComparison.Ordinal))
            {
                // A leading slash replaces any path on the base, so /api/ assets resolve from the
                // base's root.
                yield return new Uri(apiBase, assetPath).AbsoluteUri;
                yield break;
            }

            if (apiBase.IsLoopback)
            {
                yield return new UriBuilder(apiBase.Scheme, apiBase.Host, 4322, path).Uri.ToString();
                var alternateHost = string.Equals(apiBase.Host, "localhost", StringComparison.OrdinalIgnoreCase) ? "127.0.0.1" : "localhost";
                yield return new UriBuilder(apiBase.Scheme, alternateHost, 4322, path).Uri.ToString();
                yield return new UriBuilder(apiBase.Scheme, apiBase.Host, apiBase.Port, path).Uri.ToString();
                yield break;
            }

            // Otherwise the host is rewritten: a host under one fixed domain collapses to that
            // bare domain, and an "api." prefix is dropped, so "api.x" becomes "x". That candidate
            // uses the default port (-1).
            var payloadHost = apiBase.Host;
            if (payloadHost.EndsWith(".dramevik.com", StringComparison.OrdinalIgnoreCase))
            {
                payloadHost = "dramevik.com";
            }
            else if (payloadHost.StartsWith("api.", StringComparison.OrdinalIgnoreCase))
            {
                payloadHost = payloadHost[4..];
            }
            yield return new UriBuilder(apiBase.Scheme, payloadHost, -1, path).Uri.ToString();
            // The final fallback is the API host itself, keeping a non-default port.
            yield return new UriBuilder(apiBase.Scheme, apiBase.Host, apiBase.IsDefaultPort ? -1 : apiBase.Port, path).Uri.ToString();
        }

        private static async Task<Image?> TryDownloadImageAsync(string url)
        {
            try
            {
                // Bytes are fetched through MediaCache with a six-hour lifetime argument. A
                // network or decode failure yields null.
                var bytes = await MediaCache.GetAsync(url, TimeSpan.FromHours(6)).ConfigureAwait(false);
                return await Task.Run(() => TryDecodeImage(bytes)).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        private static Image? TryDecodeImage(byte[] bytes)
        {
            try
            {
                // GDI+ requires the stream to stay open for the life of an image loaded from it.
                // Copying into a new Bitmap lets the stream be disposed here.
                using var ms = new MemoryStream(bytes);
                using var source = Image.FromStream(ms);
                return new Bitmap(source);
            }
            catch
            {
                try
                {
                    // Formats GDI+ rejects are loaded with ImageSharp and re-encoded as PNG, which
                    // GDI+ then reads. If both decoders fail, the result is null.
                    using var sharp = SixLabors.ImageSharp.Image.Load(bytes);
                    using var png = new MemoryStream();
                    sharp.Save(png, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
                    png.Position = 0;
                    using var source = Image.FromStream(png);
                    return new Bitmap(source);
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}

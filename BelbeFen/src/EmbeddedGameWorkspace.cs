/*
 * Lays out a game workspace: a header with a back button, a title and three step labels, above a
 * stage with overlapping host panels and a collapsible effect-test side panel. SelectStep alone
 * decides what is visible: steps 0 and 1 show SettingsHost, step 2 the game cover page in
 * GameHost, step 3 LiveHost, and steps 2 and 3 also the test bar. ConfigureTesting passes the item
 * source and callbacks to the embedded EffectTestPanel, whose rows are rebuilt whenever it becomes
 * or stays visible. TabChanged fires after every step change.
 */
namespace BelbeFen;

internal sealed class EmbeddedGameWorkspace : Panel
{
    internal static readonly Color SelectedBlue = Color.FromArgb(66, 103, 132);

    internal Panel SettingsHost { get; } = new() { Dock = DockStyle.Fill };
    internal Panel LiveHost { get; } = new() { Dock = DockStyle.Fill, Visible = false };
    internal Panel GuideHost { get; } = new() { Dock = DockStyle.Fill, Visible = false };
    internal Panel GameHost { get; } = new() { Dock = DockStyle.Fill, Visible = false };
    internal PictureBox GameCover { get; } = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.Transparent
    };
    internal Label GameInitial { get; } = new()
    {
        Text = "🎮",
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.White,
        Font = new Font(UiTypography.FamilyName, 42, FontStyle.Bold)
    };
    /// <summary>
    /// The third title reuses the start-game text with the play symbol removed.
    /// </summary>
    private readonly string[] _stepTitles =
    [
        L.T("Live event presets"),
        L.T("Gift display"),
        L.T("▶ Start Game").Replace("▶", "").Trim()
    ];
    private readonly Label[] _steps;
    internal Button BackButton { get; }
    internal int CurrentStep { get; private set; }
    internal bool LiveSelected { get; private set; }
    internal event Action? TabChanged;
    private readonly EffectTestPanel _tests = new()
    {
        Dock = DockStyle.Right,
        Width = 370,
        Visible = false
    };
    private readonly Panel _testBar = new()
    {
        Dock = DockStyle.Top, Height = 42, Visible = false
    };
    private bool _gameRunning;
    private Func<IEnumerable<EffectTestPanel.Item>>? _testItems;
    private bool _testsOpen;

    internal void ConfigureTesting(Func<IEnumerable<EffectTestPanel.Item>> items,
        Func<bool> ready, Func<string, int, Task<int>> send)
    {
        _testItems = items;
        _tests.Configure(ready, send);
    }

    /// <summary>
    /// Touches only the third label, whose check mark tracks the running flag rather than the step;
    /// SelectStep reads _gameRunning for that label on later redraws.
    /// </summary>
    internal void SetGameRunning(bool running)
    {
        if (_gameRunning == running) return;
        _gameRunning = running;
        _steps[2].Text = (running ? "✓" : "3") + " · " + _stepTitles[2];
    }

    internal EmbeddedGameWorkspace(string title)
    {
        Name = "EmbeddedGameWorkspace";
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(34, 24, 48);
        Theme.EnableDoubleBuffer(this);

        var header = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = BackColor };
        BackButton = MakeButton("← " + L.T("Back to Games"));
        BackButton.Name = "WorkspaceBack";
        BackButton.SetBounds(8, 6, Math.Max(150, BackButton.PreferredSize.Width + 20), 32);
        var heading = new Label
        {
            Name = "WorkspaceTitle",
            Text = title,
            ForeColor = Color.White,
            AutoEllipsis = true,
            Font = new Font(UiTypography.FamilyName, 12, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        _steps = _stepTitles.Select((text, i) => new Label
        {
            Name = "WorkspaceStep" + i,
            Text = $"{i + 1} · {text}",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(170, 180, 205),
            Font = Theme.BodyFont,
            AutoEllipsis = true,
            BorderStyle = BorderStyle.FixedSingle
        }).ToArray();
        header.Controls.AddRange([heading, BackButton]);
        header.Controls.AddRange(_steps);
        header.Layout += (_, _) =>
        {
            // The steps share the width minus 16, up to 280 each, and are centred: a 916-pixel
            // header gives 900/3 = 300, capped to 280, so left is (916 - 840) / 2 = 38.
            var width = Math.Min(Math.Max(0, header.ClientSize.Width - 16) / _steps.Length, 280);
            var left = (header.ClientSize.Width - width * _steps.Length) / 2;
            for (var i = 0; i < _steps.Length; i++)
                _steps[i].SetBounds(left + i * width, 48, width, 46);
            // The title is inset equally on both sides by the back button's right edge plus 8, but
            // by at most a third of the header, so it stays centred.
            var inset = Math.Min(BackButton.Right + 8, header.Width / 3);
            heading.SetBounds(inset, 4, Math.Max(0, header.Width - inset * 2), 36);
        };

        var intro = new Label
        {
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 15, FontStyle.Bold),
            Text = L.T("▶ Start Game") + "\n\n" +
                   L.T("Add the game window to TikTok LIVE Studio, then connect LIVE.")
        };
        var captureGuide = MakeButton(L.T("How to add the game window to TikTok LIVE Studio?"));
        captureGuide.Name = "GameWindowGuide";
        captureGuide.BackColor = SelectedBlue;
        captureGuide.Click += (_, _) =>
        {
            using var dialog = new GameWindowGuideDialog();
            dialog.ShowDialog(FindForm());
        };
        GameHost.Controls.AddRange([GameCover, GameInitial, intro, captureGuide]);
        GameHost.Layout += (_, _) =>
        {
            // Cover height is the area height minus 240, kept within 40..240, and its width
            // follows 16:9 unless the area is narrower. For a 600-pixel-high area the cover is 240
            // high, up to 426 wide, at top (600 - 240 - 200) / 2 = 80.
            var height = Math.Clamp(GameHost.Height - 240, 40, 240);
            var width = Math.Min(Math.Max(0, GameHost.Width - 40), height * 16 / 9);
            var top = Math.Max(8, (GameHost.Height - height - 200) / 2);
            GameCover.SetBounds((GameHost.Width - width) / 2, top, width, height);
            GameInitial.Bounds = GameCover.Bounds;
            intro.SetBounds(20, GameCover.Bottom + 20, Math.Max(0, GameHost.Width - 40), 110);
            var buttonWidth = Math.Min(Math.Max(0, GameHost.Width - 40), 620);
            captureGuide.SetBounds((GameHost.Width - buttonWidth) / 2, intro.Bottom + 8,
                buttonWidth, 52);
        };

        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(GameHost);
        content.Controls.Add(LiveHost);
        content.Controls.Add(SettingsHost);
        // With docking applied from the last-added control, _testBar spans the top, _tests takes
        // the right edge below it, and content fills the rest.
        var stage = new Panel { Dock = DockStyle.Fill };
        stage.Controls.Add(content);
        stage.Controls.Add(_tests);
        var toggle = MakeButton(L.T("Try game effects"));
        toggle.Name = "ToggleEffectTests";
        toggle.Dock = DockStyle.Right;
        toggle.Width = 230;
        toggle.Click += (_, _) =>
        {
            // _testsOpen keeps the user's choice apart from visibility, so SelectStep can hide the
            // panel on steps 0 and 1 and restore it later. Each opening reloads the items.
            _testsOpen = !_testsOpen;
            _tests.Visible = _testsOpen;
            toggle.Text = (_testsOpen ? "▶ " : "◀ ") + L.T("Try game effects");
            if (_testsOpen && _testItems is not null)
                _tests.SetItems(_testItems());
        };
        _testBar.Controls.Add(toggle);
        stage.Controls.Add(_testBar);
        Controls.Add(stage);
        Controls.Add(header);
        // Starting on step 0 applies the initial visibility and label styling and raises
        // TabChanged.
        SelectLive(false);
    }

    internal void AddFooter(Control footer)
    {
        Controls.Add(footer);
        footer.Dock = DockStyle.Bottom;
        // Sending it to the back of the z-order makes it dock first, so it takes the full-width
        // bottom edge before header and stage are placed.
        footer.SendToBack();
    }

    internal void SelectLive(bool live) => SelectStep(live ? 3 : 0);

    internal void SelectStep(int step)
    {
        // Steps 0..2 match the three step labels; step 3 shows the live view.
        CurrentStep = Math.Clamp(step, 0, _steps.Length);
        // Clamping to 0..3 keeps any request on a valid view: SelectStep(7) shows the live view,
        // and SelectStep(-1) shows the first settings step.
        LiveSelected = CurrentStep == 3;
        SettingsHost.Visible = CurrentStep < 2;
        GuideHost.Visible = false;
        GameHost.Visible = CurrentStep == 2;
        LiveHost.Visible = LiveSelected;
        _testBar.Visible = CurrentStep >= 2;
        // The test panel shows only when the step allows it and the user has opened it. Its rows
        // are then rebuilt, which SetItems skips while a send is running.
        _tests.Visible = CurrentStep >= 2 && _testsOpen;
        if (_tests.Visible && _testItems is not null)
            _tests.SetItems(_testItems());
        for (var i = 0; i < _steps.Length; i++)
        {
            // Labels before the current step get a check, except the third, which follows the
            // running flag. At step 2, labels 0 and 1 are checked, label 2 is highlighted, and all
            // three are white.
            _steps[i].Text = ((i == 2 ? _gameRunning : i < CurrentStep) ? "✓" : (i + 1).ToString()) +
                             " · " + _stepTitles[i];
            _steps[i].BackColor = i == CurrentStep ? SelectedBlue : Color.FromArgb(27, 29, 42);
            _steps[i].ForeColor = i <= CurrentStep ? Color.White : Color.FromArgb(170, 180, 205);
        }
        TabChanged?.Invoke();
    }

    /// <summary>
    /// Shared flat dark style for the back, guide and toggle buttons; callers override colour,
    /// bounds or docking afterwards.
    /// </summary>
    private static Button MakeButton(string text) => new()
    {
        Text = text,
        FlatStyle = FlatStyle.Flat,
        ForeColor = Color.White,
        BackColor = Color.FromArgb(27, 29, 42),
        Cursor = Cursors.Hand,
        Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold)
    };
}

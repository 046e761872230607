/*
 * Edits a case-insensitive copy of the overlay profiles, keyed by id. Groups() builds the list box
 * from the "all" entry followed by every "display_" profile in key order. Choosing a group sets
 * ActiveId and runs LoadActive, which copies that group's options into the controls. Each
 * control's change handler passes an edit to Change, which stores a new options record under
 * ActiveId and raises Edited. _loading is set while the code fills the controls itself, so those
 * programmatic changes are not stored as user edits. Profiles with other keys stay in the
 * dictionary but never appear in the list.
 */
namespace BelbeFen;

/// <summary>
/// The gift tools' overlay tab: the overlay's display groups ("All gifts", profile "all", and up to
/// seven named groups, the "display_" profiles), which gifts a group shows, its appearance, the copy
/// link button and the host of the tab's live preview. Every change to a profile raises Edited.
/// </summary>
internal sealed class OverlayGroupsEditor : Panel
{
    /// <summary>
    /// The "all" group is always listed first; its name box is disabled and it cannot be deleted.
    /// </summary>
    private const string AllId = "all";
    private readonly Dictionary<string, GiftOverlayOptions> _profiles;
    private IReadOnlyList<GiftOverlayItem> _items;
    /// <summary>
    /// With IntegralHeight off, the list keeps exactly 132 px instead of snapping to whole rows.
    /// </summary>
    private readonly ListBox _groups = new() { Dock = DockStyle.Top, Height = 132, IntegralHeight = false };
    private readonly TextBox _title = new() { Dock = DockStyle.Top, MaxLength = OverlayGroupLimits.MaxNameLength };
    /// <summary>
    /// These are the editable ranges. LoadActive clamps stored values into the same ranges, because
    /// NumericUpDown.Value throws when set outside Minimum and Maximum.
    /// </summary>
    private readonly NumericUpDown _rows = Number(1, 12), _font = Number(12, 42), _icon = Number(18, 80), _gap = Number(0, 28), _opacity = Number(0, 95);
    private readonly CheckBox _boxes = new() { Dock = DockStyle.Top, Text = L.T("Show boxes"), Height = 28 };
    private readonly GiftSelectionListView _gifts = new() { Dock = DockStyle.Top, Height = 240, View = View.Details, CheckBoxes = true, FullRowSelect = true };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 26, ForeColor = Color.FromArgb(116, 224, 255) };
    private bool _loading;

    internal OverlayGroupsEditor(Dictionary<string, GiftOverlayOptions> profiles, IReadOnlyList<GiftOverlayItem> items)
    {
        // The copy keeps the caller's dictionary untouched and makes every id lookup ignore case.
        _profiles = new Dictionary<string, GiftOverlayOptions>(profiles, StringComparer.OrdinalIgnoreCase);
        _items = items;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(25, 28, 39);
        ForeColor = Color.White;

        var left = new Panel { Dock = DockStyle.Left, Width = 320, AutoScroll = true, Padding = new Padding(0, 0, 12, 0) };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
        buttons.Controls.AddRange([
            Button(L.T("New group"), AddGroup),
            Button(L.T("Delete group"), DeleteGroup),
            Button(L.T("Copy Link"), () => CopyRequested?.Invoke(ActiveId))]);
        // Docked controls stack from the back of the z-order, so they are added bottom-up.
        left.Controls.AddRange([
            _boxes,
            new OverlaySliderField(L.T("Background opacity"), _opacity) { Dock = DockStyle.Top },
            new OverlaySliderField(L.T("Spacing"), _gap) { Dock = DockStyle.Top },
            new OverlaySliderField(L.T("Icon size"), _icon) { Dock = DockStyle.Top },
            new OverlaySliderField(L.T("Font size"), _font) { Dock = DockStyle.Top },
            new OverlaySliderField(L.T("Rows"), _rows) { Dock = DockStyle.Top },
            _title,
            new Label { Dock = DockStyle.Top, Height = 22, Text = L.T("Group name") },
            buttons,
            _groups]);
        _gifts.Columns.Add(L.T("Gift"), 220);
        _gifts.Columns.Add(L.T("Effect"), 260);
        PreviewHost = new Panel { Dock = DockStyle.Fill };
        // PreviewHost is first in z-order, so it docks last and fills the space that the gift
        // list, status line and left column leave.
        Controls.AddRange([PreviewHost, _gifts, _status, left]);

        _groups.SelectedIndexChanged += (_, _) =>
        {
            // Index changes made by RefreshGroups arrive while _loading is set and are ignored
            // here.
            if (_loading || _groups.SelectedItem is not Group group) return;
            ActiveId = group.Id;
            LoadActive();
            SelectionChanged?.Invoke();
        };
        // The title is stored trimmed; for "all" the box is disabled, so this handler only fires
        // for named groups.
        _title.TextChanged += (_, _) => Change(o => o with { Title = _title.Text.Trim() });
        // Each of the five handlers writes all five values from the controls, not just the one
        // that changed.
        foreach (var number in new[] { _rows, _font, _icon, _gap, _opacity })
            number.ValueChanged += (_, _) => Change(o => o with
            {
                Rows = (int)_rows.Value, FontSize = (int)_font.Value, IconSize = (int)_icon.Value,
                Gap = (int)_gap.Value, BackgroundOpacity = (int)_opacity.Value
            });
        _boxes.CheckedChanged += (_, _) => Change(o => o with { ShowBoxes = _boxes.Checked });
        _gifts.ItemChecked += (_, _) =>
        {
            if (_gifts.InitializingHandle) return;
            // The checked rows' ids are collected in list order.
            var ids = _gifts.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (string)i.Tag).ToArray();
            // "All gifts" with every gift checked keeps no list, so gifts added later show too.
            Change(o => o with { ItemIds = ActiveId == AllId && ids.Length == _items.Count ? null : ids });
        };
        SetCatalog(items);
    }

    public string GameSlug { get; init; } = "";
    public Func<GiftOverlayItem, Task<Image>>? GiftImageLoader
    {
        get => _gifts.GiftImageLoader;
        init => _gifts.GiftImageLoader = value;
    }
    public event Action<string>? CopyRequested;
    public event Action? Edited;
    public event Action? SelectionChanged;
    public string ActiveId { get; private set; } = AllId;
    /// <summary>
    /// An id with no stored profile reads as GiftOverlayOptions.Default.
    /// </summary>
    public GiftOverlayOptions Options => _profiles.GetValueOrDefault(ActiveId, GiftOverlayOptions.Default);
    public Dictionary<string, GiftOverlayOptions> Profiles => _profiles;
    public Panel PreviewHost { get; }

    public void SelectGroup(string id)
    {
        // The match ignores case, and an unknown id leaves the selection as it is. Setting
        // SelectedIndex raises the selection handler, which loads the group and raises
        // SelectionChanged.
        var index = Groups().FindIndex(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _groups.SelectedIndex = index;
    }

    /// <summary>
    /// The message falls back to the raw id when no listed group has exactly that id.
    /// </summary>
    public void ShowCopied(string id) =>
        _status.Text = L.F("Overlay link copied: {0}", Groups().FirstOrDefault(g => g.Id == id)?.ToString() ?? id);

    /// <summary>
    /// New catalogue items; the game's default groups are seeded once there are items to put in
    /// them (OverlayGroupDefaults.Seed does nothing once a game was seeded).
    /// </summary>
    public void SetCatalog(IReadOnlyList<GiftOverlayItem> items)
    {
        _items = items;
        // Seed receives the current profiles and returns the set to keep. Clearing and refilling
        // keeps the same dictionary, so Profiles still exposes it and keeps its case-insensitive
        // comparer.
        var seeded = OverlayGroupDefaults.Seed(GameSlug, _profiles, items);
        _profiles.Clear();
        foreach (var pair in seeded) _profiles[pair.Key] = pair.Value;
        RefreshGroups();
        _gifts.SetArtwork(items);
        LoadActive();
    }

    /// <summary>A layout dragged in the preview: kept for the group, without reloading the preview.</summary>
    public void PreviewDraggedLayout(string groupId, GiftOverlayLayout layout) => SetLayout(groupId, layout);

    public void ApplyDraggedLayout(string groupId, GiftOverlayLayout layout)
    {
        if (SetLayout(groupId, layout)) Edited?.Invoke();
    }

    private bool SetLayout(string groupId, GiftOverlayLayout layout)
    {
        // A layout for an id that is not listed is dropped and the call reports false.
        if (Groups().All(g => !string.Equals(g.Id, groupId, StringComparison.OrdinalIgnoreCase))) return false;
        // Only Layout changes, normalised first; the group's other options are kept.
        _profiles[groupId] = _profiles.GetValueOrDefault(groupId, GiftOverlayOptions.Default) with { Layout = layout.Normalize() };
        return true;
    }

    private void AddGroup()
    {
        // Groups() counts "All gifts" too, so Count − 1 is the number of named groups, and adding
        // is refused once that number reaches MaxNamedGroups.
        if (Groups().Count > OverlayGroupLimits.MaxNamedGroups)
        {
            _status.Text = L.T(OverlayGroupLimits.GroupError);
            return;
        }
        // This finds the lowest free number: with display_group1 and display_group3 present, the
        // new id is display_group2. The lookup ignores case.
        var number = 1;
        while (_profiles.ContainsKey("display_group" + number)) number++;
        var id = "display_group" + number;
        // The new group starts with an empty list, not null, so no gift is checked and it shows
        // nothing until gifts are picked.
        _profiles[id] = GiftOverlayOptions.Default with { Title = L.F("Group {0}", number), ItemIds = [], Arrangement = "row" };
        RefreshGroups();
        // RefreshGroups reselected the previous group under _loading; this selection raises the
        // handler, which makes the new group active and loads it.
        SelectGroup(id);
        Edited?.Invoke();
    }

    private void DeleteGroup()
    {
        // The "all" group is never removed, and an id missing from the dictionary changes nothing.
        if (ActiveId == AllId || !_profiles.Remove(ActiveId)) return;
        RefreshGroups();
        SelectGroup(AllId);
        Edited?.Invoke();
    }

    private void Change(Func<GiftOverlayOptions, GiftOverlayOptions> edit)
    {
        // Control changes made by LoadActive are not stored as edits.
        if (_loading) return;
        _profiles[ActiveId] = edit(Options);
        // The list is rebuilt so a renamed group shows its new title; the "All gifts" label never
        // changes.
        if (ActiveId != AllId) RefreshGroups();
        Edited?.Invoke();
    }

    /// <summary>
    /// A blank title falls back to the key without its prefix, so "display_group2" is listed as
    /// "group2".
    /// </summary>
    private List<Group> Groups() =>
        [new Group(AllId, L.T("All gifts")), .. _profiles
            .Where(p => p.Key.StartsWith("display_", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => new Group(p.Key, string.IsNullOrWhiteSpace(p.Value.Title) ? p.Key["display_".Length..] : p.Value.Title!))];

    private void RefreshGroups()
    {
        // _loading stays set while SelectedIndex is assigned below, so the handler does not reload
        // the group or raise SelectionChanged.
        _loading = true;
        _groups.BeginUpdate();
        _groups.Items.Clear();
        var groups = Groups();
        _groups.Items.AddRange(groups.ToArray<object>());
        // When the active id is no longer listed, index 0, "All gifts", is selected.
        _groups.SelectedIndex = Math.Max(0, groups.FindIndex(g => string.Equals(g.Id, ActiveId, StringComparison.OrdinalIgnoreCase)));
        _groups.EndUpdate();
        _loading = false;
    }

    private void LoadActive()
    {
        _loading = true;
        var options = Options;
        _title.Text = options.Title ?? "";
        _title.Enabled = ActiveId != AllId;
        _rows.Value = Math.Clamp(options.Rows, 1, 12);
        _font.Value = Math.Clamp(options.FontSize, 12, 42);
        _icon.Value = Math.Clamp(options.IconSize, 18, 80);
        _gap.Value = Math.Clamp(options.Gap, 0, 28);
        _opacity.Value = Math.Clamp(options.BackgroundOpacity, 0, 95);
        _boxes.Checked = options.ShowBoxes;
        _gifts.BeginUpdate();
        _gifts.Items.Clear();
        // Items that repeat an id are listed once.
        foreach (var item in _items.DistinctBy(i => i.Id))
        {
            // A null ItemIds means every gift is shown, so each row starts checked.
            var row = new ListViewItem(item.GiftName) { Tag = item.Id, Checked = options.ItemIds?.Contains(item.Id) ?? true };
            row.SubItems.Add(item.EffectLabel);
            _gifts.Items.Add(row);
        }
        _gifts.EndUpdate();
        _loading = false;
    }

    private static NumericUpDown Number(int min, int max) => new() { Minimum = min, Maximum = max };

    private static Button Button(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// ToString returns Name because the ListBox displays each item's ToString.
    /// </summary>
    private sealed record Group(string Id, string Name)
    {
        public override string ToString() => Name;
    }
}

/*
 * Presents a modal WPF dialog that gathers every option for a one-click documentation run on a
 * Revit document and returns them as a SetupChoices object. The constructor builds all controls
 * and fills the title block, site plan, floor plan, section and foundation type lists from the
 * document and the preflight results. It then restores saved preferences. Checkbox and combo box
 * changes route to OnToggleChanged, which rebuilds the plain-text summary in the footer. Create
 * reads the controls into a new SetupChoices, saves them as preferences and closes with
 * DialogResult true; TryShow hands the choices back only after that path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace RevitAIPlugin.UI
{
    /// <summary>
    /// Professional one-click setup window.
    /// Returns DialogResult with all user choices captured.
    /// </summary>
    public sealed class GalroLiaOneClickSetupWindow : Window
    {
        /// <summary>
        /// Set true only by OnCreate, after validation and saving; OnCancel sets it false. TryShow
        /// requires both this and a true DialogResult before returning choices.
        /// </summary>
        public bool Confirmed { get; private set; }
        /// <summary>
        /// Holds a default instance from the constructor. OnCreate replaces it on every click, so a
        /// click rejected by the title block check leaves a partly filled object here, which
        /// TryShow does not return because Confirmed stays false.
        /// </summary>
        public GalroLiaOneClickContext.SetupChoices Choices { get; private set; }
        /// <summary>
        /// May be null; LoadTitleBlockTypes and LoadFoundationTypes then leave their combo boxes
        /// empty.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Foundation type ids in the same order as the items of _cboFoundationType, so the combo's
        /// SelectedIndex indexes straight into this list.
        /// </summary>
        private readonly List<ElementId> _typeIds = new List<ElementId>();
        /// <summary>
        /// One entry per floor-plan checkbox shown, pairing the preflight row with its checkbox;
        /// site-plan rows are never added.
        /// </summary>
        private readonly List<FloorRow> _floorRows = new List<FloorRow>();
        /// <summary>
        /// One entry per architectural section checkbox; non-architectural candidates are only
        /// counted, in _presentationSectionsExcluded.
        /// </summary>
        private readonly List<SectionRow> _sectionRows = new List<SectionRow>();
        /// <summary>
        /// Title block types in the same order as the items of _cboTitleBlock; OnCreate maps the
        /// selected index back to a type through this list.
        /// </summary>
        private readonly List<FamilySymbol> _titleBlockTypes = new List<FamilySymbol>();
        /// <summary>
        /// Site plan views in discovery order, matching the items of _cboSitePlanInSet when that
        /// combo exists.
        /// </summary>
        private readonly List<ViewPlan> _sitePlans = new List<ViewPlan>();
        /// <summary>
        /// Preflight rows as passed in, or an empty list when null, so the build methods can
        /// iterate without null checks.
        /// </summary>
        private readonly List<GalroLiaOneClickPreflight.FloorPlanEligibility> _allFloorRows;
        /// <summary>
        /// Same null handling as _allFloorRows; BuildSectionCheckboxes filters these by
        /// IsArchitectural.
        /// </summary>
        private readonly List<GalroLiaOneClickPreflight.SectionCandidate> _allSectionRows;

        // Sheet Style
        private ComboBox _cboSheetStyle;
        /// <summary>
        /// The label and combo for a custom title block are visible only while Sheet Style is on
        /// its second item; see UpdateTitleBlockVisibility.
        /// </summary>
        private TextBlock _lblTitleBlock;
        private ComboBox _cboTitleBlock;
        private TextBox _txtPrefix;
        private TextBox _txtSheetSet;

        // Site plan (optional, default off)
        private StackPanel _sitePanel;
        /// <summary>
        /// Stays null when the document has no site plan, and every reader checks for null before
        /// use.
        /// </summary>
        private CheckBox _chkIncludeSitePlan;
        /// <summary>
        /// Created only when two or more site plans exist; with a single plan its name is shown as
        /// plain text and this stays null.
        /// </summary>
        private ComboBox _cboSitePlanInSet;

        // Floor plan selection
        private StackPanel _floorSelectionPanel;

        // Sections
        private StackPanel _sectionPanel;

        // MODEL toggles
        private CheckBox _chkSiteGround;
        /// <summary>
        /// Item order Existing, Generate, None matches the indices decoded by GetRoofOption.
        /// </summary>
        private ComboBox _cboRoof;
        /// <summary>
        /// Item order Existing, Strip, None matches GetFoundationOption; index 1 also reveals
        /// _customFoundationPanel.
        /// </summary>
        private ComboBox _cboFoundationOption;
        private StackPanel _customFoundationPanel;
        /// <summary>
        /// Filled by LoadFoundationTypes; its items line up index for index with _typeIds.
        /// </summary>
        private ComboBox _cboFoundationType;
        private CheckBox _chkExteriorDimensions, _chkRoomDimensions;
        private CheckBox _chkDoorDocumentation;
        private CheckBox _chkWindowDocumentation;
        private CheckBox _chkCurtainWallDocumentation;
        private CheckBox _chkSectionDetail;
        private CheckBox _chkGroundSlabDetail;
        private CheckBox _chkSpecNotes;
        /// <summary>
        /// Each spec-note combo's item order matches the index table in its GetSpecNote method; for
        /// example, _cboSpecNoteFoundation index 2 becomes Raft.
        /// </summary>
        private ComboBox _cboSpecNoteRoof;
        private ComboBox _cboSpecNoteUpper;
        private ComboBox _cboSpecNoteGround;
        private ComboBox _cboSpecNoteFoundation;
        /// <summary>
        /// Index 0 is Standard and index 1 is Presentation; the summary and OnCreate read only the
        /// index.
        /// </summary>
        private ComboBox _cboElevationStyle;

        // Door/Window marks
        private RadioButton _rbStandardize, _rbPreserve;

        // Info
        private TextBlock _lblInfo;
        /// <summary>
        /// Explanatory line above the section list, set once in BuildSectionCheckboxes.
        /// </summary>
        private TextBlock _lblSectionCount;
        /// <summary>
        /// Running count beside the Select All / Clear All buttons, refreshed by OnToggleChanged.
        /// </summary>
        private TextBlock _lblSectionSelectionCount;
        /// <summary>
        /// Number of section candidates left out because they are not architectural, shown in the
        /// section count text.
        /// </summary>
        private int _presentationSectionsExcluded;

        /// <summary>
        /// The call order matters. BuildUi creates every control the later steps fill or read, and
        /// the list builders need their host panels. LoadSettings then overrides the built-in
        /// defaults with stored preferences. The final OnToggleChanged makes the footer summary
        /// match the end state.
        /// </summary>
        public GalroLiaOneClickSetupWindow(Document doc, List<GalroLiaOneClickPreflight.FloorPlanEligibility> floors,
            List<GalroLiaOneClickPreflight.SectionCandidate> sections)
        {
            _doc = doc;
            _allFloorRows = floors ?? new List<GalroLiaOneClickPreflight.FloorPlanEligibility>();
            _allSectionRows = sections ?? new List<GalroLiaOneClickPreflight.SectionCandidate>();
            // Gives Choices a non-null default before the dialog is ever shown.
            Choices = new GalroLiaOneClickContext.SetupChoices();

            Title = "GALROLIA — PROJECT SETUP";
            Width = 540;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(246, 245, 242));
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;

            BuildUi();
            LoadTitleBlockTypes();
            BuildSitePlanOptions();
            BuildFloorCheckboxes();
            BuildSectionCheckboxes();
            LoadSettings();
            // Null sender and args are fine because OnToggleChanged reads only the controls
            // themselves.
            OnToggleChanged(null, null);
        }

        /// <summary>
        /// Creates a three-row layout: a scrolling options column that takes the spare height, the
        /// summary label sized to its text, and the button bar. Each default selection is set
        /// before the change handler is attached, so building the controls never calls
        /// OnToggleChanged while _lblInfo and _chkSiteGround are still null.
        /// </summary>
        private void BuildUi()
        {
            // Build the entire layout in one pass so every row height is explicit.
            var mainGrid = new Grid();
            // The star row takes all height left after the two Auto rows, so the summary and
            // buttons stay visible and only the options scroll.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = mainGrid;

            // Scrollable inputs
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(16)
            };
            // Every option control goes into this one vertical panel, in display order.
            var panel = new StackPanel();
            scroll.Content = panel;
            Grid.SetRow(scroll, 0);
            mainGrid.Children.Add(scroll);

            // ── SECTION A: DRAWING PACKAGE ──
            panel.Children.Add(MakeSectionHeader("SECTION A — DRAWING PACKAGE"));

            panel.Children.Add(MakeLabel("Sheet Style:"));
            _cboSheetStyle = new ComboBox { Margin = new Thickness(0, 2, 0, 8), MinHeight = 26 };
            _cboSheetStyle.Items.Add("GALROLIA Standard");
            _cboSheetStyle.Items.Add("Custom Title Block");
            // The selection is set before the handler is attached, so it does not fire
            // OnSheetStyleChanged during construction.
            _cboSheetStyle.SelectedIndex = 0;
            _cboSheetStyle.SelectionChanged += OnSheetStyleChanged;
            panel.Children.Add(_cboSheetStyle);

            _lblTitleBlock = MakeLabel("Custom Title Block:");
            panel.Children.Add(_lblTitleBlock);
            // Items are added later by LoadTitleBlockTypes, once this combo exists.
            _cboTitleBlock = new ComboBox { Margin = new Thickness(0, 2, 0, 8), MinHeight = 26 };
            panel.Children.Add(_cboTitleBlock);

            // With Standard selected by default, this collapses the title block label and combo
            // until the user picks Custom.
            UpdateTitleBlockVisibility();

            panel.Children.Add(MakeLabel("Sheet Prefix:"));
            _txtPrefix = new TextBox { Text = "CD", Margin = new Thickness(0, 2, 0, 8), IsReadOnly = true, Background = System.Windows.Media.Brushes.WhiteSmoke };
            panel.Children.Add(_txtPrefix);

            panel.Children.Add(MakeLabel("Sheet numbering:"));
            panel.Children.Add(new TextBlock
            {
                Text = "CD automatic (CD-10-ST / CD-20-FP / CD-30-EL / CD-40-SEC / CD-50-OP / CD-60-CW)",
                Margin = new Thickness(0, 2, 0, 4),
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80))
            });

            panel.Children.Add(MakeLabel("Sheet Set / Project Title (optional):"));
            _txtSheetSet = new TextBox { Margin = new Thickness(0, 2, 0, 12) };
            panel.Children.Add(_txtSheetSet);

            panel.Children.Add(MakeLabel("Include Site Plan:"));
            // Left empty here; BuildSitePlanOptions fills it from the site plans found in the
            // document.
            _sitePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_sitePanel);

            // ── SECTION B: FLOOR PLANS ──
            panel.Children.Add(MakeSectionHeader("SECTION B — FLOOR PLANS"));

            // Each checkbox starts checked in its initializer, before Checked/Unchecked are wired,
            // so no summary refresh runs yet; LoadSettings may change them later.
            _chkExteriorDimensions = new CheckBox { Content = "Exterior Dimensions", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _chkRoomDimensions = new CheckBox { Content = "Room Dimensions", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _chkDoorDocumentation = new CheckBox { Content = "Door Documentation", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _chkWindowDocumentation = new CheckBox { Content = "Window Documentation", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _chkCurtainWallDocumentation = new CheckBox { Content = "Curtain Wall Documentation", IsChecked = true, Margin = new Thickness(0, 2, 0, 8) };
            // Both Checked and Unchecked are wired because each fires only for its own direction
            // of change.
            _chkExteriorDimensions.Checked += OnToggleChanged;
            _chkExteriorDimensions.Unchecked += OnToggleChanged;
            _chkRoomDimensions.Checked += OnToggleChanged;
            _chkRoomDimensions.Unchecked += OnToggleChanged;
            _chkDoorDocumentation.Checked += OnToggleChanged;
            _chkDoorDocumentation.Unchecked += OnToggleChanged;
            _chkWindowDocumentation.Checked += OnToggleChanged;
            _chkWindowDocumentation.Unchecked += OnToggleChanged;
            _chkCurtainWallDocumentation.Checked += OnToggleChanged;
            _chkCurtainWallDocumentation.Unchecked += OnToggleChanged;

            panel.Children.Add(_chkExteriorDimensions);
            panel.Children.Add(_chkRoomDimensions);
            panel.Children.Add(_chkDoorDocumentation);
            panel.Children.Add(_chkWindowDocumentation);
            panel.Children.Add(_chkCurtainWallDocumentation);

            panel.Children.Add(MakeLabel("Floor plans to document:"));
            // Filled by BuildFloorCheckboxes after BuildUi returns.
            _floorSelectionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_floorSelectionPanel);

            // ── SECTION C: SECTIONS ──
            panel.Children.Add(MakeSectionHeader("SECTION C — SECTIONS"));
            _chkSectionDetail = new CheckBox { Content = "Section Detail", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _chkGroundSlabDetail = new CheckBox { Content = "Ground Slab Detail", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _chkSpecNotes = new CheckBox { Content = "Section Notes", IsChecked = true, Margin = new Thickness(0, 2, 0, 6) };
            _chkSectionDetail.Checked += OnToggleChanged;
            _chkSectionDetail.Unchecked += OnToggleChanged;
            _chkGroundSlabDetail.Checked += OnToggleChanged;
            _chkGroundSlabDetail.Unchecked += OnToggleChanged;
            _chkSpecNotes.Checked += OnToggleChanged;
            _chkSpecNotes.Unchecked += OnToggleChanged;
            panel.Children.Add(_chkSectionDetail);
            panel.Children.Add(new TextBlock
            {
                Text = "Roof Detail is controlled under MODEL / Roof below.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 2)
            });
            panel.Children.Add(_chkGroundSlabDetail);
            panel.Children.Add(_chkSpecNotes);

            // The text is set in BuildSectionCheckboxes, depending on how many architectural
            // sections exist.
            _lblSectionCount = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90))
            };
            panel.Children.Add(_lblSectionCount);

            panel.Children.Add(MakeLabel("Sections:"));
            _sectionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_sectionPanel);

            // ── SECTION D: MODEL ──
            panel.Children.Add(MakeSectionHeader("SECTION D — MODEL"));
            _chkSiteGround = new CheckBox { Content = "Site / Ground", IsChecked = true, Margin = new Thickness(0, 0, 0, 8) };
            _chkSiteGround.Checked += OnToggleChanged;
            _chkSiteGround.Unchecked += OnToggleChanged;
            panel.Children.Add(_chkSiteGround);
            panel.Children.Add(MakeLabel("Roof:"));
            _cboRoof = new ComboBox { Margin = new Thickness(0, 2, 0, 8), MinHeight = 26 };
            _cboRoof.Items.Add("Existing");
            _cboRoof.Items.Add("Generate");
            _cboRoof.Items.Add("None");
            // Index 1 is Generate, which is also GetRoofOption's fallback for any index other than
            // 0 or 2.
            _cboRoof.SelectedIndex = 1;
            // OnToggleChanged takes RoutedEventArgs, which SelectionChangedEventArgs derives from,
            // so one method can serve both checkbox and selection events.
            _cboRoof.SelectionChanged += OnToggleChanged;
            panel.Children.Add(_cboRoof);
            panel.Children.Add(new TextBlock
            {
                Text = "Generate creates roof section documentation from the existing model roof. Existing / None skip generation.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The spec-note combos get no change handler; the summary does not show them, and
            // OnCreate reads their indices directly.
            panel.Children.Add(MakeLabel("Section Notes options:"));
            panel.Children.Add(MakeLabel("Roof note:"));
            _cboSpecNoteRoof = new ComboBox { Margin = new Thickness(0, 2, 0, 4), MinHeight = 26 };
            _cboSpecNoteRoof.Items.Add("Gable / Hip timber truss");
            _cboSpecNoteRoof.Items.Add("Mono-pitch timber");
            _cboSpecNoteRoof.Items.Add("None");
            _cboSpecNoteRoof.SelectedIndex = 0;
            panel.Children.Add(_cboSpecNoteRoof);
            panel.Children.Add(MakeLabel("Upper floor note:"));
            _cboSpecNoteUpper = new ComboBox { Margin = new Thickness(0, 2, 0, 4), MinHeight = 26 };
            _cboSpecNoteUpper.Items.Add("Suspended concrete slab");
            _cboSpecNoteUpper.Items.Add("Timber floor");
            _cboSpecNoteUpper.Items.Add("None");
            _cboSpecNoteUpper.SelectedIndex = 0;
            panel.Children.Add(_cboSpecNoteUpper);
            panel.Children.Add(MakeLabel("Ground floor note:"));
            _cboSpecNoteGround = new ComboBox { Margin = new Thickness(0, 2, 0, 4), MinHeight = 26 };
            _cboSpecNoteGround.Items.Add("Ground concrete slab");
            _cboSpecNoteGround.Items.Add("None");
            _cboSpecNoteGround.SelectedIndex = 0;
            panel.Children.Add(_cboSpecNoteGround);
            panel.Children.Add(MakeLabel("Foundation note:"));
            _cboSpecNoteFoundation = new ComboBox { Margin = new Thickness(0, 2, 0, 12), MinHeight = 26 };
            _cboSpecNoteFoundation.Items.Add("Strip foundation");
            _cboSpecNoteFoundation.Items.Add("Pad foundation");
            _cboSpecNoteFoundation.Items.Add("Raft foundation");
            _cboSpecNoteFoundation.Items.Add("None");
            _cboSpecNoteFoundation.SelectedIndex = 0;
            panel.Children.Add(_cboSpecNoteFoundation);
            panel.Children.Add(MakeLabel("Foundation:"));
            _cboFoundationOption = new ComboBox { Margin = new Thickness(0, 2, 0, 4), MinHeight = 26 };
            _cboFoundationOption.Items.Add("Existing");
            _cboFoundationOption.Items.Add("Strip");
            _cboFoundationOption.Items.Add("None");
            // The default Existing keeps _customFoundationPanel collapsed, matching its initial
            // Visibility.
            _cboFoundationOption.SelectedIndex = 0;
            _cboFoundationOption.SelectionChanged += OnFoundationOptionChanged;
            panel.Children.Add(_cboFoundationOption);

            // Shown only while Foundation is Strip; OnFoundationOptionChanged toggles it.
            _customFoundationPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed
            };
            _customFoundationPanel.Children.Add(MakeLabel("Foundation Type:"));
            _cboFoundationType = new ComboBox { Margin = new Thickness(0, 2, 0, 6), MinHeight = 26 };
            _customFoundationPanel.Children.Add(_cboFoundationType);
            _customFoundationPanel.Children.Add(new TextBlock
            {
                Text = "Wall Scope: Automatic eligible base walls (thickness rule > 115 mm, lowest storey).",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110))
            });
            panel.Children.Add(_customFoundationPanel);

            // Runs here because it needs _cboFoundationType, created just above, and it must
            // finish before LoadSettings tries to restore a saved type name.
            LoadFoundationTypes();

            panel.Children.Add(MakeLabel("Elevation Style:"));
            _cboElevationStyle = new ComboBox { Margin = new Thickness(0, 2, 0, 8), MinHeight = 26 };
            _cboElevationStyle.Items.Add("Standard");
            _cboElevationStyle.Items.Add("Presentation");
            _cboElevationStyle.SelectedIndex = 0;
            _cboElevationStyle.SelectionChanged += OnToggleChanged;
            panel.Children.Add(_cboElevationStyle);
            panel.Children.Add(new TextBlock
            {
                Text = "Standard keeps the current elevation appearance. Presentation applies stronger architectural graphic hierarchy on the same elevation geometry.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // ── SECTION E: BRANDING ──
            panel.Children.Add(MakeSectionHeader("SECTION E — BRANDING"));
            panel.Children.Add(new TextBlock
            {
                Text = "GalroLia Branding",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 2)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Included",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 2)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "GalroLia branding is included on generated documentation sheets.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 12)
            });

            // ── DOOR/WINDOW MARKS ──
            panel.Children.Add(MakeSectionHeader("DOOR / WINDOW TYPE MARKS"));
            // Only Checked is wired on the radio buttons. Both share one parent panel and so one
            // group, and checking one unchecks the other, so a single Checked event covers each
            // switch.
            _rbStandardize = new RadioButton { Content = "Standardize GalroLia codes", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _rbPreserve = new RadioButton { Content = "Preserve valid existing codes", Margin = new Thickness(0, 2, 0, 12) };
            _rbStandardize.Checked += OnToggleChanged;
            _rbPreserve.Checked += OnToggleChanged;
            panel.Children.Add(_rbStandardize);
            panel.Children.Add(_rbPreserve);


            // Footer info label
            _lblInfo = new TextBlock
            {
                Margin = new Thickness(16, 8, 16, 8),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromRgb(236, 235, 230)),
                Padding = new Thickness(10),
                TextWrapping = TextWrapping.Wrap
            };
            // Row 1 has Auto height, so the label grows with its wrapped text.
            Grid.SetRow(_lblInfo, 1);
            mainGrid.Children.Add(_lblInfo);

            // Buttons
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(16, 0, 16, 16) };
            var btnCancel = new Button { Content = "CANCEL", Width = 100, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
            btnCancel.Click += OnCancel;
            var btnCreate = new Button
            {
                Content = "CREATE DOCUMENTATION",
                Width = 180,
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(40, 55, 70)),
                Foreground = System.Windows.Media.Brushes.White
            };
            // Create and Cancel are the only handlers in this class that set DialogResult.
            btnCreate.Click += OnCreate;
            btnPanel.Children.Add(btnCancel);
            btnPanel.Children.Add(btnCreate);
            Grid.SetRow(btnPanel, 2);
            mainGrid.Children.Add(btnPanel);
        }

        /// <summary>
        /// Shared style for the bold section headings in the options column.
        /// </summary>
        private static TextBlock MakeSectionHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 6),
                Foreground = new SolidColorBrush(Color.FromRgb(35, 50, 65))
            };
        }

        /// <summary>
        /// Plain label with a small bottom gap, placed above each input.
        /// </summary>
        private static TextBlock MakeLabel(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 2) };
        }

        /// <summary>
        /// Shows or hides the custom title block controls, then refreshes the summary, whose Sheets
        /// line depends on the style.
        /// </summary>
        private void OnSheetStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTitleBlockVisibility();
            OnToggleChanged(sender, e);
        }

        /// <summary>
        /// Shows and enables the title block label and combo only when Sheet Style is at index 1
        /// (Custom). The null checks let it run from BuildUi, LoadTitleBlockTypes and LoadSettings.
        /// </summary>
        private void UpdateTitleBlockVisibility()
        {
            bool custom = _cboSheetStyle != null && _cboSheetStyle.SelectedIndex == 1;
            if (_lblTitleBlock != null)
                _lblTitleBlock.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (_cboTitleBlock != null)
            {
                _cboTitleBlock.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
                _cboTitleBlock.IsEnabled = custom;
            }
        }

        /// <summary>
        /// Fills _titleBlockTypes and the combo from the document's title block types in the same
        /// order, so a combo index maps to its type. With no document both stay empty, and a later
        /// Custom create attempt then shows the warning in OnCreate.
        /// </summary>
        private void LoadTitleBlockTypes()
        {
            _titleBlockTypes.Clear();
            _cboTitleBlock.Items.Clear();
            if (_doc == null)
            {
                return;
            }

            // Branded GalroLia standard title blocks sort first (key 1 before 0). The rest
            // follow by display label, ignoring case. As a result, index 0, the default pick, is a
            // branded block whenever one exists.
            List<FamilySymbol> types = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(fs => fs != null)
                .OrderByDescending(fs => GalroLiaStandardSheetService.IsGalroLiaStandardBrandedTitleBlock(fs) ? 1 : 0)
                .ThenBy(fs => ArchitecturalSheetEngine.FormatTitleBlockLabel(fs), StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var fs in types)
            {
                _titleBlockTypes.Add(fs);
                _cboTitleBlock.Items.Add(ArchitecturalSheetEngine.FormatTitleBlockLabel(fs));
            }

            // Selects the first entry, which the sort makes a branded block when one exists; an
            // empty list leaves SelectedIndex at -1.
            if (_cboTitleBlock.Items.Count >= 1)
                _cboTitleBlock.SelectedIndex = 0;

            // Wired after the default pick, so filling the list does not trigger a refresh; later
            // changes by the user or LoadSettings update the Sheets line.
            _cboTitleBlock.SelectionChanged += OnToggleChanged;
            UpdateTitleBlockVisibility();
        }

        /// <summary>
        /// Shows one of three layouts depending on how many site plans DiscoverSitePlans returns.
        /// No plans gives a message, one plan shows its name, and two or more give a disabled combo
        /// that is enabled only while the include box is checked.
        /// </summary>
        private void BuildSitePlanOptions()
        {
            _sitePanel.Children.Clear();
            _sitePlans.Clear();

            List<ViewPlan> discovered = GalroLiaOneClickPreflight.DiscoverSitePlans(_doc);
            for (int i = 0; i < discovered.Count; i++)
            {
                _sitePlans.Add(discovered[i]);
            }

            // Reset before branching, so fewer than two plans always leaves no combo.
            _cboSitePlanInSet = null;
            if (_sitePlans.Count == 0)
            {
                _sitePanel.Children.Add(new TextBlock
                {
                    Text = "No Site plan view found in this project.",
                    Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                    TextWrapping = TextWrapping.Wrap
                });
                // A null checkbox tells OnToggleChanged, OnCreate, SaveSettings and LoadSettings
                // that there is no site plan to include.
                _chkIncludeSitePlan = null;
                return;
            }

            // Starts unchecked, before its handlers are wired; LoadSettings may check it from
            // stored preferences.
            _chkIncludeSitePlan = new CheckBox { Content = "Include Site plan in drawing package", IsChecked = false, Margin = new Thickness(0, 2, 0, 4) };
            _chkIncludeSitePlan.Checked += OnToggleChanged;
            _chkIncludeSitePlan.Unchecked += OnToggleChanged;
            _sitePanel.Children.Add(_chkIncludeSitePlan);
            _sitePanel.Children.Add(new TextBlock
            {
                Text = "SITE PLAN",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 2)
            });

            if (_sitePlans.Count == 1)
            {
                // A null view name is shown as Site.
                _sitePanel.Children.Add(new TextBlock
                {
                    Text = _sitePlans[0].Name ?? "Site",
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
            else
            {
                // Disabled until the include box is checked; OnSitePlanToggled and
                // OnSitePlanUntoggled keep IsEnabled in step with the box.
                _cboSitePlanInSet = new ComboBox { Margin = new Thickness(0, 0, 0, 4), IsEnabled = false };
                for (int i = 0; i < _sitePlans.Count; i++)
                {
                    // Null names become numbered labels; for example, the third plan, if unnamed,
                    // shows as Site 3.
                    _cboSitePlanInSet.Items.Add(_sitePlans[i].Name ?? ("Site " + (i + 1)));
                }
                _cboSitePlanInSet.SelectedIndex = 0;
                _cboSitePlanInSet.SelectionChanged += OnToggleChanged;
                _sitePanel.Children.Add(_cboSitePlanInSet);
                // Added only in the multi-plan case and after OnToggleChanged, so both handlers
                // run on each toggle.
                _chkIncludeSitePlan.Checked += OnSitePlanToggled;
                _chkIncludeSitePlan.Unchecked += OnSitePlanUntoggled;
            }

            _sitePanel.Children.Add(new TextBlock
            {
                Text = "Default off. When checked, the selected Site is plotted AS-IS (no FullStack, tags, or annotations).",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110))
            });
        }

        /// <summary>
        /// Builds one checkbox per non-site floor plan row, keeping the row both in the checkbox
        /// Tag and in _floorRows. Ineligible plans are still listed and can be checked; they only
        /// get a note in their label.
        /// </summary>
        private void BuildFloorCheckboxes()
        {
            _floorSelectionPanel.Children.Clear();
            _floorRows.Clear();

            foreach (var row in _allFloorRows)
            {
                if (row.IsSitePlan)
                {
                    continue;
                }

                // Example: a view named Level 1 Plan on level Level 1 shows as Level 1 Plan (Level
                // 1). When the view and level names match, the level part is left out, and an
                // ineligible row gets the geometry note appended.
                string label = row.ViewName;
                if (!string.IsNullOrEmpty(row.LevelName) && row.LevelName != row.ViewName)
                {
                    label += " (" + row.LevelName + ")";

                }
                if (!row.Eligible)
                {
                    label += " — no documentable building geometry detected";
                }

                // The initial state comes from the preflight's DefaultSelected and is set before
                // the handlers are wired.
                var chk = new CheckBox
                {
                    Content = label,
                    IsChecked = row.DefaultSelected,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = row
                };
                chk.Checked += OnToggleChanged;
                chk.Unchecked += OnToggleChanged;
                _floorSelectionPanel.Children.Add(chk);
                _floorRows.Add(new FloorRow { Data = row, Check = chk });
            }

            // Shown when the input was empty or held only site plans.
            if (_floorRows.Count == 0)
            {
                _floorSelectionPanel.Children.Add(new TextBlock
                {
                    Text = "No floor plans found.",
                    Foreground = System.Windows.Media.Brushes.DarkRed
                });
            }
        }

        /// <summary>
        /// Splits the section candidates into architectural ones, each shown as an unchecked
        /// checkbox, and the rest, which are only counted. The Select All / Clear All bar is added
        /// only when at least one architectural section exists.
        /// </summary>
        private void BuildSectionCheckboxes()
        {
            _sectionPanel.Children.Clear();
            _sectionRows.Clear();
            // Reset so the count reflects only this build's candidates.
            _presentationSectionsExcluded = 0;

            var architectural = new List<GalroLiaOneClickPreflight.SectionCandidate>();
            foreach (var row in _allSectionRows)
            {
                if (row.IsArchitectural)
                    architectural.Add(row);
                else
                    _presentationSectionsExcluded++;
            }

            if (architectural.Count == 0)
            {
                // Example: 2 candidates, neither architectural, give the no-sections text followed
                // by (2 presentation/legend source views excluded) on its own line.
                _lblSectionCount.Text = "No architectural sections found.\nCreate section cuts first, or continue without sections." +
                    (_presentationSectionsExcluded > 0 ? "\n(" + _presentationSectionsExcluded + " presentation/legend source views excluded)" : "");
            }
            else
            {
                // Example: 5 candidates with 3 architectural give the selection prompt followed by
                // (2 presentation/legend views excluded).
                _lblSectionCount.Text = "Select real building sections for GALROLIA Sections." +
                    (_presentationSectionsExcluded > 0 ? " (" + _presentationSectionsExcluded + " presentation/legend views excluded)" : "");
            }

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var btnSelectAll = new Button { Content = "Select All", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0) };
            var btnClearAll = new Button { Content = "Clear All", Padding = new Thickness(8, 2, 8, 2) };
            // Created even when the bar is not added, so OnToggleChanged always has a label to
            // update.
            _lblSectionSelectionCount = new TextBlock
            {
                Text = "Sections selected: 0",
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110))
            };
            btnSelectAll.Click += OnSelectAllSections;
            btnClearAll.Click += OnClearAllSections;
            btnPanel.Children.Add(btnSelectAll);
            btnPanel.Children.Add(btnClearAll);
            btnPanel.Children.Add(_lblSectionSelectionCount);
            if (architectural.Count > 0)
                _sectionPanel.Children.Add(btnPanel);

            foreach (var row in architectural)
            {
                // Sections start unchecked every time; LoadSettings does not restore section
                // picks.
                var chk = new CheckBox
                {
                    Content = row.Name,
                    IsChecked = false,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = row
                };
                chk.Checked += OnToggleChanged;
                chk.Unchecked += OnToggleChanged;
                _sectionPanel.Children.Add(chk);
                _sectionRows.Add(new SectionRow { Data = row, Check = chk });
            }

            // Refreshes the selected count and the summary; BuildUi has already created every
            // control that OnToggleChanged reads.
            OnToggleChanged(null, null);
        }

        /// <summary>
        /// Recounts the checked floor and section rows and rewrites the section count and the whole
        /// footer summary from the current control state. It is the shared handler for the
        /// checkboxes, radio buttons and several combo boxes. It is also called directly with null
        /// arguments, which it never reads.
        /// </summary>
        private void OnToggleChanged(object sender, RoutedEventArgs e)
        {
            int floorSelected = 0;
            for (int i = 0; i < _floorRows.Count; i++)
            {
                // IsChecked is a nullable bool, so comparing to true treats an indeterminate box
                // as not selected.
                if (_floorRows[i].Check.IsChecked == true)
                    floorSelected++;
            }

            int sectionSelected = 0;
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                if (_sectionRows[i].Check.IsChecked == true)
                    sectionSelected++;
            }

            if (_lblSectionSelectionCount != null)
                _lblSectionSelectionCount.Text = "Sections selected: " + sectionSelected;

            // Sheet style / title block
            string sheetStyle = (_cboSheetStyle != null && _cboSheetStyle.SelectedIndex == 1)
                ? "Custom"
                : "Standard";
            // The Standard label is the same fixed text that OnCreate stores as TitleBlockLabel;
            // Custom shows the selected combo text, or (none).
            string titleBlock = sheetStyle == "Standard"
                ? "GALROLIA Standard — 30 x 42 Landscape"
                : (_cboTitleBlock != null && _cboTitleBlock.SelectedItem != null
                    ? _cboTitleBlock.SelectedItem.ToString()
                    : "(none)");

            // The null fallbacks mirror the combos' default indices, so the summary would read
            // Generate and Existing if those controls were missing.
            string roofOption = GetRoofOption(_cboRoof != null ? _cboRoof.SelectedIndex : 1);
            string foundationOption = GetFoundationOption(_cboFoundationOption != null ? _cboFoundationOption.SelectedIndex : 0);
            // _chkSiteGround is read without a null check; every call comes after BuildUi has
            // created it.
            string siteGroundLine = _chkSiteGround.IsChecked == true ? "Yes" : "Skip";
            string sitePlanLine = _chkIncludeSitePlan != null && _chkIncludeSitePlan.IsChecked == true
                ? "Plot as-is"
                : "Skip";

            // The Elevations and Branding lines are fixed text, and every other line reflects a
            // control. Example: two floor plans and one section checked give Floor Plans: 2 and
            // Sections: 1.
            _lblInfo.Text =
                "GALROLIA WILL:\n" +
                "Site: " + sitePlanLine +
                "\nFloor Plans: " + floorSelected +
                "\nExterior Dimensions: " + ((_chkExteriorDimensions != null && _chkExteriorDimensions.IsChecked == true) ? "Yes" : "No") +
                "\nRoom Dimensions: " + ((_chkRoomDimensions != null && _chkRoomDimensions.IsChecked == true) ? "Yes" : "No") +
                "\nSections: " + sectionSelected +
                "\nDoors: " + ((_chkDoorDocumentation != null && _chkDoorDocumentation.IsChecked == true) ? "Yes" : "No") +
                "\nWindows: " + ((_chkWindowDocumentation != null && _chkWindowDocumentation.IsChecked == true) ? "Yes" : "No") +
                "\nCurtain Walls: " + ((_chkCurtainWallDocumentation != null && _chkCurtainWallDocumentation.IsChecked == true) ? "Yes" : "No") +
                "\nElevations: Yes" +
                "\nElevation Style: " + ((_cboElevationStyle != null && _cboElevationStyle.SelectedIndex == 1) ? "Presentation" : "Standard") +
                "\nSite / Ground: " + siteGroundLine +
                "\nRoof: " + roofOption +
                "\nFoundation: " + foundationOption +
                "\nBranding: Included" +
                "\nSheets: " + titleBlock;
        }

        /// <summary>
        /// Shows the foundation type panel only for Strip (index 1), then refreshes the summary's
        /// Foundation line.
        /// </summary>
        private void OnFoundationOptionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_customFoundationPanel != null)
            {
                _customFoundationPanel.Visibility =
                    _cboFoundationOption != null && _cboFoundationOption.SelectedIndex == 1
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }

            // Passes null args because OnToggleChanged ignores them.
            OnToggleChanged(sender, null);
        }

        /// <summary>
        /// Fills _cboFoundationType and _typeIds with the document's wall foundation types, sorted
        /// by name ignoring case, keeping both lists index-aligned. _typeIds is cleared before the
        /// early return, so with no document no ids are held and OnCreate leaves FoundationTypeId
        /// invalid.
        /// </summary>
        private void LoadFoundationTypes()
        {
            _typeIds.Clear();
            if (_cboFoundationType == null || _doc == null)
            {
                return;
            }

            _cboFoundationType.Items.Clear();

            var types = new FilteredElementCollector(_doc).OfClass(typeof(WallFoundationType))
                .Cast<WallFoundationType>()
                .Where(t => t != null)
                .OrderBy(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < types.Count; i++)
            {
                _typeIds.Add(types[i].Id);
                // A type without a name is listed as Type followed by its numeric id value from
                // GalroLiaElementIdCompat.GetValue.
                _cboFoundationType.Items.Add(types[i].Name ?? ("Type " + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(types[i].Id)));
            }

            if (_cboFoundationType.Items.Count > 0)
            {
                // The first type becomes the default, so Strip has a type to use without the user
                // choosing one; LoadSettings may then select a saved name.
                _cboFoundationType.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Maps a Roof combo index to its option text: 0 is Existing, 2 is None, and anything else,
        /// including -1, is Generate.
        /// </summary>
        private static string GetRoofOption(int index)
        {
            if (index == 0) return "Existing";
            if (index == 2) return "None";
            return "Generate";
        }

        /// <summary>
        /// Maps a Foundation combo index: 1 is Strip, 2 is None, and anything else is Existing.
        /// OnCreate checks the result against Strip to decide whether to keep a foundation type.
        /// </summary>
        private static string GetFoundationOption(int index)
        {
            if (index == 1) return "Strip";
            if (index == 2) return "None";
            return "Existing";
        }

        /// <summary>
        /// Maps the roof note index: 1 is Mono, 2 is None, and anything else is GableHip, so an
        /// out-of-range index gets the first item's value.
        /// </summary>
        private static string GetSpecNoteRoof(int index)
        {
            if (index == 1) return "Mono";
            if (index == 2) return "None";
            return "GableHip";
        }

        /// <summary>
        /// Maps the upper floor note index: 1 is Timber, 2 is None, and anything else is Suspended.
        /// </summary>
        private static string GetSpecNoteUpper(int index)
        {
            if (index == 1) return "Timber";
            if (index == 2) return "None";
            return "Suspended";
        }

        /// <summary>
        /// The ground note has two items: 1 is None, and anything else is Concrete.
        /// </summary>
        private static string GetSpecNoteGround(int index)
        {
            if (index == 1) return "None";
            return "Concrete";
        }

        /// <summary>
        /// Foundation note: 1 is Pad, 2 is Raft, 3 is None, and anything else is Strip, matching
        /// the combo's four items in order.
        /// </summary>
        private static string GetSpecNoteFoundation(int index)
        {
            if (index == 1) return "Pad";
            if (index == 2) return "Raft";
            if (index == 3) return "None";
            return "Strip";
        }

        /// <summary>
        /// Validates the title block choice, then reads every control into a new SetupChoices,
        /// saves preferences and closes with DialogResult true. If Custom is chosen without a valid
        /// title block, it warns and returns, leaving the dialog open and Confirmed unchanged.
        /// </summary>
        private void OnCreate(object sender, RoutedEventArgs e)
        {
            // A fresh object on each click keeps a retry after the warning from adding floor plan
            // or section ids a second time.
            Choices = new GalroLiaOneClickContext.SetupChoices();

            // Sheet style
            bool useStandard = _cboSheetStyle == null || _cboSheetStyle.SelectedIndex != 1;
            Choices.SheetStyle = useStandard ? "Standard" : "Custom";
            if (useStandard)
            {
                // Standard sheets carry no title block id; the invalid id marks that case.
                Choices.SelectedTitleBlockTypeId = ElementId.InvalidElementId;
                Choices.TitleBlockLabel = "GALROLIA Standard — 30 x 42 Landscape";
            }
            else if (_cboTitleBlock.SelectedIndex >= 0 && _cboTitleBlock.SelectedIndex < _titleBlockTypes.Count)
            {
                // _titleBlockTypes is index-aligned with the combo, so the range check above keeps
                // this lookup in bounds.
                var tb = _titleBlockTypes[_cboTitleBlock.SelectedIndex];
                Choices.SelectedTitleBlockTypeId = tb.Id;
                Choices.TitleBlockLabel = ArchitecturalSheetEngine.FormatTitleBlockLabel(tb);
            }
            else
            {
                Choices.SelectedTitleBlockTypeId = ElementId.InvalidElementId;
                Choices.TitleBlockLabel = "";
                // Reached when Custom is chosen but the combo has no valid selection, for example
                // when the document had no title block types.
                MessageBox.Show(this,
                    "Select a custom title block, or switch Sheet Style to GALROLIA Standard.",
                    "GALROLIA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Floor plans
            for (int i = 0; i < _floorRows.Count; i++)
            {
                // Checked rows without a plan view are skipped, and site-plan rows are excluded
                // here as well, although BuildFloorCheckboxes never lists them.
                if (_floorRows[i].Check.IsChecked == true && _floorRows[i].Data.Plan != null
                    && !_floorRows[i].Data.IsSitePlan)
                {
                    Choices.SelectedFloorPlanIds.Add(_floorRows[i].Data.Plan.Id);
                }
            }

            // Site plan — include checkbox + (if multiple) dropdown selection
            Choices.IncludeSitePlan = _chkIncludeSitePlan != null && _chkIncludeSitePlan.IsChecked == true;
            // Stays invalid unless the include box exists and is checked.
            Choices.SelectedSitePlanId = ElementId.InvalidElementId;
            if (Choices.IncludeSitePlan && _sitePlans.Count > 0)
            {
                // With a single plan there is no combo, so index 0 picks that plan; an
                // out-of-range combo index also falls back to the first plan.
                int selIdx = 0;
                if (_cboSitePlanInSet != null && _cboSitePlanInSet.SelectedIndex >= 0
                    && _cboSitePlanInSet.SelectedIndex < _sitePlans.Count)
                {
                    selIdx = _cboSitePlanInSet.SelectedIndex;
                }
                Choices.SelectedSitePlanId = _sitePlans[selIdx].Id;
            }

            // Sections
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                // Only checked rows that carry a section view contribute ids.
                if (_sectionRows[i].Check.IsChecked == true && _sectionRows[i].Data.Section != null)
                {
                    Choices.SelectedSectionIds.Add(_sectionRows[i].Data.Section.Id);
                }
            }

            // MODEL toggles
            Choices.EnsureSiteGround = _chkSiteGround.IsChecked == true;
            Choices.RoofOption = GetRoofOption(_cboRoof != null ? _cboRoof.SelectedIndex : 1);
            Choices.SpecNotesEnabled = _chkSpecNotes != null && _chkSpecNotes.IsChecked == true;
            Choices.SpecNoteRoof = GetSpecNoteRoof(_cboSpecNoteRoof != null ? _cboSpecNoteRoof.SelectedIndex : 0);
            Choices.SpecNoteUpper = GetSpecNoteUpper(_cboSpecNoteUpper != null ? _cboSpecNoteUpper.SelectedIndex : 0);
            Choices.SpecNoteGround = GetSpecNoteGround(_cboSpecNoteGround != null ? _cboSpecNoteGround.SelectedIndex : 0);
            Choices.SpecNoteFoundation = GetSpecNoteFoundation(_cboSpecNoteFoundation != null ? _cboSpecNoteFoundation.SelectedIndex : 0);
            Choices.FoundationOption = GetFoundationOption(_cboFoundationOption.SelectedIndex);
            Choices.FoundationTypeId = ElementId.InvalidElementId;
            // The depth is always 800 mm; no control in this window sets it.
            Choices.FoundationDepthBelowSiteMm = 800;

            // A foundation type is kept only for Strip with a selection inside _typeIds; Existing
            // and None leave it invalid even when a type is selected in the hidden combo.
            if (Choices.FoundationOption == "Strip" &&
                _cboFoundationType != null &&
                _cboFoundationType.SelectedIndex >= 0 &&
                _cboFoundationType.SelectedIndex < _typeIds.Count)
            {
                Choices.FoundationTypeId = _typeIds[_cboFoundationType.SelectedIndex];
            }

            // Door/window marks
            Choices.DoorWindowCodeMode = _rbPreserve.IsChecked == true ? 2 : 1;

            // DIMENSIONS
            Choices.ExteriorDimensionsEnabled = _chkExteriorDimensions == null || _chkExteriorDimensions.IsChecked == true;
            // A missing checkbox counts as enabled for these flags, unlike SpecNotesEnabled above,
            // which needs an existing checked box.
            Choices.RoomDimensionsEnabled = _chkRoomDimensions == null || _chkRoomDimensions.IsChecked == true;
            Choices.DoorDocumentationEnabled = _chkDoorDocumentation == null || _chkDoorDocumentation.IsChecked == true;
            Choices.WindowDocumentationEnabled = _chkWindowDocumentation == null || _chkWindowDocumentation.IsChecked == true;
            Choices.CurtainWallDocumentationEnabled = _chkCurtainWallDocumentation == null || _chkCurtainWallDocumentation.IsChecked == true;

            // SECTIONS
            Choices.SectionDetailEnabled       = _chkSectionDetail       == null || _chkSectionDetail.IsChecked       == true;
            Choices.GroundSlabDetailEnabled    = _chkGroundSlabDetail    == null || _chkGroundSlabDetail.IsChecked    == true;
            // Index 1 gives Presentation; any other index gives Standard.
            Choices.ElevationStyle = (_cboElevationStyle != null && _cboElevationStyle.SelectedIndex == 1)
                ? "Presentation"
                : "Standard";

            // Preferences are saved before closing, so the next time the dialog opens it restores
            // these choices.
            SaveSettings(Choices);
            Confirmed = true;
            // Setting DialogResult on a modal window ends ShowDialog with that value; TryShow
            // reads it together with Confirmed.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Copies the choices into a Preferences record and stores it through
        /// GalroLiaOneClickSettingsStore. The title block, site view and foundation type are kept
        /// by display text, not element id, and LoadSettings restores them by matching that text.
        /// </summary>
        private void SaveSettings(GalroLiaOneClickContext.SetupChoices choices)
        {
            var prefs = new GalroLiaOneClickSettingsStore.Preferences();
            prefs.TitleBlockLabel = choices.TitleBlockLabel ?? "";
            prefs.SheetStyle = choices.SheetStyle ?? "Standard";
            prefs.IncludeSitePlan = choices.IncludeSitePlan;
            // With several plans the combo's text is saved, and with exactly one plan that plan's
            // name; otherwise SiteViewName keeps whatever the new Preferences object holds.
            if (choices.IncludeSitePlan && _cboSitePlanInSet != null && _cboSitePlanInSet.SelectedItem != null)
            {
                prefs.SiteViewName = _cboSitePlanInSet.SelectedItem.ToString();
            }
            else if (choices.IncludeSitePlan && _sitePlans.Count == 1)
            {
                prefs.SiteViewName = _sitePlans[0].Name ?? "";
            }
            prefs.ExteriorDimensions = choices.ExteriorDimensionsEnabled;
            prefs.RoomDimensions = choices.RoomDimensionsEnabled;
            prefs.DoorDocumentation = choices.DoorDocumentationEnabled;
            prefs.WindowDocumentation = choices.WindowDocumentationEnabled;
            prefs.CurtainWallDocumentation = choices.CurtainWallDocumentationEnabled;
            prefs.SectionDetail = choices.SectionDetailEnabled;
            prefs.GroundSlabDetail = choices.GroundSlabDetailEnabled;
            prefs.SpecNotes = choices.SpecNotesEnabled;
            // These null fallbacks match the defaults used when the dialog is built.
            prefs.RoofOption = choices.RoofOption ?? "Generate";
            prefs.FoundationOption = choices.FoundationOption ?? "Existing";
            // The foundation type name is saved whatever the Foundation option, so it can be
            // restored if Strip is chosen later.
            if (_cboFoundationType != null && _cboFoundationType.SelectedItem != null)
            {
                prefs.FoundationTypeName = _cboFoundationType.SelectedItem.ToString();
            }
            prefs.SiteGround = choices.EnsureSiteGround;
            prefs.ElevationStyle = choices.ElevationStyle ?? "Standard";

            GalroLiaOneClickSettingsStore.Save(prefs);
        }

        /// <summary>
        /// Reads stored preferences and applies them over the built-in defaults. Named items are
        /// matched to combo text ignoring case, and with no match the current selection stays.
        /// Setting IsChecked or SelectedIndex here raises the same events as user input, so the
        /// summary, site combo enablement and foundation panel follow along.
        /// </summary>
        private void LoadSettings()
        {
            var prefs = GalroLiaOneClickSettingsStore.Load();

            if (_cboSheetStyle != null)
            {
                // IsCustomStyle decides from the stored text; any value it rejects selects
                // GALROLIA Standard.
                _cboSheetStyle.SelectedIndex =
                    GalroLiaSheetStyleSelection.IsCustomStyle(prefs.SheetStyle) ? 1 : 0;
                // Called directly because SelectionChanged does not fire when the stored style
                // leaves the index unchanged.
                UpdateTitleBlockVisibility();
            }
            if (!string.IsNullOrEmpty(prefs.TitleBlockLabel) && _cboTitleBlock != null)
            {
                for (int i = 0; i < _cboTitleBlock.Items.Count; i++)
                {
                    if (string.Equals(_cboTitleBlock.Items[i].ToString(), prefs.TitleBlockLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        _cboTitleBlock.SelectedIndex = i;
                        break;
                    }
                }
            }

            // When there are several plans, checking here fires OnSitePlanToggled, which enables
            // the site combo before its saved name is selected below.
            if (_chkIncludeSitePlan != null) _chkIncludeSitePlan.IsChecked = prefs.IncludeSitePlan;
            if (_cboSitePlanInSet != null && !string.IsNullOrEmpty(prefs.SiteViewName))
            {
                for (int i = 0; i < _cboSitePlanInSet.Items.Count; i++)
                {
                    if (string.Equals(_cboSitePlanInSet.Items[i].ToString(), prefs.SiteViewName, StringComparison.OrdinalIgnoreCase))
                    {
                        _cboSitePlanInSet.SelectedIndex = i;
                        break;
                    }
                }
            }

            if (_chkExteriorDimensions != null) _chkExteriorDimensions.IsChecked = prefs.ExteriorDimensions;
            if (_chkRoomDimensions != null) _chkRoomDimensions.IsChecked = prefs.RoomDimensions;
            if (_chkDoorDocumentation != null) _chkDoorDocumentation.IsChecked = prefs.DoorDocumentation;
            if (_chkWindowDocumentation != null) _chkWindowDocumentation.IsChecked = prefs.WindowDocumentation;
            if (_chkCurtainWallDocumentation != null) _chkCurtainWallDocumentation.IsChecked = prefs.CurtainWallDocumentation;
            if (_chkSectionDetail != null) _chkSectionDetail.IsChecked = prefs.SectionDetail;
            if (_chkGroundSlabDetail != null) _chkGroundSlabDetail.IsChecked = prefs.GroundSlabDetail;
            if (_chkSpecNotes != null) _chkSpecNotes.IsChecked = prefs.SpecNotes;
            if (_chkSiteGround != null) _chkSiteGround.IsChecked = prefs.SiteGround;
            if (_cboElevationStyle != null)
                _cboElevationStyle.SelectedIndex = string.Equals(prefs.ElevationStyle, "Presentation", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            if (_cboRoof != null)
            {
                // A stored Skip is read as Existing, the same as Existing itself; any unknown or
                // empty value selects Generate.
                if (string.Equals(prefs.RoofOption, "Existing", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(prefs.RoofOption, "Skip", StringComparison.OrdinalIgnoreCase))
                    _cboRoof.SelectedIndex = 0;
                else if (string.Equals(prefs.RoofOption, "None", StringComparison.OrdinalIgnoreCase))
                    _cboRoof.SelectedIndex = 2;
                else
                    _cboRoof.SelectedIndex = 1;
            }

            if (_cboFoundationOption != null)
            {
                // Unknown or empty values fall back to Existing.
                if (string.Equals(prefs.FoundationOption, "Strip", StringComparison.OrdinalIgnoreCase))
                    _cboFoundationOption.SelectedIndex = 1;
                else if (string.Equals(prefs.FoundationOption, "None", StringComparison.OrdinalIgnoreCase))
                    _cboFoundationOption.SelectedIndex = 2;
                else
                    _cboFoundationOption.SelectedIndex = 0;
            }

            // Restores the type by name even when Foundation is not Strip; the type panel then
            // stays hidden.
            if (_cboFoundationType != null && !string.IsNullOrEmpty(prefs.FoundationTypeName))
            {
                for (int i = 0; i < _cboFoundationType.Items.Count; i++)
                {
                    if (string.Equals(_cboFoundationType.Items[i].ToString(), prefs.FoundationTypeName, StringComparison.OrdinalIgnoreCase))
                    {
                        _cboFoundationType.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

/// <summary>
/// Creates the dialog, shows it modally and hands back the choices only when it closed through
/// Create. Cancel, closing from the title bar, or any close without Confirmed returns false with
/// choices null.
/// </summary>
public static bool TryShow(Document doc, List<GalroLiaOneClickPreflight.FloorPlanEligibility> floors,
        List<GalroLiaOneClickPreflight.SectionCandidate> sections, out GalroLiaOneClickContext.SetupChoices choices)
    {
        choices = null;
        var win = new GalroLiaOneClickSetupWindow(doc, floors, sections);
        bool? result = win.ShowDialog();
        // Both checks are needed: ShowDialog returns true only when DialogResult was set true, and
        // Confirmed is set only on the Create path.
        if (result != true || !win.Confirmed)
        {
            return false;
        }
        choices = win.Choices;
        return true;
    }
        /// <summary>
        /// Setting DialogResult false ends ShowDialog, so TryShow returns false and the saved
        /// preferences are left unchanged.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Wired only when there are two or more site plans; enables the site combo while the
        /// include box is checked.
        /// </summary>
        private void OnSitePlanToggled(object sender, RoutedEventArgs e)
        {
            if (_cboSitePlanInSet != null) _cboSitePlanInSet.IsEnabled = true;
        }

        /// <summary>
        /// Disables the site combo again when the include box is cleared; its selection is kept for
        /// a later re-check.
        /// </summary>
        private void OnSitePlanUntoggled(object sender, RoutedEventArgs e)
        {
            if (_cboSitePlanInSet != null) _cboSitePlanInSet.IsEnabled = false;
        }

        /// <summary>
        /// Checks every section box. Each box that changes already runs OnToggleChanged through its
        /// Checked handler, and the final call refreshes the counts even when nothing changed.
        /// </summary>
        private void OnSelectAllSections(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                _sectionRows[i].Check.IsChecked = true;
            }
            OnToggleChanged(null, null);
        }

        /// <summary>
        /// Works like Select All but clears every section box.
        /// </summary>
        private void OnClearAllSections(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                _sectionRows[i].Check.IsChecked = false;
            }
            OnToggleChanged(null, null);
        }

        /// <summary>
        /// Pairs a preflight floor row with the checkbox built for it, so OnToggleChanged and
        /// OnCreate read the state and the data together.
        /// </summary>
        private sealed class FloorRow
        {
            public GalroLiaOneClickPreflight.FloorPlanEligibility Data;
            public CheckBox Check;
        }
        /// <summary>
        /// Pairs an architectural section candidate with its checkbox in the same way.
        /// </summary>
        private sealed class SectionRow
        {
            public GalroLiaOneClickPreflight.SectionCandidate Data;
            public CheckBox Check;
        }
    }
}

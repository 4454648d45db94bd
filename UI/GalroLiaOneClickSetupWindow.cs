/*
 * Builds a modal WPF dialog, entirely in code, that lets the user choose what a one-click
 * documentation run on a Revit document will produce, and turns the control states into a
 * SetupChoices object. The constructor first builds the controls. It then fills them from the
 * document (title block types, site plan views, wall foundation types) and from the floor and
 * section lists it receives. Next it restores saved preferences and refreshes the summary panel.
 * Most control changes call UpdateSummary, which recounts selections and rewrites the summary
 * text. Create_Click reads the controls, saves preferences through GalroLiaOneClickSettingsStore
 * and closes with a true result; TryShow wraps this flow and returns the choices only on
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Visibility = System.Windows.Visibility;
using FloorPlanEligibility = RevitAIPlugin.Shared.GalroLiaOneClickPreflight.FloorPlanEligibility;
using SectionCandidate = RevitAIPlugin.Shared.GalroLiaOneClickPreflight.SectionCandidate;
using SetupChoices = RevitAIPlugin.Shared.GalroLiaOneClickContext.SetupChoices;

namespace RevitAIPlugin.UI
{
    /// <summary>
    /// Modal setup dialog that collects one-click documentation choices into a SetupChoices and
    /// persists them via GalroLiaOneClickSettingsStore. Callers normally go through TryShow, which
    /// returns the choices only when the user pressed CREATE DOCUMENTATION.
    /// </summary>
    public sealed class GalroLiaOneClickSetupWindow : Window
    {
        /// <summary>
        /// Controls are created in BuildLayout or LoadSitePlans and read back by UpdateSummary,
        /// Create_Click, SaveSettings and LoadSavedSettings. _includeSitePlan and _siteViewCombo
        /// can stay null depending on how many site plan views exist, so every reader checks them
        /// for null first.
        /// </summary>
        private ComboBox _sheetStyle;
        private TextBlock _titleBlockLabel;
        private ComboBox _titleBlockCombo;
        private TextBox _sheetPrefix;
        private TextBox _setName;
        private StackPanel _sitePlanPanel;
        private CheckBox _includeSitePlan;
        private ComboBox _siteViewCombo;
        private StackPanel _floorPlanPanel;
        private CheckBox _exteriorDimensions;
        private CheckBox _roomDimensions;
        private CheckBox _doorDocumentation;
        private CheckBox _windowDocumentation;
        private CheckBox _curtainWallDocumentation;
        private StackPanel _sectionPanel;
        private CheckBox _sectionDetail;
        private CheckBox _groundSlabDetail;
        private CheckBox _specNotesEnabled;
        private CheckBox _siteGround;
        private ComboBox _roofCombo;
        private ComboBox _specNoteRoof;
        private ComboBox _specNoteUpper;
        private ComboBox _specNoteGround;
        private ComboBox _specNoteFoundation;
        private ComboBox _foundationCombo;
        private StackPanel _foundationTypePanel;
        private ComboBox _foundationTypeCombo;
        private ComboBox _elevationStyleCombo;
        private RadioButton _codeStandardize;
        private RadioButton _codePreserve;
        private TextBlock _summaryText;
        private TextBlock _validationText;
        private TextBlock _sectionSelectedCount;

        /// <summary>
        /// Element ids of the entries in _foundationTypeCombo, kept in the same order so that a
        /// combo index also indexes this list.
        /// </summary>
        private readonly List<ElementId> _foundationTypeIds = new List<ElementId>();
        /// <summary>
        /// Pairs each floor checkbox with the eligibility row it stands for; rows flagged as site
        /// plans are never added.
        /// </summary>
        private readonly List<FloorRow> _floorRows = new List<FloorRow>();
        /// <summary>
        /// Pairs each architectural section checkbox with its candidate; non-architectural
        /// candidates are only counted, not listed.
        /// </summary>
        private readonly List<SectionRow> _sectionRows = new List<SectionRow>();
        /// <summary>
        /// Title block types in the same order as the _titleBlockCombo items, so Create_Click can
        /// use the combo's SelectedIndex to pick the FamilySymbol.
        /// </summary>
        private readonly List<FamilySymbol> _titleBlocks = new List<FamilySymbol>();
        /// <summary>
        /// Site plan views in discovery order; when _siteViewCombo exists, its items follow the
        /// same order.
        /// </summary>
        private readonly List<ViewPlan> _sitePlanViews = new List<ViewPlan>();

        /// <summary>
        /// Number of section candidates left out because they are not architectural;
        /// PopulateSectionCheckboxes reports it in the validation text.
        /// </summary>
        private int _excludedPresentationSections;

        /// <summary>
        /// Set true only by Create_Click after the choices are filled and saved; TryShow requires
        /// it together with a true dialog result.
        /// </summary>
        public bool Confirmed { get; private set; }
        /// <summary>
        /// Replaced with a fresh SetupChoices on each CREATE click; TryShow hands it out only after
        /// confirmation.
        /// </summary>
        public SetupChoices Choices { get; private set; }
        private readonly Document _doc;
        private readonly List<FloorPlanEligibility> _floors;
        private readonly List<SectionCandidate> _sections;

        public GalroLiaOneClickSetupWindow(Document doc,
            List<FloorPlanEligibility> floors,
            List<SectionCandidate> sections)
        {
            _doc = doc;
            // Null inputs become empty lists, so the populate methods can loop over them without
            // null checks.
            _floors = floors ?? new List<FloorPlanEligibility>();
            _sections = sections ?? new List<SectionCandidate>();
            // A non-null default, so Choices can be read even when the dialog is cancelled before
            // any CREATE click.
            Choices = new SetupChoices();

            Title = "GALROLIA — PROJECT SETUP";
            Width = 540;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Background = new SolidColorBrush(Color.FromRgb(246, 245, 242));
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;

            // Order matters. BuildLayout creates the controls the later steps fill. The combos and
            // checkbox lists must be populated before LoadSavedSettings, which restores selections
            // by matching saved labels against existing items. UpdateSummary runs last so the
            // summary shows the restored state.
            BuildLayout();
            LoadTitleBlocks();
            LoadSitePlans();
            PopulateFloorCheckboxes();
            PopulateSectionCheckboxes();
            LoadSavedSettings();
            UpdateSummary();
        }

        /// <summary>
        /// Builds the control tree: a three-row grid with the scrolling options panel on top, the
        /// summary text in the middle and the buttons at the bottom. Initial values are set in
        /// initializers or before handlers are attached. UpdateSummary writes to _summaryText
        /// without a null check, so no handler may fire during construction before that block
        /// exists.
        /// </summary>
        private void BuildLayout()
        {
            var outer = new Grid();
            // Row 0 takes all remaining height and rows 1 and 2 size to their content, so only the
            // options scroll while the summary and buttons stay visible.
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = outer;

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(16)
            };
            var panel = new StackPanel();
            scroll.Content = panel;
            Grid.SetRow(scroll, 0);
            outer.Children.Add(scroll);

            panel.Children.Add(Heading("SECTION A — DRAWING PACKAGE"));
            panel.Children.Add(Label("Sheet Style:"));
            // Index 0 is the standard sheet style and index 1 a custom title block.
            // UpdateTitleBlockVisibility, UpdateSummary, Create_Click and LoadSavedSettings all
            // rely on this order.
            _sheetStyle = new ComboBox { Margin = new Thickness(0, 2, 0, 8), MinHeight = 26 };
            _sheetStyle.Items.Add("GALROLIA Standard");
            _sheetStyle.Items.Add("Custom Title Block");
            _sheetStyle.SelectedIndex = 0;
            _sheetStyle.SelectionChanged += (_, __) =>
            {
                UpdateTitleBlockVisibility();
                UpdateSummary();
            };
            panel.Children.Add(_sheetStyle);

            _titleBlockLabel = Label("Custom Title Block:");
            panel.Children.Add(_titleBlockLabel);
            _titleBlockCombo = new ComboBox { Margin = new Thickness(0, 2, 0, 8), MinHeight = 26 };
            panel.Children.Add(_titleBlockCombo);
            // Runs once both title block controls exist, hiding them because the default style is
            // the standard one.
            UpdateTitleBlockVisibility();

            panel.Children.Add(Label("Sheet Prefix:"));
            // The prefix is fixed at CD and shown read-only.
            _sheetPrefix = new TextBox { Text = "CD", Margin = new Thickness(0, 2, 0, 8), IsReadOnly = true, Background = Brushes.WhiteSmoke };
            panel.Children.Add(_sheetPrefix);

            panel.Children.Add(Label("Sheet numbering:"));
            panel.Children.Add(new TextBlock
            {
                Text = "CD automatic (CD-10-ST / CD-20-FP / CD-30-EL / CD-40-SEC / CD-50-OP / CD-60-CW)",
                Margin = new Thickness(0, 2, 0, 4),
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80))
            });

            panel.Children.Add(Label("Sheet Set / Project Title (optional):"));
            _setName = new TextBox { Margin = new Thickness(0, 2, 0, 12) };
            panel.Children.Add(_setName);

            panel.Children.Add(Label("Include Site Plan:"));
            // Left empty here; LoadSitePlans fills it in one of three layouts depending on how
            // many site plan views the document has.
            _sitePlanPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_sitePlanPanel);

            panel.Children.Add(Heading("SECTION B — FLOOR PLANS"));
            _exteriorDimensions = new CheckBox { Content = "Exterior Dimensions", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _roomDimensions = new CheckBox { Content = "Room Dimensions", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _doorDocumentation = new CheckBox { Content = "Door Documentation", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _windowDocumentation = new CheckBox { Content = "Window Documentation", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _curtainWallDocumentation = new CheckBox { Content = "Curtain Wall Documentation", IsChecked = true, Margin = new Thickness(0, 2, 0, 8) };
            // Each checkbox needs both Checked and Unchecked handlers, because WPF raises only one
            // of the two per state change and the summary must follow both directions.
            _exteriorDimensions.Checked += (_, __) => UpdateSummary();
            _exteriorDimensions.Unchecked += (_, __) => UpdateSummary();
            _roomDimensions.Checked += (_, __) => UpdateSummary();
            _roomDimensions.Unchecked += (_, __) => UpdateSummary();
            _doorDocumentation.Checked += (_, __) => UpdateSummary();
            _doorDocumentation.Unchecked += (_, __) => UpdateSummary();
            _windowDocumentation.Checked += (_, __) => UpdateSummary();
            _windowDocumentation.Unchecked += (_, __) => UpdateSummary();
            _curtainWallDocumentation.Checked += (_, __) => UpdateSummary();
            _curtainWallDocumentation.Unchecked += (_, __) => UpdateSummary();
            panel.Children.Add(_exteriorDimensions);
            panel.Children.Add(_roomDimensions);
            panel.Children.Add(_doorDocumentation);
            panel.Children.Add(_windowDocumentation);
            panel.Children.Add(_curtainWallDocumentation);
            panel.Children.Add(Label("Floor plans to document:"));
            // Filled by PopulateFloorCheckboxes with one checkbox per non-site floor plan.
            _floorPlanPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_floorPlanPanel);

            panel.Children.Add(Heading("SECTION C — SECTIONS"));
            _sectionDetail = new CheckBox { Content = "Section Detail", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _groundSlabDetail = new CheckBox { Content = "Ground Slab Detail", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _specNotesEnabled = new CheckBox { Content = "Section Notes", IsChecked = true, Margin = new Thickness(0,2,0,6) };
            _sectionDetail.Checked += (_, __) => UpdateSummary();
            _sectionDetail.Unchecked += (_, __) => UpdateSummary();
            _groundSlabDetail.Checked += (_, __) => UpdateSummary();
            _groundSlabDetail.Unchecked += (_, __) => UpdateSummary();
            _specNotesEnabled.Checked += (_, __) => UpdateSummary();
            _specNotesEnabled.Unchecked += (_, __) => UpdateSummary();
            panel.Children.Add(_sectionDetail);
            panel.Children.Add(new TextBlock
            {
                Text = "Roof Detail is controlled under MODEL / Roof below.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 2)
            });
            panel.Children.Add(_groundSlabDetail);
            panel.Children.Add(_specNotesEnabled);

            // Text is set by PopulateSectionCheckboxes, which also reports how many presentation
            // or legend views were excluded.
            _validationText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90))
            };
            panel.Children.Add(_validationText);

            panel.Children.Add(Label("Sections:"));
            _sectionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_sectionPanel);

            panel.Children.Add(Heading("SECTION D — MODEL"));
            _siteGround = new CheckBox
            {
                Content = "Site / Ground",
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 8)
            };
            _siteGround.Checked += (_, __) => UpdateSummary();
            _siteGround.Unchecked += (_, __) => UpdateSummary();
            panel.Children.Add(_siteGround);

            panel.Children.Add(Label("Roof:"));
            _roofCombo = new ComboBox
            {
                Margin = new Thickness(0, 2, 0, 8),
                MinHeight = 26
            };
            // The item order Existing, Generate, None must match RoofModeLabel, UpdateSummary and
            // the mapping in LoadSavedSettings. Generate (index 1) is the default.
            _roofCombo.Items.Add("Existing");
            _roofCombo.Items.Add("Generate");
            _roofCombo.Items.Add("None");
            _roofCombo.SelectedIndex = 1;
            _roofCombo.SelectionChanged += (_, __) => UpdateSummary();
            panel.Children.Add(_roofCombo);
            panel.Children.Add(new TextBlock
            {
                Text = "Generate creates roof section documentation from the existing model roof. Existing / None skip generation.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            panel.Children.Add(Label("Section Notes options:"));
            panel.Children.Add(Label("Roof note:"));
            // Each note combo's item order matches its index-to-kind method below. For example,
            // the third roof item "None" is index 2, which RoofNoteKind turns into "None", and the
            // first item gives "GableHip".
            _specNoteRoof = new ComboBox { Margin = new Thickness(0, 2, 0, 4), MinHeight = 26 };
            _specNoteRoof.Items.Add("Gable / Hip timber truss");
            _specNoteRoof.Items.Add("Mono-pitch timber");
            _specNoteRoof.Items.Add("None");
            _specNoteRoof.SelectedIndex = 0;
            panel.Children.Add(_specNoteRoof);
            panel.Children.Add(Label("Upper floor note:"));
            _specNoteUpper = new ComboBox { Margin = new Thickness(0, 2, 0, 4), MinHeight = 26 };
            _specNoteUpper.Items.Add("Suspended concrete slab");
            _specNoteUpper.Items.Add("Timber floor");
            _specNoteUpper.Items.Add("None");
            _specNoteUpper.SelectedIndex = 0;
            panel.Children.Add(_specNoteUpper);
            panel.Children.Add(Label("Ground floor note:"));
            _specNoteGround = new ComboBox { Margin = new Thickness(0, 2, 0, 4), MinHeight = 26 };
            _specNoteGround.Items.Add("Ground concrete slab");
            _specNoteGround.Items.Add("None");
            _specNoteGround.SelectedIndex = 0;
            panel.Children.Add(_specNoteGround);
            panel.Children.Add(Label("Foundation note:"));
            _specNoteFoundation = new ComboBox { Margin = new Thickness(0, 2, 0, 12), MinHeight = 26 };
            _specNoteFoundation.Items.Add("Strip foundation");
            _specNoteFoundation.Items.Add("Pad foundation");
            _specNoteFoundation.Items.Add("Raft foundation");
            _specNoteFoundation.Items.Add("None");
            _specNoteFoundation.SelectedIndex = 0;
            panel.Children.Add(_specNoteFoundation);

            panel.Children.Add(Label("Foundation:"));
            _foundationCombo = new ComboBox
            {
                Margin = new Thickness(0, 2, 0, 4),
                MinHeight = 26
            };
            // The order Existing, Strip, None matches FoundationOptionLabel. Choosing Strip (index
            // 1) makes FoundationCombo_SelectionChanged reveal the foundation type panel.
            _foundationCombo.Items.Add("Existing");
            _foundationCombo.Items.Add("Strip");
            _foundationCombo.Items.Add("None");
            _foundationCombo.SelectedIndex = 0;
            _foundationCombo.SelectionChanged += FoundationCombo_SelectionChanged;
            panel.Children.Add(_foundationCombo);

            // Collapsed at start because the default foundation choice is Existing, which needs no
            // type.
            _foundationTypePanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed
            };
            _foundationTypePanel.Children.Add(Label("Foundation Type:"));
            _foundationTypeCombo = new ComboBox
            {
                Margin = new Thickness(0, 2, 0, 6),
                MinHeight = 26
            };
            _foundationTypePanel.Children.Add(_foundationTypeCombo);
            _foundationTypePanel.Children.Add(new TextBlock
            {
                Text = "Wall Scope: Automatic eligible base walls (thickness rule > 115 mm, lowest storey).",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110))
            });
            panel.Children.Add(_foundationTypePanel);
            // Called here, not from the constructor, because _foundationTypeCombo has only just
            // been created; it fills the combo and the parallel id list.
            LoadFoundationTypes();

            // Elevation style
            panel.Children.Add(Label("Elevation Style:"));
            _elevationStyleCombo = new ComboBox
            {
                Margin = new Thickness(0, 2, 0, 8),
                MinHeight = 26
            };
            // Index 1 means Presentation; UpdateSummary, Create_Click and LoadSavedSettings all
            // test for that index.
            _elevationStyleCombo.Items.Add("Standard");
            _elevationStyleCombo.Items.Add("Presentation");
            _elevationStyleCombo.SelectedIndex = 0;
            _elevationStyleCombo.SelectionChanged += (_, __) => UpdateSummary();
            panel.Children.Add(_elevationStyleCombo);
            panel.Children.Add(new TextBlock
            {
                Text = "Standard keeps the current elevation appearance. Presentation applies stronger architectural graphic hierarchy on the same elevation geometry.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            panel.Children.Add(Heading("SECTION E — BRANDING"));
            panel.Children.Add(new TextBlock { Text = "GalroLia Branding", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2) });
            panel.Children.Add(new TextBlock { Text = "Included", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
            panel.Children.Add(new TextBlock
            {
                Text = "GalroLia branding is included on generated documentation sheets.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                Margin = new Thickness(0, 0, 0, 12)
            });

            panel.Children.Add(Heading("DOOR / WINDOW TYPE MARKS"));
            // Both radio buttons sit in the same parent panel, so WPF groups them and checking one
            // unchecks the other. Only Checked is handled, because each switch raises Checked on
            // the newly selected button.
            _codeStandardize = new RadioButton { Content = "Standardize GalroLia codes", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _codePreserve = new RadioButton { Content = "Preserve valid existing codes", Margin = new Thickness(0, 2, 0, 12) };
            _codeStandardize.Checked += (_, __) => UpdateSummary();
            _codePreserve.Checked += (_, __) => UpdateSummary();
            panel.Children.Add(_codeStandardize);
            panel.Children.Add(_codePreserve);

            _summaryText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(16, 8, 16, 8),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromRgb(236, 235, 230)),
                Padding = new Thickness(10)
            };
            // The summary sits in grid row 1, outside the scroll viewer, so it stays visible while
            // options scroll.
            Grid.SetRow(_summaryText, 1);
            outer.Children.Add(_summaryText);

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 0, 16, 16)
            };
            var cancel = new Button { Content = "CANCEL", Width = 100, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
            cancel.Click += Cancel_Click;
            var create = new Button
            {
                Content = "CREATE DOCUMENTATION",
                Width = 180,
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(40, 55, 70)),
                Foreground = Brushes.White
            };
            create.Click += Create_Click;
            buttonRow.Children.Add(cancel);
            buttonRow.Children.Add(create);
            Grid.SetRow(buttonRow, 2);
            outer.Children.Add(buttonRow);
        }

        /// <summary>
        /// Heading style shared by every option group.
        /// </summary>
        private static TextBlock Heading(string text)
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
        /// Plain caption placed above an input; the bottom margin separates it from the control.
        /// </summary>
        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 2) };
        }

        /// <summary>
        /// Subscribed in LoadTitleBlocks after the first item is preselected, so it reacts only to
        /// later user changes of the custom title block.
        /// </summary>
        private void TitleBlockSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateTitleBlockVisibility();
            UpdateSummary();
        }

        /// <summary>
        /// Shows and enables the custom title block label and combo only when the sheet style is
        /// index 1. The null checks let it run from BuildLayout and from the sheet style handler,
        /// whichever controls exist at that moment.
        /// </summary>
        private void UpdateTitleBlockVisibility()
        {
            bool custom = _sheetStyle != null && _sheetStyle.SelectedIndex == 1;
            if (_titleBlockLabel != null)
            {
                _titleBlockLabel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_titleBlockCombo != null)
            {
                _titleBlockCombo.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
                _titleBlockCombo.IsEnabled = custom;
            }
        }

        /// <summary>
        /// Fills _titleBlocks and the combo from the document's title block types: GalroLia-branded
        /// ones come first, then the rest ordered by display label, ignoring case. With a null
        /// document both lists stay empty.
        /// </summary>
        private void LoadTitleBlocks()
        {
            _titleBlocks.Clear();
            _titleBlockCombo.Items.Clear();

            if (_doc == null)
            {
                return;
            }

            // For example, types labelled "b", "A" and a branded "Z" are listed as Z, A, b: the
            // branded sort key 1 ranks above 0, then the case-insensitive label order applies.
            var all = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(f => f != null)
                .OrderByDescending(f => GalroLiaStandardSheetService.IsGalroLiaStandardBrandedTitleBlock(f) ? 1 : 0)
                .ThenBy(f => ArchitecturalSheetEngine.FormatTitleBlockLabel(f), StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < all.Count; i++)
            {
                _titleBlocks.Add(all[i]);
                _titleBlockCombo.Items.Add(ArchitecturalSheetEngine.FormatTitleBlockLabel(all[i]));
            }

            // Preselects the first entry, which is a branded title block whenever one exists.
            if (_titleBlockCombo.Items.Count >= 1)
            {
                _titleBlockCombo.SelectedIndex = 0;
            }
            _titleBlockCombo.SelectionChanged += TitleBlockSelection_Changed;
            UpdateTitleBlockVisibility();
        }

        /// <summary>
        /// Rebuilds the site plan area in one of three layouts. With no site plan view it shows a
        /// note and leaves both controls null. With exactly one view it shows a checkbox plus the
        /// view name. With several it shows a checkbox plus a combo. The include checkbox always
        /// starts unchecked.
        /// </summary>
        private void LoadSitePlans()
        {
            _sitePlanPanel.Children.Clear();
            _sitePlanViews.Clear();

            var sites = GalroLiaOneClickPreflight.DiscoverSitePlans(_doc);
            for (int i = 0; i < sites.Count; i++)
            {
                _sitePlanViews.Add(sites[i]);
            }

            // Reset so that the empty and single-view layouts leave no combo behind; Create_Click
            // then falls back to the first view.
            _siteViewCombo = null;

            if (_sitePlanViews.Count == 0)
            {
                _sitePlanPanel.Children.Add(new TextBlock
                {
                    Text = "No Site plan view found in this project.",
                    Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
                    TextWrapping = TextWrapping.Wrap
                });
                _includeSitePlan = null;
                return;
            }

            _includeSitePlan = new CheckBox
            {
                Content = "Include Site plan in drawing package",
                IsChecked = false,
                Margin = new Thickness(0, 2, 0, 4)
            };
            _includeSitePlan.Checked += (_, __) => UpdateSummary();
            _includeSitePlan.Unchecked += (_, __) => UpdateSummary();
            _sitePlanPanel.Children.Add(_includeSitePlan);

            _sitePlanPanel.Children.Add(new TextBlock
            {
                Text = "SITE PLAN",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 2)
            });

            // With one view no combo is needed: Create_Click uses index 0, and SaveSettings stores
            // that view's name directly.
            if (_sitePlanViews.Count == 1)
            {
                _sitePlanPanel.Children.Add(new TextBlock
                {
                    Text = _sitePlanViews[0].Name ?? "Site",
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
            else
            {
                // Disabled until the include checkbox is checked; the toggle handlers attached
                // below enable and disable it.
                _siteViewCombo = new ComboBox
                {
                    Margin = new Thickness(0, 0, 0, 4),
                    IsEnabled = false
                };
                for (int i = 0; i < _sitePlanViews.Count; i++)
                {
                    // Unnamed views are labelled by position, for example the third view becomes
                    // "Site 3"; the ?? applies to the whole concatenation because + binds tighter.
                    _siteViewCombo.Items.Add(
                        _sitePlanViews[i].Name ?? "Site " + (i + 1));
                }
                _siteViewCombo.SelectedIndex = 0;
                _siteViewCombo.SelectionChanged += (_, __) => UpdateSummary();
                _sitePlanPanel.Children.Add(_siteViewCombo);

                // Attached after the UpdateSummary handlers, so each toggle both refreshes the
                // summary and flips the combo's IsEnabled. When LoadSavedSettings later restores
                // IsChecked, these handlers run as well.
                _includeSitePlan.Checked += SiteIncludeToggle_Checked;
                _includeSitePlan.Unchecked += SiteIncludeToggle_Unchecked;
            }

            _sitePlanPanel.Children.Add(new TextBlock
            {
                Text = "Default off. When checked, the selected Site is plotted AS-IS (no FullStack, tags, or annotations).",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110))
            });
        }

        /// <summary>
        /// Adds one checkbox per non-site floor row, initially checked according to the row's
        /// DefaultSelected. Rows that are not eligible stay selectable but get a warning suffix in
        /// their label.
        /// </summary>
        private void PopulateFloorCheckboxes()
        {
            _floorPlanPanel.Children.Clear();
            _floorRows.Clear();

            for (int i = 0; i < _floors.Count; i++)
            {
                FloorPlanEligibility row = _floors[i];
                // Site plans are offered only through LoadSitePlans, never as floor plans.
                if (row.IsSitePlan)
                {
                    continue;
                }

                string label = row.ViewName;
                // The level name is added only when it differs from the view name. For example,
                // view "Ground Plan" on level "Level 1" gives "Ground Plan (Level 1)", while view
                // and level both named "Level 1" give just "Level 1".
                if (!string.IsNullOrEmpty(row.LevelName) && row.LevelName != row.ViewName)
                {
                    label = row.ViewName + " (" + row.LevelName + ")";
                }
                if (!row.Eligible)
                {
                    label += " — no documentable building geometry detected";
                }

                // Tag keeps the row on the control, and _floorRows holds the same pairing for the
                // loops in UpdateSummary and Create_Click.
                var check = new CheckBox
                {
                    Content = label,
                    IsChecked = row.DefaultSelected,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = row
                };
                check.Checked += (_, __) => UpdateSummary();
                check.Unchecked += (_, __) => UpdateSummary();
                _floorPlanPanel.Children.Add(check);
                _floorRows.Add(new FloorRow { Row = row, Check = check });
            }

            // Shown when the input list is empty or contains only site plans.
            if (_floorRows.Count == 0)
            {
                _floorPlanPanel.Children.Add(new TextBlock
                {
                    Text = "No floor plans found.",
                    Foreground = Brushes.DarkRed
                });
            }
        }

        /// <summary>
        /// Lists only architectural section candidates, all unchecked, and counts the rest as
        /// excluded. For example, five candidates with two non-architectural give three checkboxes
        /// and the text "Select real building sections for GALROLIA Sections. (2
        /// presentation/legend views excluded)".
        /// </summary>
        private void PopulateSectionCheckboxes()
        {
            _sectionPanel.Children.Clear();
            _sectionRows.Clear();
            _excludedPresentationSections = 0;

            var architectural = new List<SectionCandidate>();
            for (int i = 0; i < _sections.Count; i++)
            {
                if (_sections[i].IsArchitectural)
                {
                    architectural.Add(_sections[i]);
                }
                else
                {
                    _excludedPresentationSections++;
                }
            }

            // With no architectural sections, the message says the run can continue without them;
            // the excluded count is appended only when it is not zero.
            if (architectural.Count == 0)
            {
                _validationText.Text = "No architectural sections found.\n" +
                    "Create section cuts first, or continue without sections." +
                    (_excludedPresentationSections > 0
                        ? "\n(" + _excludedPresentationSections + " presentation/legend source views excluded)"
                        : "");
            }
            else
            {
                _validationText.Text = "Select real building sections for GALROLIA Sections." +
                    (_excludedPresentationSections > 0
                        ? " (" + _excludedPresentationSections + " presentation/legend views excluded)"
                        : "");
            }

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6)
            };
            var selectAll = new Button { Content = "Select All", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0) };
            var clearAll = new Button { Content = "Clear All", Padding = new Thickness(8, 2, 8, 2) };
            // Created in every case so that later UpdateSummary calls have it to update; the
            // button row itself is added to the panel only when there is something to select.
            _sectionSelectedCount = new TextBlock
            {
                Text = "Sections selected: 0",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110))
            };
            selectAll.Click += SelectAllSections_Click;
            clearAll.Click += ClearAllSections_Click;
            buttonRow.Children.Add(selectAll);
            buttonRow.Children.Add(clearAll);
            buttonRow.Children.Add(_sectionSelectedCount);
            if (architectural.Count > 0)
            {
                _sectionPanel.Children.Add(buttonRow);
            }

            for (int i = 0; i < architectural.Count; i++)
            {
                SectionCandidate candidate = architectural[i];
                var check = new CheckBox
                {
                    Content = candidate.Name,
                    IsChecked = false,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = candidate
                };
                check.Checked += (_, __) => UpdateSummary();
                check.Unchecked += (_, __) => UpdateSummary();
                _sectionPanel.Children.Add(check);
                _sectionRows.Add(new SectionRow { Candidate = candidate, Check = check });
            }

            // Refreshes the count and the summary; _summaryText exists at this point because
            // BuildLayout has already run.
            UpdateSummary();
        }

        /// <summary>
        /// Recomputes the summary from the current control state. It counts checked floor and
        /// section boxes, maps combo indices to labels and writes a fixed-order multi-line text.
        /// Null checks supply defaults for controls that may not exist; for example, with no site
        /// plan checkbox the text reads "Site: Skip".
        /// </summary>
        private void UpdateSummary()
        {
            int selFloors = 0;
            for (int i = 0; i < _floorRows.Count; i++)
            {
                if (_floorRows[i].Check.IsChecked == true)
                {
                    selFloors++;
                }
            }

            int selSections = 0;
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                if (_sectionRows[i].Check.IsChecked == true)
                {
                    selSections++;
                }
            }
            // Keeps the count beside Select All and Clear All in step with the summary.
            if (_sectionSelectedCount != null)
            {
                _sectionSelectedCount.Text = "Sections selected: " + selSections;
            }

            string styleLine;
            // Any index other than 1, including -1 when nothing is selected, counts as the
            // standard style.
            if (_sheetStyle == null || _sheetStyle.SelectedIndex != 1)
            {
                styleLine = "GALROLIA Standard — 30 x 42 Landscape";
            }
            else
            {
                styleLine = _titleBlockCombo.SelectedItem != null
                    ? _titleBlockCombo.SelectedItem.ToString()
                    : "(none)";
            }

            // Same mapping as RoofModeLabel: 0 gives Existing, 2 gives None, and anything else
            // gives Generate.
            string roofMode = "Generate";
            if (_roofCombo != null)
            {
                if (_roofCombo.SelectedIndex == 0) { roofMode = "Existing"; }
                else if (_roofCombo.SelectedIndex == 2) { roofMode = "None"; }
            }

            // A missing combo or index -1 falls back to "Existing" through FoundationOptionLabel's
            // default branch.
            string foundationMode = FoundationOptionLabel(_foundationCombo != null ? _foundationCombo.SelectedIndex : 0);
            // siteMode reports the Site / Ground model option, while siteModeLabel reports whether
            // the site plan view is plotted; the two are separate lines in the summary.
            string siteMode = (_siteGround != null && _siteGround.IsChecked == true) ? "Yes" : "Skip";
            string siteModeLabel = "Skip";
            if (_includeSitePlan != null)
            {
                siteModeLabel = _includeSitePlan.IsChecked == true
                    ? "Plot as-is"
                    : "Skip";
            }

            // Elevations and branding are always reported as Yes / Included because no control
            // turns them off.
            _summaryText.Text =
                "GALROLIA WILL:\n" +
                "Site: " + siteModeLabel + "\n" +
                "Floor Plans: " + selFloors + "\n" +
                "Exterior Dimensions: " + ((_exteriorDimensions != null && _exteriorDimensions.IsChecked == true) ? "Yes" : "No") + "\n" +
                "Room Dimensions: " + ((_roomDimensions != null && _roomDimensions.IsChecked == true) ? "Yes" : "No") + "\n" +
                "Sections: " + selSections + "\n" +
                "Doors: " + ((_doorDocumentation != null && _doorDocumentation.IsChecked == true) ? "Yes" : "No") + "\n" +
                "Windows: " + ((_windowDocumentation != null && _windowDocumentation.IsChecked == true) ? "Yes" : "No") + "\n" +
                "Curtain Walls: " + ((_curtainWallDocumentation != null && _curtainWallDocumentation.IsChecked == true) ? "Yes" : "No") + "\n" +
                "Elevations: Yes\nElevation Style: " + (_elevationStyleCombo != null && _elevationStyleCombo.SelectedIndex == 1 ? "Presentation" : "Standard") + "\n" +
                "Site / Ground: " + siteMode + "\n" +
                "Roof: " + roofMode + "\n" +
                "Foundation: " + foundationMode + "\n" +
                "Branding: Included\n" +
                "Sheets: " + styleLine;
        }

        /// <summary>
        /// Shows the foundation type picker only for Strip (index 1), then refreshes the summary.
        /// </summary>
        private void FoundationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_foundationTypePanel != null)
            {
                _foundationTypePanel.Visibility = _foundationCombo != null && _foundationCombo.SelectedIndex == 1
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            UpdateSummary();
        }

        /// <summary>
        /// Fills _foundationTypeCombo with the document's wall foundation types, sorted by name
        /// ignoring case, and records their ids in the same order. A null document or combo returns
        /// early and leaves the id list empty.
        /// </summary>
        private void LoadFoundationTypes()
        {
            _foundationTypeIds.Clear();
            if (_foundationTypeCombo == null || _doc == null)
            {
                return;
            }
            _foundationTypeCombo.Items.Clear();
            var types = new FilteredElementCollector(_doc)
                .OfClass(typeof(WallFoundationType))
                .Cast<WallFoundationType>()
                .Where(t => t != null)
                .OrderBy(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
            for (int i = 0; i < types.Count; i++)
            {
                _foundationTypeIds.Add(types[i].Id);
                // Unnamed types are shown as "Type " followed by the numeric id value, so each
                // entry still has a label.
                _foundationTypeCombo.Items.Add(types[i].Name ?? ("Type " + GalroLiaElementIdCompat.GetValue(types[i].Id)));
            }
            // Preselects the first type, so a Strip choice carries a type even if the user never
            // opens this combo.
            if (_foundationTypeCombo.Items.Count > 0)
            {
                _foundationTypeCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Each index-to-string map below follows the item order of its combo. Out-of-range values
        /// such as -1 fall through to the last return: here Generate, the roof combo's default.
        /// </summary>
        private static string RoofModeLabel(int index)
        {
            if (index == 0) { return "Existing"; }
            if (index == 2) { return "None"; }
            return "Generate";
        }

        /// <summary>
        /// 1 gives Strip, 2 gives None, and anything else gives Existing, the foundation combo's
        /// default.
        /// </summary>
        private static string FoundationOptionLabel(int index)
        {
            if (index == 1) { return "Strip"; }
            if (index == 2) { return "None"; }
            return "Existing";
        }

        /// <summary>
        /// 1 gives Mono, 2 gives None, and index 0 or any other value gives GableHip.
        /// </summary>
        private static string RoofNoteKind(int index)
        {
            if (index == 1) { return "Mono"; }
            if (index == 2) { return "None"; }
            return "GableHip";
        }

        /// <summary>
        /// 1 gives Timber, 2 gives None, and index 0 or any other value gives Suspended.
        /// </summary>
        private static string UpperNoteKind(int index)
        {
            if (index == 1) { return "Timber"; }
            if (index == 2) { return "None"; }
            return "Suspended";
        }

        /// <summary>
        /// The ground note combo has only two items, so only index 1 gives "None"; index 0 and -1
        /// give "Concrete".
        /// </summary>
        private static string GroundNoteKind(int index)
        {
            if (index == 1) { return "None"; }
            return "Concrete";
        }

        /// <summary>
        /// Four items map as 0 Strip, 1 Pad, 2 Raft, 3 None; any other value gives Strip.
        /// </summary>
        private static string FoundationNoteKind(int index)
        {
            if (index == 1) { return "Pad"; }
            if (index == 2) { return "Raft"; }
            if (index == 3) { return "None"; }
            return "Strip";
        }

        /// <summary>
        /// Reads the controls into a new SetupChoices, saves preferences and closes with
        /// DialogResult true. The only abort is a custom sheet style without a valid title block
        /// selection: a warning is shown and the dialog stays open with Confirmed still false.
        /// </summary>
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            Choices = new SetupChoices();

            // Same rule as UpdateSummary: only index 1 means a custom title block.
            bool standard = _sheetStyle == null || _sheetStyle.SelectedIndex != 1;
            Choices.SheetStyle = standard ? "Standard" : "Custom";
            if (standard)
            {
                // The standard style carries InvalidElementId instead of a title block type id.
                Choices.SelectedTitleBlockTypeId = ElementId.InvalidElementId;
                Choices.TitleBlockLabel = "GALROLIA Standard — 30 x 42 Landscape";
            }
            else if (_titleBlockCombo.SelectedIndex >= 0 &&
                _titleBlockCombo.SelectedIndex < _titleBlocks.Count)
            {
                // The combo index also indexes _titleBlocks because LoadTitleBlocks filled both in
                // the same loop.
                FamilySymbol tb = _titleBlocks[_titleBlockCombo.SelectedIndex];
                Choices.SelectedTitleBlockTypeId = tb.Id;
                Choices.TitleBlockLabel = ArchitecturalSheetEngine.FormatTitleBlockLabel(tb);
            }
            else
            {
                // Reached when the custom style is chosen but the combo has no selection, for
                // example when the document has no title block types.
                Choices.SelectedTitleBlockTypeId = ElementId.InvalidElementId;
                Choices.TitleBlockLabel = "";
                MessageBox.Show(this,
                    "Select a custom title block, or switch Sheet Style to GALROLIA Standard.",
                    "GALROLIA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only checked rows that have a plan view contribute an id, in list order.
            for (int i = 0; i < _floorRows.Count; i++)
            {
                if (_floorRows[i].Check.IsChecked == true && _floorRows[i].Row.Plan != null &&
                    !_floorRows[i].Row.IsSitePlan)
                {
                    Choices.SelectedFloorPlanIds.Add(_floorRows[i].Row.Plan.Id);
                }
            }

            // When no site plan checkbox exists this is false and the site id stays
            // InvalidElementId.
            Choices.IncludeSitePlan = _includeSitePlan != null && _includeSitePlan.IsChecked == true;
            Choices.SelectedSitePlanId = ElementId.InvalidElementId;
            if (Choices.IncludeSitePlan && _sitePlanViews.Count > 0)
            {
                // With a single view, or a combo without a valid selection, the first discovered
                // view is used.
                int siteIndex = 0;
                if (_siteViewCombo != null &&
                    _siteViewCombo.SelectedIndex >= 0 &&
                    _siteViewCombo.SelectedIndex < _sitePlanViews.Count)
                {
                    siteIndex = _siteViewCombo.SelectedIndex;
                }
                Choices.SelectedSitePlanId = _sitePlanViews[siteIndex].Id;
            }

            // Only checked sections with a section view are added, in the order they are listed.
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                if (_sectionRows[i].Check.IsChecked == true && _sectionRows[i].Candidate.Section != null)
                {
                    Choices.SelectedSectionIds.Add(_sectionRows[i].Candidate.Section.Id);
                }
            }

            // Most boolean options count as enabled when their control is missing (null or
            // checked); SpecNotesEnabled is the exception and is false without its control.
            Choices.EnsureSiteGround =
                _siteGround == null || _siteGround.IsChecked == true;
            // A missing roof combo is treated as index 1, giving Generate.
            Choices.RoofOption = RoofModeLabel(_roofCombo != null ? _roofCombo.SelectedIndex : 1);
            Choices.SpecNotesEnabled =
                _specNotesEnabled != null && _specNotesEnabled.IsChecked == true;
            Choices.SpecNoteRoof = RoofNoteKind(_specNoteRoof != null ? _specNoteRoof.SelectedIndex : 0);
            Choices.SpecNoteUpper = UpperNoteKind(_specNoteUpper != null ? _specNoteUpper.SelectedIndex : 0);
            Choices.SpecNoteGround = GroundNoteKind(_specNoteGround != null ? _specNoteGround.SelectedIndex : 0);
            Choices.SpecNoteFoundation = FoundationNoteKind(_specNoteFoundation != null ? _specNoteFoundation.SelectedIndex : 0);
            Choices.FoundationOption = FoundationOptionLabel(_foundationCombo.SelectedIndex);
            Choices.FoundationTypeId = ElementId.InvalidElementId;
            // The foundation depth below site is fixed at 800 mm; no control sets it.
            Choices.FoundationDepthBelowSiteMm = 800.0;
            // A foundation type id is recorded only for Strip with a selection inside the id list;
            // every other option keeps InvalidElementId.
            if (Choices.FoundationOption == "Strip" &&
                _foundationTypeCombo != null &&
                _foundationTypeCombo.SelectedIndex >= 0 &&
                _foundationTypeCombo.SelectedIndex < _foundationTypeIds.Count)
            {
                Choices.FoundationTypeId = _foundationTypeIds[_foundationTypeCombo.SelectedIndex];
            }

            // 2 means preserve valid existing codes and 1 means standardize; any state other than
            // Preserve being checked gives 1.
            Choices.DoorWindowCodeMode = _codePreserve.IsChecked == true ? 2 : 1;
            Choices.ExteriorDimensionsEnabled =
                _exteriorDimensions == null || _exteriorDimensions.IsChecked == true;
            Choices.RoomDimensionsEnabled =
                _roomDimensions == null || _roomDimensions.IsChecked == true;
            Choices.DoorDocumentationEnabled =
                _doorDocumentation == null || _doorDocumentation.IsChecked == true;
            Choices.WindowDocumentationEnabled =
                _windowDocumentation == null || _windowDocumentation.IsChecked == true;
            Choices.CurtainWallDocumentationEnabled =
                _curtainWallDocumentation == null || _curtainWallDocumentation.IsChecked == true;
            Choices.SectionDetailEnabled =
                _sectionDetail == null || _sectionDetail.IsChecked == true;
            Choices.GroundSlabDetailEnabled =
                _groundSlabDetail == null || _groundSlabDetail.IsChecked == true;
            Choices.ElevationStyle = _elevationStyleCombo != null && _elevationStyleCombo.SelectedIndex == 1
                ? "Presentation"
                : "Standard";

            // Saved before closing, so preferences are written only on a confirmed run and not
            // when the user cancels.
            SaveSettings(Choices);

            Confirmed = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Copies the confirmed choices into a Preferences object and saves it. Title block, site
        /// view and foundation type are stored by display name rather than ElementId, so
        /// LoadSavedSettings can match them by name later. Null strings are replaced by the same
        /// defaults the dialog uses.
        /// </summary>
        private void SaveSettings(SetupChoices choices)
        {
            GalroLiaOneClickSettingsStore.Preferences prefs = new GalroLiaOneClickSettingsStore.Preferences();
            prefs.TitleBlockLabel = choices.TitleBlockLabel ?? "";
            prefs.SheetStyle = choices.SheetStyle ?? "Standard";
            prefs.IncludeSitePlan = choices.IncludeSitePlan;
            // The site view name comes from the combo when there are several views, or from the
            // only view when there is one; with the site plan excluded no name is set.
            if (choices.IncludeSitePlan && _siteViewCombo != null && _siteViewCombo.SelectedItem != null)
            {
                prefs.SiteViewName = _siteViewCombo.SelectedItem.ToString();
            }
            else if (choices.IncludeSitePlan && _sitePlanViews.Count == 1)
            {
                prefs.SiteViewName = _sitePlanViews[0].Name ?? "";
            }
            prefs.ExteriorDimensions = choices.ExteriorDimensionsEnabled;
            prefs.RoomDimensions = choices.RoomDimensionsEnabled;
            prefs.DoorDocumentation = choices.DoorDocumentationEnabled;
            prefs.WindowDocumentation = choices.WindowDocumentationEnabled;
            prefs.CurtainWallDocumentation = choices.CurtainWallDocumentationEnabled;
            prefs.SectionDetail = choices.SectionDetailEnabled;
            prefs.GroundSlabDetail = choices.GroundSlabDetailEnabled;
            prefs.SpecNotes = choices.SpecNotesEnabled;
            prefs.RoofOption = choices.RoofOption ?? "Generate";
            prefs.FoundationOption = choices.FoundationOption ?? "Existing";
            // The foundation type name is stored whenever a type is selected, even when the
            // foundation option is not Strip, so the selection comes back next time.
            if (_foundationTypeCombo != null && _foundationTypeCombo.SelectedItem != null)
            {
                prefs.FoundationTypeName = _foundationTypeCombo.SelectedItem.ToString();
            }
            prefs.SiteGround = choices.EnsureSiteGround;
            prefs.ElevationStyle = choices.ElevationStyle ?? "Standard";
            GalroLiaOneClickSettingsStore.Save(prefs);
        }

        /// <summary>
        /// Applies saved preferences to the already populated controls. Text selections are matched
        /// to item labels ignoring case, and an unmatched label keeps the current selection.
        /// Setting IsChecked or SelectedIndex here raises the normal change handlers, so the
        /// summary, site combo enabling and foundation type panel follow the restored values.
        /// </summary>
        private void LoadSavedSettings()
        {
            GalroLiaOneClickSettingsStore.Preferences prefs = GalroLiaOneClickSettingsStore.Load();

            if (_sheetStyle != null)
            {
                _sheetStyle.SelectedIndex = GalroLiaSheetStyleSelection.IsCustomStyle(prefs.SheetStyle) ? 1 : 0;
                // Called directly because setting an unchanged index raises no SelectionChanged,
                // as when the standard style is restored over the default.
                UpdateTitleBlockVisibility();
            }
            // An empty saved label or one no longer in the document keeps the first, preferably
            // branded, title block.
            if (!string.IsNullOrEmpty(prefs.TitleBlockLabel) && _titleBlockCombo != null)
            {
                for (int i = 0; i < _titleBlockCombo.Items.Count; i++)
                {
                    if (string.Equals(_titleBlockCombo.Items[i].ToString(), prefs.TitleBlockLabel,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        _titleBlockCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (_includeSitePlan != null)
            {
                // Applied only when at least one site view exists; otherwise the saved flag is
                // ignored and the site plan stays excluded.
                _includeSitePlan.IsChecked = prefs.IncludeSitePlan;
            }
            // Matching by name means a renamed or deleted view leaves the first view selected.
            if (_siteViewCombo != null && !string.IsNullOrEmpty(prefs.SiteViewName))
            {
                for (int i = 0; i < _siteViewCombo.Items.Count; i++)
                {
                    if (string.Equals(_siteViewCombo.Items[i].ToString(), prefs.SiteViewName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        _siteViewCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (_exteriorDimensions != null)
            {
                _exteriorDimensions.IsChecked = prefs.ExteriorDimensions;
            }
            if (_roomDimensions != null)
            {
                _roomDimensions.IsChecked = prefs.RoomDimensions;
            }
            if (_doorDocumentation != null)
            {
                _doorDocumentation.IsChecked = prefs.DoorDocumentation;
            }
            if (_windowDocumentation != null)
            {
                _windowDocumentation.IsChecked = prefs.WindowDocumentation;
            }
            if (_curtainWallDocumentation != null)
            {
                _curtainWallDocumentation.IsChecked = prefs.CurtainWallDocumentation;
            }
            if (_sectionDetail != null)
            {
                _sectionDetail.IsChecked = prefs.SectionDetail;
            }
            if (_groundSlabDetail != null)
            {
                _groundSlabDetail.IsChecked = prefs.GroundSlabDetail;
            }
            if (_specNotesEnabled != null)
            {
                _specNotesEnabled.IsChecked = prefs.SpecNotes;
            }
            if (_siteGround != null)
            {
                _siteGround.IsChecked = prefs.SiteGround;
            }
            if (_elevationStyleCombo != null)
            {
                _elevationStyleCombo.SelectedIndex =
                    string.Equals(prefs.ElevationStyle, "Presentation", StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : 0;
            }
            if (_roofCombo != null)
            {
                // A stored "Skip" is read as Existing (index 0), and any unrecognised value,
                // including null, selects Generate.
                if (string.Equals(prefs.RoofOption, "Existing", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(prefs.RoofOption, "Skip", StringComparison.OrdinalIgnoreCase))
                {
                    _roofCombo.SelectedIndex = 0;
                }
                else if (string.Equals(prefs.RoofOption, "None", StringComparison.OrdinalIgnoreCase))
                {
                    _roofCombo.SelectedIndex = 2;
                }
                else
                {
                    _roofCombo.SelectedIndex = 1;
                }
            }

            // Strip maps to 1, None to 2, anything else to Existing. Choosing Strip raises
            // FoundationCombo_SelectionChanged, which reveals the type panel.
            if (_foundationCombo != null)
            {
                if (string.Equals(prefs.FoundationOption, "Strip", StringComparison.OrdinalIgnoreCase))
                {
                    _foundationCombo.SelectedIndex = 1;
                }
                else if (string.Equals(prefs.FoundationOption, "None", StringComparison.OrdinalIgnoreCase))
                {
                    _foundationCombo.SelectedIndex = 2;
                }
                else
                {
                    _foundationCombo.SelectedIndex = 0;
                }
            }
            // Restores the foundation type by name; if the type no longer exists, the first type
            // stays selected.
            if (_foundationTypeCombo != null && !string.IsNullOrEmpty(prefs.FoundationTypeName))
            {
                for (int i = 0; i < _foundationTypeCombo.Items.Count; i++)
                {
                    if (string.Equals(_foundationTypeCombo.Items[i].ToString(), prefs.FoundationTypeName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        _foundationTypeCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the dialog, shows it modally and returns true with the choices only when
        /// ShowDialog returned true and Confirmed is set. Cancelling or closing the window returns
        /// false with choices null.
        /// </summary>
        public static bool TryShow(Document doc,
            List<FloorPlanEligibility> floors,
            List<SectionCandidate> sections,
            out SetupChoices choices)
        {
            choices = null;
            var window = new GalroLiaOneClickSetupWindow(doc, floors, sections);
            bool? result = window.ShowDialog();
            if (result != true || !window.Confirmed)
            {
                return false;
            }

            choices = window.Choices;
            return true;
        }

        /// <summary>
        /// Clears Confirmed so that TryShow returns no choices, even if an earlier CREATE attempt
        /// stopped at the title block warning.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Links a floor checkbox to its eligibility row; Create_Click reads Row.Plan to get the
        /// view id.
        /// </summary>
        private sealed class FloorRow
        {
            public FloorPlanEligibility Row;
            public CheckBox Check;
        }

        /// <summary>
        /// Links a section checkbox to its candidate; Create_Click reads Candidate.Section to get
        /// the view id.
        /// </summary>
        private sealed class SectionRow
        {
            public SectionCandidate Candidate;
            public CheckBox Check;
        }

        /// <summary>
        /// Registered only when several site views exist, so the view combo can be used only while
        /// the site plan is included.
        /// </summary>
        private void SiteIncludeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_siteViewCombo != null)
            {
                _siteViewCombo.IsEnabled = true;
            }
        }

        private void SiteIncludeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_siteViewCombo != null)
            {
                _siteViewCombo.IsEnabled = false;
            }
        }

        /// <summary>
        /// Setting each box raises its Checked handler; the final UpdateSummary also covers the
        /// case where no box changed state.
        /// </summary>
        private void SelectAllSections_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                _sectionRows[i].Check.IsChecked = true;
            }
            UpdateSummary();
        }

        private void ClearAllSections_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _sectionRows.Count; i++)
            {
                _sectionRows[i].Check.IsChecked = false;
            }
            UpdateSummary();
        }
    }
}

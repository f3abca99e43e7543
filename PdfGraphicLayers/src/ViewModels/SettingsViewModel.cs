/*
 * Edits an ordered collection of PDF overlay rules and keeps the rules grid, the group list and
 * the serialized JSON in step. Rules holds one RuleViewModel per RuleSpec. Each structural edit
 * (create, delete, move, import, regroup) changes Rules, then calls SyncGroups to make each group
 * contiguous and refresh the group names and the move-to-group menu, then calls OnChanged to
 * serialize the collection and pass the JSON to the host callback. SelectedRule is the active rule
 * for the detail panel, while SelectedRules is the grid's multi-selection, which GetTargetRules
 * prefers for operations. The _suspendGroupSync and _groupEditing flags hold off regrouping and a
 * transient empty selection while group names change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Microsoft.Win32;
using Ascon.Pilot.SDK;
using Ascon.Pilot.Theme;
using Ascon.Pilot.Theme.Controls;
using PdfGraphicLayers.FilterGrammar;
using PdfGraphicLayers.Infrastructure;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Resources;
using PdfGraphicLayers.Services;
using PdfGraphicLayers.SettingsToolbar;
using PdfTool;

namespace PdfGraphicLayers.ViewModels
{
	public sealed class SettingsViewModel : ViewModelBase
	{
		/// <summary>
		/// Upper bound in bytes for an image file read by LoadImageFromFile; a file longer than
		/// this is rejected with an error message.
		/// </summary>
		private const int MAX_IMAGE_SIZE = 512_000;

		private readonly IObjectsRepository _repository;
        private readonly IFileProvider _fileProvider;
        private readonly IPilotDialogService _dialogService;
        private readonly IAttributeFormatParser _attributeFormatParser;
        private readonly ISearchService _searchService;
		private readonly IClientInfo _clientInfo;
		/// <summary>
		/// Receives the JSON of the whole rule collection after each change; see OnChanged.
		/// </summary>
		private readonly Action<string> _onChanged;
		/// <summary>
		/// One instance is shared by every RuleViewModel created here, so all rules build filters
		/// against the same repository, parser and dialog service.
		/// </summary>
		private readonly FilterSearchExpressionContext _searchExpressionContext;

		/// <summary>
		/// Backing model; SaveToJson rebuilds its Rules list from the Rules collection, so the
		/// view-model order is the saved order.
		/// </summary>
		private RuleCollectionSpec _spec = new RuleCollectionSpec();
		private RuleViewModel _selectedRule;
		/// <summary>
		/// Grid multi-selection; it can still hold rules already removed from Rules, which
		/// GetTargetRules filters out.
		/// </summary>
		private List<RuleViewModel> _selectedRules = new List<RuleViewModel>();
		public ObservableCollection<IToolbarButtonItem> RuleToolbarItems { get; } = new ObservableCollection<IToolbarButtonItem>();
		public ObservableCollection<IToolbarButtonItem> PrivitivesToolbarItems { get; } = new ObservableCollection<IToolbarButtonItem>();
		public ObservableCollection<IToolbarButtonItem> MoveToGroupItems { get; } = new ObservableCollection<IToolbarButtonItem>();
		public ObservableCollection<string> Groups { get; } = new ObservableCollection<string>();
		/// <summary>
		/// While true, SyncGroups and RegroupView return at once, so several group assignments in a
		/// row cause a single sync afterwards.
		/// </summary>
		private bool _suspendGroupSync;
		/// <summary>
		/// True when the view supports live grouping; RegroupView then skips the manual Refresh.
		/// </summary>
		private bool _liveGrouping;

		public SettingsViewModel(IObjectsRepository repository, IFileProvider fileProvider, IPilotDialogService dialogService, IAttributeFormatParser attributeFormatParser, ISearchService searchService, IClientInfo clientInfo, Action<string> onChanged)
		{
			_repository = repository ?? throw new ArgumentNullException(nameof(repository));
			_fileProvider = fileProvider ?? throw new ArgumentNullException(nameof(fileProvider));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
			_attributeFormatParser = attributeFormatParser ?? throw new ArgumentNullException(nameof(attributeFormatParser));
			_searchService = searchService ?? throw new ArgumentNullException(nameof(searchService));
			_clientInfo = clientInfo ?? throw new ArgumentNullException(nameof(clientInfo));
			_onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
			_searchExpressionContext = new FilterSearchExpressionContext(repository, _attributeFormatParser, dialogService);

			Rules = new ObservableCollection<RuleViewModel>();
			// Subscribed before any rule is added, so every rule's PropertyChanged gets wired
			// through OnRulesCollectionChanged.
			Rules.CollectionChanged += OnRulesCollectionChanged;
			RulesView = CollectionViewSource.GetDefaultView(Rules);
			RulesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RuleViewModel.GroupDisplayName)));
			// With live grouping the view moves a rule to its new group as soon as
			// GroupDisplayName changes, without a Refresh.
			if (RulesView is ICollectionViewLiveShaping liveShaping && liveShaping.CanChangeLiveGrouping)
			{
				liveShaping.LiveGroupingProperties.Add(nameof(RuleViewModel.GroupDisplayName));
				liveShaping.IsLiveGrouping = true;
				_liveGrouping = true;
			}

			// CanExecute goes through GetTargetRules, so the command is enabled when either a grid
			// selection or an active rule exists.
			MoveToGroupCommand = new RelayCommand(p => MoveSelectedRulesToGroup(p as string), _ => GetTargetRules().Count > 0);
			// MoveToGroupCommand must already be assigned here, because each menu item captures
			// the command instance; this first build holds only the ungrouped entry.
			RebuildMoveToGroupItems(Array.Empty<string>());

			CreateRuleCommand = new RelayCommand(_ => CreateRule());
			DeleteRuleCommand = new RelayCommand(_ => DeleteSelected(), _ => SelectedRule != null);
			ExportRuleCommand = new RelayCommand(_ => ExportRule(), _ => SelectedRule != null);
			ImportRuleCommand = new RelayCommand(_ => ImportRule());

			MoveRuleUpCommand = new RelayCommand(_ => MoveSelectedRules(-1), _ => CanMoveSelectedRules(-1));
			MoveRuleDownCommand = new RelayCommand(_ => MoveSelectedRules(1), _ => CanMoveSelectedRules(1));
			RunCommand = new RelayCommand(_ => Run(), _ => SelectedRule != null);

			RuleToolbarItems.Add(new ToolbarButtonItem("tbiCreate") { Command = CreateRuleCommand, Header = Strings.BtnCreate, Hint = Strings.BtnCreate, Icon = ImageSources.Instance.GetIcon("AddRuleIcon") });
			RuleToolbarItems.Add(new ToolbarButtonItem("tbiDeleteItem") { Command = DeleteRuleCommand, Header = Strings.BtnDelete, Hint = Strings.BtnDelete, Icon = ImageSources.Instance.GetIcon("RemoveRuleIcon") });
			RuleToolbarItems.Add(new ToolbarButtonItem("tbiMoveUpItem") { Command = MoveRuleUpCommand, Header = Strings.MoveRuleUp, Hint = Strings.MoveRuleUp, Icon = ImageSources.Instance.GetIcon("MoveUpIcon") });
			RuleToolbarItems.Add(new ToolbarButtonItem("tbiMoveDownItem") { Command = MoveRuleDownCommand, Header = Strings.MoveRuleDown, Hint = Strings.MoveRuleDown, Icon = ImageSources.Instance.GetIcon("MoveDownIcon") });
			RuleToolbarItems.Add(new ToolbarMenuButtonItem("tbiMoveToGroupItem", MoveToGroupItems) { Header = Strings.MoveToGroup, Hint = Strings.MoveToGroup, Icon = ImageSources.Instance.GetIcon("MoveToGroupIcon") });
			RuleToolbarItems.Add(new ToolbarButtonItem("tbiExportItem") { Command = ExportRuleCommand, Header = Strings.ExportRule, Hint = Strings.ExportRule, Icon = Icons.Instance.ExportIcon });
			RuleToolbarItems.Add(new ToolbarButtonItem("tbiImportItem") { Command = ImportRuleCommand, Header = Strings.ImportRule, Hint = Strings.ImportRule, Icon = Icons.Instance.ImportIcon });
			RuleToolbarItems.Add(new ToolbarButtonItem("tbiRunItem") { Command = RunCommand, Header = Strings.RunRule, Hint = Strings.RunRule, Icon = Icons.Instance.PlayIcon });

			// Primitive kinds are passed to RuleViewModel.AddPrimitive as string keys; all these
			// commands are disabled while no rule is active.
			AddTextCommand = new RelayCommand(_ => SelectedRule?.AddPrimitive("text"), _ => SelectedRule != null);
			AddRectCommand = new RelayCommand(_ => SelectedRule?.AddPrimitive("rect"), _ => SelectedRule != null);
			AddEllipseCommand = new RelayCommand(_ => SelectedRule?.AddPrimitive("ellipse"), _ => SelectedRule != null);
			AddLineCommand = new RelayCommand(_ => SelectedRule?.AddPrimitive("line"), _ => SelectedRule != null);
			AddPolylineCommand = new RelayCommand(_ => SelectedRule?.AddPrimitive("polyline"), _ => SelectedRule != null);
			AddImageCommand = new RelayCommand(_ => SelectedRule?.AddPrimitive("image"), _ => SelectedRule != null);
			AddBarcodeCommand = new RelayCommand(_ => SelectedRule?.AddPrimitive("barcode"), _ => SelectedRule != null);

			PrivitivesToolbarItems.Add(new ToolbarButtonItem("tbiText") { Command = AddTextCommand, Header = Strings.BtnAdd_text, Icon = ImageSources.Instance.GetIcon("TextIcon") });
			PrivitivesToolbarItems.Add(new ToolbarButtonItem("tbiRect") { Command = AddRectCommand, Header = Strings.BtnAdd_rect, Icon = ImageSources.Instance.GetIcon("RectIcon") });
			PrivitivesToolbarItems.Add(new ToolbarButtonItem("tbiEllipse") { Command = AddEllipseCommand, Header = Strings.BtnAdd_ellipse, Icon = ImageSources.Instance.GetIcon("EllipseIcon") });
			PrivitivesToolbarItems.Add(new ToolbarButtonItem("tbiLine") { Command = AddLineCommand, Header = Strings.BtnAdd_line, Icon = ImageSources.Instance.GetIcon("LineIcon") });
			PrivitivesToolbarItems.Add(new ToolbarButtonItem("tbiPolyline") { Command = AddPolylineCommand, Header = Strings.BtnAdd_polyline, Icon = ImageSources.Instance.GetIcon("PolylineIcon") });
			PrivitivesToolbarItems.Add(new ToolbarButtonItem("tbiImage") { Command = AddImageCommand, Header = Strings.BtnAdd_image, Icon = ImageSources.Instance.GetIcon("ImageIcon") });
			PrivitivesToolbarItems.Add(new ToolbarButtonItem("tbiBarcode") { Command = AddBarcodeCommand, Header = Strings.BtnAdd_barcode, Icon = ImageSources.Instance.GetIcon("BarcodeIcon") });

			// The parameter is the image primitive whose Base64 gets replaced; any other parameter
			// type becomes null and the call does nothing.
			LoadImageFromFileCommand = new RelayCommand(p => LoadImageFromFile(p as ImagePrimitiveSpec), _ => SelectedRule != null);
			RemovePrimitiveCommand = new RelayCommand(p => SelectedRule?.RemovePrimitive(p as PrimitiveSpec), _ => SelectedRule != null);
		}

		public ICollectionView RulesView { get; }
		public FilterSearchExpressionContext SearchExpressionContext => _searchExpressionContext;

		public ObservableCollection<RuleViewModel> Rules { get; }

		public RuleViewModel SelectedRule
		{
			get => _selectedRule;
			set
			{
				// Group header editing blurs/commits the current text field while
				// the collection is being reshaped. That commit can transiently
				// report an empty selection after the list changed. Ignore only
				// that transient empty result and preserve the active rule;
				// explicit selection clicks leave edit mode before reaching here.
				if (value == null && _groupEditing && _selectedRule != null && Rules.Contains(_selectedRule))
					return;

				Set(ref _selectedRule, value);
			}
		}

		/// <summary>
		/// The full selection of the rules grid (may contain several rules).
		/// Rule operations use it; <see cref="SelectedRule"/> stays the
		/// "active" rule shown in the detail panel.
		/// </summary>
		public IReadOnlyList<RuleViewModel> SelectedRules => _selectedRules;

		/// <summary>
		/// The view passes the grid's selected items; null clears the selection. ToList takes a
		/// snapshot, so later changes to the source sequence are not seen.
		/// </summary>
		public void SetSelectedRules(IEnumerable<RuleViewModel> rules)
		{
			_selectedRules = rules != null ? rules.ToList() : new List<RuleViewModel>();
			OnPropertyChanged(nameof(SelectedRules));
		}

		/// <summary>
		/// Rules to operate on: the grid selection, or the active rule if
		/// the grid selection is empty.
		/// </summary>
		private List<RuleViewModel> GetTargetRules()
		{
			// Iterating Rules instead of _selectedRules returns targets in collection order, top
			// to bottom, whatever the click order, and drops rules no longer present; the move
			// logic relies on this order.
			var result = Rules.Where(r => _selectedRules.Contains(r)).ToList();
			if (result.Count == 0 && SelectedRule != null)
				result.Add(SelectedRule);
			return result;
		}

		public RelayCommand CreateRuleCommand { get; }
		public RelayCommand ExportRuleCommand { get; }
		public RelayCommand ImportRuleCommand { get; }
		public RelayCommand DeleteRuleCommand { get; }
		public RelayCommand MoveToGroupCommand { get; }
		public RelayCommand MoveRuleUpCommand { get; }
		public RelayCommand MoveRuleDownCommand { get; }

		public RelayCommand AddTextCommand { get; }
		public RelayCommand AddRectCommand { get; }
		public RelayCommand AddEllipseCommand { get; }
		public RelayCommand AddLineCommand { get; }
		public RelayCommand AddPolylineCommand { get; }
		public RelayCommand AddImageCommand { get; }
		public RelayCommand AddBarcodeCommand { get; }
		public RelayCommand LoadImageFromFileCommand { get; }
		public RelayCommand RemovePrimitiveCommand { get; }
		public RelayCommand RunCommand { get; }


		/// <summary>
		/// Reads the chosen file whole and stores it as Base64 on the primitive; a cancelled dialog
		/// or an oversized file leaves the primitive unchanged.
		/// </summary>
		private void LoadImageFromFile(ImagePrimitiveSpec img)
		{
			if (img == null) return;

			var dlg = new OpenFileDialog
			{
				Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*"
			};

			if (dlg.ShowDialog() != true)
				return;

			var bytes = File.ReadAllBytes(dlg.FileName);
			// The length check runs on the bytes already read; above MAX_IMAGE_SIZE an error box
			// is shown and Base64 is not touched.
			if(bytes.Length > MAX_IMAGE_SIZE)
			{
				MessageBox.Show("Размер изображения не должен превышать 500 КБ", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			img.Base64 = Convert.ToBase64String(bytes);
		}

		/// <summary>
		/// The new rule joins the active rule's group, or none, is enabled, uses the document data
		/// source with an empty filter, and overlays page "1" at the bottom-right corner offset by
		/// 10,10 with no primitives.
		/// </summary>
		private void CreateRule()
		{
			var name = GenerateUniqueName();
			var model = new RuleSpec
			{
				Name = name,
				Group = SelectedRule?.Group ?? string.Empty,
				IsEnabled = true,
				DataSource = RuleDataSource.document,
				FilterString = string.Empty,
				Overlay = new OverlaySpec
				{
					Pages = "1",
					Placement = new PlacementSpec
					{
						Mode = PlacementMode.corner,
						Corner = PageCorner.bottomRight,
						Offset = new[] { 10.0, 10.0 },
						Text = string.Empty,
						Occurrence = MarkerOccurrence.first
					},
					Primitives = new List<PrimitiveSpec>()
				}
			};
			_spec.Rules.Add(model);
			var vm = new RuleViewModel(model, _searchExpressionContext, OnChanged);
			Rules.Add(vm);
			// The rule was appended at the end; SyncGroups moves it next to the other rules of its
			// group before it is selected.
			SyncGroups();
			SelectedRule = vm;
			OnChanged();
		}

		private void DeleteSelected()
		{
			var targets = GetTargetRules();
			if (targets.Count == 0) return;
			// Index of the topmost removed rule, used to choose its successor. Example: Rules
			// A,B,C,D with B and C removed gives oldIndex 1, and after removal Rules[1] is D.
			var oldIndex = Rules.IndexOf(targets[0]);
			foreach (var target in targets)
			{
				Rules.Remove(target);
				_spec.Rules.Remove(target.Model);
			}
			SetSelectedRules(null);
			SyncGroups();
			if (Rules.Count == 0)
				SelectedRule = null;
			else
			{
				// Clamp for removals at the end: removing C and D from A,B,C,D gives oldIndex 2,
				// clamped to 1, so B is selected.
				if (oldIndex >= Rules.Count) oldIndex = Rules.Count - 1;
				if (oldIndex < 0) oldIndex = 0;
				SelectedRule = Rules[oldIndex];
			}
			OnChanged();
		}

		/// <summary>
		/// A move is allowed only if all targets share one group and the neighbour just past the
		/// block in the move direction exists and is in that same group, so rules never cross a
		/// group boundary.
		/// </summary>
		private bool CanMoveSelectedRules(int offset)
		{
			var targets = GetTargetRules();
			if (targets.Count == 0)
				return false;

			var group = targets[0].Group;
			if (targets.Any(t => !RuleGroups.AreEqual(t.Group, group)))
				return false;

			// Moving up targets the rule above the first selected, moving
			// down the rule below the last selected.
			var boundary = offset < 0 ? Rules.IndexOf(targets[0]) : Rules.IndexOf(targets[targets.Count - 1]);
			// Example: targets at indices 3 and 4 moving down give boundary 4 and target 5; the
			// move is allowed only if index 5 exists and is in the same group.
			var target = boundary + offset;
			if (target < 0 || target >= Rules.Count)
				return false;

			return RuleGroups.AreEqual(Rules[target].Group, group);
		}

		private void MoveSelectedRules(int offset)
		{
			if (!CanMoveSelectedRules(offset))
				return;

			var targets = GetTargetRules();
			// Indices are captured before any move; the processing order below keeps them valid.
			// Example moving up from 2 and 3: Move(2,1) puts the first target at 1 and the
			// neighbour at 2, then Move(3,2) puts the second target at 2 and the neighbour at 3.
			var indices = targets.Select(t => Rules.IndexOf(t)).ToList();

			if (offset < 0)
			{
				// Moving up: process from top to bottom so neighbours shift up.
				foreach (var index in indices)
					Rules.Move(index, index - 1);
			}
			else
			{
				// Moving down: process from bottom to top so neighbours shift down.
				for (var i = indices.Count - 1; i >= 0; i--)
					Rules.Move(indices[i], indices[i] + 1);
			}
			// Re-asserts the grid selection with the same rules so it follows them to their new
			// positions.
			SetSelectedRules(targets);
			OnChanged();
		}

		/// <summary>
		/// Keeps one PropertyChanged subscription per rule in Rules so group edits reach
		/// OnRulePropertyChanged. Clear raises a Reset without OldItems, which is why LoadFromJson
		/// unsubscribes by hand.
		/// </summary>
		private void OnRulesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (RuleViewModel vm in e.OldItems)
					vm.PropertyChanged -= OnRulePropertyChanged;
			}

			if (e.NewItems != null)
			{
				foreach (RuleViewModel vm in e.NewItems)
					vm.PropertyChanged += OnRulePropertyChanged;
			}
		}

		/// <summary>
		/// Only Group changes affect the layout; other rule edits are reported through the
		/// OnChanged delegate each rule receives.
		/// </summary>
		private void OnRulePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(RuleViewModel.Group))
				RegroupView();
		}

		private void RegroupView()
		{
			if (_suspendGroupSync)
				return;

			if (_liveGrouping)
			{
				// Live grouping regroups the view by itself; no manual refresh.
				return;
			}
			// Refresh recomputes the groups when live grouping is unavailable; the selection is
			// captured first so it can be restored.
			var previous = SelectedRule;
			RulesView.Refresh();
			// Group reshaping may drop the current selection when the rule is
			// dragged across groups; restore it so editors keep working.
			if (previous != null && Rules.Contains(previous))
				SelectedRule = previous;
		}

		/// <summary>
		/// True between BeginGroupEdit and CommitGroupEdit; the SelectedRule setter uses it to
		/// ignore the transient null.
		/// </summary>
		private bool _groupEditing;

		/// <summary>
		/// Called when the user starts editing a group name in the rules grid.
		/// </summary>
		public void BeginGroupEdit() => _groupEditing = true;

		/// <summary>
		/// Called when group name editing ends: normalizes rule order by the
		/// (possibly new) group names.
		/// </summary>
		public void CommitGroupEdit()
		{
			_groupEditing = false;
			SyncGroups();
			// The grid leaves edit mode asynchronously right after the commit:
			// the edited row could keep the selection afterwards. Re-assert the
			// current selection so the grid reselects the same rule once editing
			// has ended.
			OnPropertyChanged(nameof(SelectedRule));
		}

		/// <summary>
		/// The order matters: reorder Rules so groups are contiguous, then refresh group names and
		/// the menu, then regroup the view. LoadFromJson passes notifyChanged false so loading does
		/// not report a change back to the host.
		/// </summary>
		private void SyncGroups(bool notifyChanged = true)
		{
			if (_suspendGroupSync) return;

			bool normalized = NormalizeRuleOrder();
			RefreshGroups();
			RegroupView();
			if (normalized && notifyChanged) OnChanged();
		}

		/// <summary>
		/// Returns whether any rule moved. Example: rules r1..r4 in groups A,B,A,C give group order
		/// A,B,C and target r1,r3,r2,r4; Move(2,1) shifts r3 up and true is returned. The order
		/// inside a group is preserved.
		/// </summary>
		private bool NormalizeRuleOrder()
		{
			if (Rules.Count < 2)
				return false;

			// Collect distinct groups in the order of their first appearance, then
			// stably reorder rules so that each group is contiguous.
			var orderedGroups = new List<string>();
			var byGroup = new Dictionary<string, List<RuleViewModel>>(StringComparer.Ordinal);
			foreach (var vm in Rules)
			{
				// Null and empty groups share the "" bucket, so ungrouped rules form one block
				// placed where the first ungrouped rule appears.
				var group = vm.Group ?? string.Empty;
				if (!byGroup.TryGetValue(group, out var bucket))
				{
					bucket = new List<RuleViewModel>();
					byGroup[group] = bucket;
					orderedGroups.Add(group);
				}
				bucket.Add(vm);
			}

			if (orderedGroups.Count < 2)
				return false;

			bool reordered = false;
			// Positions before i are already final when i is processed, so IndexOf(target[i]) is
			// always at or after i and each Move pulls the rule up into place.
			var target = orderedGroups.SelectMany(g => byGroup[g]).ToList();
			for (var i = 0; i < target.Count; i++)
			{
				if (!ReferenceEquals(Rules[i], target[i]))
				{
					Rules.Move(Rules.IndexOf(target[i]), i);
					reordered = true;
				}
			}
			return reordered;
		}

		/// <summary>
		/// Builds the sorted list of named groups (ungrouped excluded), deduplicated ordinally and
		/// sorted by the current culture. Groups is updated in place rather than replaced, so bound
		/// views keep the same collection instance.
		/// </summary>
		private void RefreshGroups()
		{
			var fresh = Rules
				.Select(r => r.Group)
				.Where(g => !string.IsNullOrEmpty(g))
				.Distinct(StringComparer.Ordinal)
				.OrderBy(g => g, StringComparer.CurrentCulture)
				.ToList();

			if (fresh.SequenceEqual(Groups, StringComparer.Ordinal))
				return;

			// Stale names are removed back to front so the remaining indices stay valid.
			for (var i = Groups.Count - 1; i >= 0; i--)
			{
				if (!fresh.Contains(Groups[i], StringComparer.Ordinal))
					Groups.RemoveAt(i);
			}

			// With Groups reduced to a subset of fresh in the same order, each missing name is
			// inserted at its index. Example: Groups A,C and fresh A,B,C: at i=1, C differs from
			// B, so B is inserted, giving A,B,C.
			for (var i = 0; i < fresh.Count; i++)
			{
				if (i >= Groups.Count)
					Groups.Add(fresh[i]);
				else if (!string.Equals(Groups[i], fresh[i], StringComparison.Ordinal))
					Groups.Insert(i, fresh[i]);
			}

			// Reached only when the list actually changed, because of the early return above.
			RebuildMoveToGroupItems(fresh);
		}

		/// <summary>
		/// The first entry moves rules out of any group by passing an empty string; one entry per
		/// named group follows.
		/// </summary>
		private void RebuildMoveToGroupItems(IReadOnlyList<string> groups)
		{
			MoveToGroupItems.Clear();
			MoveToGroupItems.Add(new ToolbarButtonItem("tbiMoveToNoGroup")
			{
				Header = Strings.UngroupedRules,
				Hint = Strings.UngroupedRules,
				Command = MoveToGroupCommand,
				CommandParameter = string.Empty
			});

			foreach (var group in groups)
			{
				MoveToGroupItems.Add(new ToolbarButtonItem("tbiMoveToGroup_" + group)
				{
					Header = group,
					Hint = group,
					Command = MoveToGroupCommand,
					CommandParameter = group
				});
			}
		}

		private void MoveSelectedRulesToGroup(string group)
		{
			var targets = GetTargetRules();
			if (targets.Count == 0)
				return;

			// The flag stops each Group assignment from triggering its own regroup; finally clears
			// it even if a setter throws, and a single SyncGroups runs afterwards.
			var normalized = RuleGroups.Normalize(group);
			_suspendGroupSync = true;
			try
			{
				foreach (var target in targets)
					target.Group = normalized;
			}
			finally
			{
				_suspendGroupSync = false;
			}

			SyncGroups();
			// The selection is set again after SyncGroups, which may have moved the rules.
			SetSelectedRules(targets);
		}

		/// <summary>
		/// Replaces _spec and all view models; subscriptions are removed by hand because Clear does
		/// not report old items. The first rule becomes active, or none when empty, and the host is
		/// not notified.
		/// </summary>
		public void LoadFromJson(string json)
		{
			_spec = RuleCollectionJson.Instance.LoadFromJson(json);
			foreach (var r in Rules)
				r.PropertyChanged -= OnRulePropertyChanged;
			Rules.Clear();
			foreach (var rule in _spec.Rules)
				Rules.Add(new RuleViewModel(rule, _searchExpressionContext, OnChanged));
			SyncGroups(notifyChanged: false);
			SelectedRule = Rules.FirstOrDefault();
		}

		public string SaveToJson()
		{
			// The Rules order is authoritative; rewriting _spec.Rules from it makes moves, deletes
			// and imports persist.
			_spec.Rules = Rules.Select(r => r.Model).ToList();
			return RuleCollectionJson.Instance.SaveToJson(_spec);
		}

		private void OnChanged()
		{
			// RuleViewModel instances reach this through the delegate they were given, so any rule
			// edit also serializes the whole collection.
			_onChanged(SaveToJson());
		}

		/// <summary>
		/// Applies the target rules to one chosen document's PDF from its actual file snapshot,
		/// writes the result to a temp file and opens it with the shell's default handler.
		/// Cancelling or choosing more than one document returns silently; a null output shows a
		/// warning instead.
		/// </summary>
		private void Run()
		{
			var targets = GetTargetRules();
			if (targets.Count == 0) return;

			var options = _dialogService.NewOptions()
				.WithAllowMultiSelect(false)
				.WithOkButtonCaption(Strings.Choose)
				.WithCaption(Strings.ChoosePdfDocument);

			var results = _dialogService.ShowDocumentsSelectorDialog(options)?.ToList();

			if (results == null || results.Count != 1)
				return;

			var doc = results.First();

			var file = doc.GetPdfFile(doc.ActualFileSnapshot.Created);

			using (var pdfOriginal = _fileProvider.OpenRead(file))
			using (var output = StampApplier.Run(doc, doc.ActualFileSnapshot.Created, pdfOriginal, _fileProvider, _attributeFormatParser, _repository, _searchService, _dialogService, _clientInfo, targets.Select(r => r.Model).ToList(), false))
			{
				if (output == null)
				{
					MessageBox.Show(Strings.NoOverlaysText, Strings.NoOverlaysTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				// A GUID file name keeps runs from overwriting each other's temp output.
				var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + StampApplier.PDF_EXTENSION);

				using (var fs = File.Create(tempPath))
					output.CopyTo(fs);

				Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
			}
		}

		private void ExportRule()
		{
			var targets = GetTargetRules();
			if (targets.Count == 0) return;

			// Only the targeted rules are serialized, and this happens before the dialog opens.
			var json = RuleCollectionJson.Instance.SaveRulesToJson(targets.Select(r => r.Model).ToList());

			var dialog = new SaveFileDialog
			{
				Title = Strings.DlgSaveTitle,
				Filter = Strings.DlgFilterJson,
				AddExtension = true,
				DefaultExt = ".json"
			};

			if (dialog.ShowDialog() != true)
				return;

			File.WriteAllText(dialog.FileName, json);
		}

		private void ImportRule()
		{
			var dialog = new OpenFileDialog
			{
				Title = Strings.DlgOpenTitle,
				Filter = Strings.DlgFilterJson,
				AddExtension = true,
				DefaultExt = ".json"
			};

			if (dialog.ShowDialog() != true)
				return;
			
			string text = File.ReadAllText(dialog.FileName);

			IReadOnlyList<RuleSpec> rules;
			// Any parse exception is treated like an empty result, so both cases show the same
			// error box.
			try
			{
				rules = RuleCollectionJson.Instance.LoadRulesFromJson(text);
			} 
			catch (Exception)
			{
				rules = Array.Empty<RuleSpec>();
			}

			if (rules.Count == 0)
			{
				MessageBox.Show("Ошибка при чтении спецификации правила", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			var imported = new List<RuleViewModel>();
			foreach (var rule in rules)
			{
				// Each imported rule is added before the next name is generated, so clashes
				// between rules from the same file are also renamed.
				rule.Name = GenerateUniqueName(rule.Name);
				var vm = new RuleViewModel(rule, SearchExpressionContext, OnChanged);
				Rules.Add(vm);
				imported.Add(vm);
			}

			SyncGroups();
			SetSelectedRules(imported);
			// The imported rules become the grid selection and the last one becomes active.
			SelectedRule = imported[imported.Count - 1];
			OnChanged();
		}

		/// <summary>
		/// Tries the localized template with 1, 2, 3 and so on, comparing names case-insensitively.
		/// Example: if names formatted with 1 and 2 already exist, the one formatted with 3 is
		/// returned.
		/// </summary>
		private string GenerateUniqueName()
		{
			var index = 1;
			while (true)
			{
				var template = Strings.RuleNameTemplate;
				var candidate = string.Format(template, index);
				if (!Rules.Any(r => string.Equals(r.Name, candidate, StringComparison.OrdinalIgnoreCase)))
					return candidate;
				index++;
			}
		}

		private string GenerateUniqueName(string desiredName)
		{
			if (!Rules.Any(r => string.Equals(r.Name, desiredName, StringComparison.OrdinalIgnoreCase)))
				return desiredName;

			// Braces in the name are doubled so string.Format keeps them as text. Example: "Stamp
			// {x}" becomes the template "Stamp {{x}} ({0})", which formats to "Stamp {x} (1)".
			var template = desiredName.Replace("{", "{{").Replace("}", "}}") + " ({0})";
			var index = 1;
			while (true)
			{
				var candidate = string.Format(template, index);
				if (!Rules.Any(r => string.Equals(r.Name, candidate, StringComparison.OrdinalIgnoreCase)))
					return candidate;
				index++;
			}
		}
	}
}

/*
 * Plugs PDF graphic layers into the host through three exported roles: a settings page, a PDF
 * stamper and a context menu for the object view. The settings page edits a JSON rule collection,
 * which is stored through the injected setting value provider. Stamping reads the rule JSON back
 * from personal settings and keeps only enabled rules. StampApplier then builds the overlays and
 * replaces the outgoing PDF bytes. Moved stamps are saved as "<stampId>.layer.sys" files in the
 * document's version snapshot, which StampApplier reads back as position overrides. The menu can
 * delete those files or run LayersInjector on the selection, and every batch of edits goes through
 * a single `_modifier.Apply()`.
 */
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Menu;
using Ascon.Pilot.Theme;
using PdfGraphicLayers.FilterGrammar;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Resources;
using PdfGraphicLayers.Services;
using PdfGraphicLayers.ViewModels;
using PdfTool;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using IDataObject = Ascon.Pilot.SDK.IDataObject;

namespace PdfGraphicLayers
{
    [Export(typeof(ISettingsFeature2))]
    [Export(typeof(IPdfStamper))]
    [Export(typeof(IMenu<ObjectsViewContext>))]
    public class PdfGraphicLayers : IPdfStamper, ISettingsFeature2, IMenu<ObjectsViewContext>
    {
        private readonly IObjectsRepository _repository;
        private readonly IPilotDialogService _dialogService;
        private readonly IFileProvider _fileProvider;
        private readonly IAttributeFormatParser _attributeFormatParser;
        private readonly ISearchService _searchService;
        private readonly IPersonalSettings _personalSettings;
        private readonly IObjectModifier _modifier;
        private readonly IClientInfo _clientInfo;
        private readonly LayersInjector _injector;
        /// <summary>
        /// Stays null until the host calls SetValueProvider, which is why every use goes through
        /// `?.`.
        /// </summary>
        private ISettingValueProvider _settingValueProvider;

        /// <summary>
        /// Suffix for stamp position files. StampApplier strips it to get the primitive id, so
        /// "X.layer.sys" becomes override key "X".
        /// </summary>
        public const string STAMP_POSITION_FILE_EXT = ".layer.sys";
        public const string FEATURE_KEY = "GraphicLayerSettings-D6FFED45-F584-41A3-A567-64A7213409C5";
        public const string CLEAR_STAMP_POSITIONS_MENU_ITEM = "miClearStampPositions";
        public const string INJECT_LAYERS_MENU_ITEM = "miInjectPdfGraphicLayers";

        [ImportingConstructor]
        public PdfGraphicLayers(IObjectsRepository repository, IPilotDialogService dialogService, IFileProvider fileProvider, IAttributeFormatParser attributeFormatParser, ISearchService searchService, IPersonalSettings personalSettings, IObjectModifier modifier, IClientInfo clientInfo)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _fileProvider = fileProvider ?? throw new ArgumentNullException(nameof(fileProvider));
            _attributeFormatParser = attributeFormatParser ?? throw new ArgumentNullException(nameof(attributeFormatParser));
            _searchService = searchService ?? throw new ArgumentNullException(nameof(searchService));
            _personalSettings = personalSettings ?? throw new ArgumentNullException(nameof(personalSettings));
            _modifier = modifier ?? throw new ArgumentNullException(nameof(modifier));
            _clientInfo = clientInfo ?? throw new ArgumentNullException(nameof(clientInfo));
            // The injector gets the same host services, so menu injection and print stamping share
            // one rule source through LayersInjector.ReadSettingValue.
            _injector = new LayersInjector(repository, fileProvider, attributeFormatParser, searchService, dialogService, clientInfo, personalSettings);
        }

        public void SetValueProvider(ISettingValueProvider settingValueProvider)
        {
            _settingValueProvider = settingValueProvider;
        }

        public string Key => FEATURE_KEY;
        public string Title => Strings.SettingsTitle;


        public FrameworkElement Editor
        {
            get
            {
                // The callback captures this local, so edits reach the provider only once loading
                // is finished. If LoadFromJson raises change callbacks, they are not written back
                // as a new setting value.
                var loaded = false;
                var vm = new SettingsViewModel(_repository, _fileProvider, _dialogService, _attributeFormatParser, _searchService, _clientInfo,
                    (json) =>
                    {
                        if (loaded)
                        {
                            _settingValueProvider?.SetValue(json);
                        }
                    });
                // With no provider or an empty value, the view model keeps its defaults and
                // nothing is loaded.
                var json = _settingValueProvider?.GetValue();
                if (!string.IsNullOrEmpty(json))
                {
                    vm.LoadFromJson(json);
                }
                loaded = true;
                return new SettingsView() {  DataContext = vm };
            }
        }

        /// <summary>
        /// Any stored string is accepted; the rule JSON is only parsed when stamping.
        /// </summary>
        public bool IsValid(string settingsItemValue)
        {
            return true;
        }

        /// <summary>
        /// Stamps are offered whenever any rule JSON is stored, even if no rule ends up producing
        /// an overlay. In that case AddStamps leaves the stream untouched.
        /// </summary>
        public bool CanAddStamps(PdfDocumentContext context)
        {
            return !string.IsNullOrEmpty(ReadSettingValue());
        }

        public void AddStamps(Stream stream, PdfStamperMode mode, PdfDocumentContext context)
        {
            // Print mode is the only case that flattens the layers. A null result means nothing
            // new to apply, and the caller's stream keeps its original bytes. Otherwise the stream
            // is truncated and refilled from the result, which StampApplier rewinds to position 0,
            // so the target stream must allow SetLength.
            using (var appliedStream = AddStamps(context.Document, context.Version, stream, mode == PdfStamperMode.Print))
            {
                if (appliedStream == null)
                {
                    return;
                }
                stream.SetLength(0);
                appliedStream.CopyTo(stream);
            }
        }

        private MemoryStream AddStamps(IDataObject document, DateTime version, Stream stream, bool flatten)
        {
            var json = ReadSettingValue();
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // Disabled rules are dropped here; the remaining rules keep their JSON order, which is
            // the order in which overlays are added.
            var rules = RuleCollectionJson.Instance.LoadFromJson(json).Rules.Where(x => x.IsEnabled).ToList();
            return StampApplier.Run(document, version, stream, _fileProvider, _attributeFormatParser, _repository, _searchService, _dialogService, _clientInfo, rules, flatten);
        }

        private string ReadSettingValue()
        {
            return LayersInjector.ReadSettingValue(_personalSettings);
        }

        /// <summary>
        /// Stores a moved stamp's coordinates as a file named after the stamp id in the snapshot
        /// for the context version. An existing file is replaced with the existing file's Created
        /// time passed along, and a missing file is added.
        /// </summary>
        public void OnStampPositionChanged(StampPositionArgs args)
        {
            var filesSnapshot = Tools.GetFilesSnapshot(args.Context.Document, args.Context.Version);
            // The name must match exactly, so each stamp id maps to at most one position file.
            var stampPositionFile = filesSnapshot.Files.FirstOrDefault(n => n.Name.Equals($"{args.StampId}{STAMP_POSITION_FILE_EXT}"));
            var builder = _modifier.Edit(args.Context.Document);
            var stream = Tools.GetStreamFromStampData(new StampPosition() { X = args.X, Y = args.Y });
            Guid newFileId = new Guid();

            if (stampPositionFile != null)
            {
                builder.ReplaceFileInSnapshot(filesSnapshot.Created, stampPositionFile.Id, stampPositionFile.Name, stream,
                    stampPositionFile.Created, DateTime.Now, DateTime.Now);
            }
            else
            {
                builder.AddFileInSnapshot(args.Context.Version, $"{args.StampId}{STAMP_POSITION_FILE_EXT}", stream, DateTime.Now, DateTime.Now, DateTime.Now, ref newFileId);
            }

            // Nothing is persisted until Apply commits the edit started above.
            _modifier.Apply();
        }

        public void Build(IMenuBuilder builder, ObjectsViewContext context)
        {
            // Items are inserted three slots before the end of the menu. For example, a menu with
            // Count 5 gives position 2, and one with Count 2 gives 0. The inject item takes
            // startPos and the post-increment puts the clear item right after it.
            var startPos = builder.Count - 3 >= 0 ? builder.Count - 3 : 0;
            var rules = _injector.GetInjectableRules();
            // The inject item needs at least one injectable rule and at least one selected object
            // with something to inject. The `rules.Any()` check comes first so objects aren't
            // scanned when no rule qualifies.
            if (rules.Any() && context.SelectedObjects.Any(x => _injector.HasSomethingToInject(x, rules)))
            {
                builder.AddItem(INJECT_LAYERS_MENU_ITEM, startPos++).WithHeader(Strings.InjectLayers).WithIcon(ImageSources.Instance.GetIcon("InjectLayersIcon"));
            }
            // The clear item appears only when a selected object has at least one ".layer.sys"
            // file.
            if (!GetDocumentsWithChangedStampPosition(context).Any())
            {
                return;
            }
            builder.AddItem(CLEAR_STAMP_POSITIONS_MENU_ITEM, startPos).WithHeader(Strings.ClearStampPositions).WithIcon(Icons.Instance.DiscardIcon);
        }

        /// <summary>
        /// Dispatches on the item name; names other than the two constants do nothing.
        /// </summary>
        public void OnMenuItemClick(string name, ObjectsViewContext context)
        {
            if (name == INJECT_LAYERS_MENU_ITEM)
            {
                InjectLayers(context);
                return;
            }
            if (name != CLEAR_STAMP_POSITIONS_MENU_ITEM)
            {
                return;
            }
            // Position files are taken from each object's current Files. All removals across all
            // documents are committed by the single Apply below.
            foreach (var doc in GetDocumentsWithChangedStampPosition(context))
            {
                var files = GetStampPositionFiles(doc);
                var builder = _modifier.Edit(doc);
                foreach (var file in files)
                {
                    builder.RemoveFile(file.Id);
                }
            }
            _modifier.Apply();
        }

        /// <summary>
        /// Tries every selected object. Signed objects get a warning balloon each and are not
        /// counted. Apply runs only if at least one object was injected. When nothing was injected,
        /// including the case where every object was signed, an info balloon follows any warnings.
        /// </summary>
        private void InjectLayers(ObjectsViewContext context)
        {
            var rules = _injector.GetInjectableRules();
            var modifiedCount = 0;
            foreach (var obj in context.SelectedObjects)
            {
                var result = _injector.Inject(_modifier, obj, rules);
                if (result == InjectResult.Injected)
                {
                    modifiedCount++;
                }
                else if (result == InjectResult.Signed)
                {
                    _dialogService.ShowBalloon(Strings.InjectLayers, string.Format(Strings.InjectLayersSigned, obj.DisplayName), PilotBalloonIcon.Warning);
                }
            }
            if (modifiedCount > 0)
            {
                _modifier.Apply();
            }
            else
            {
                _dialogService.ShowBalloon(Strings.InjectLayers, Strings.InjectLayersNothing, PilotBalloonIcon.Info);
            }
        }

        private IReadOnlyList<IDataObject> GetDocumentsWithChangedStampPosition(ObjectsViewContext context)
        {
            return context.SelectedObjects.Where(x => GetStampPositionFiles(x).Any()).ToList();
        }

        private IReadOnlyList<IFile> GetStampPositionFiles(IDataObject obj)
        {
            return obj.Files.Where(x => x.Name.EndsWith(STAMP_POSITION_FILE_EXT)).ToList();
        }
    }
}

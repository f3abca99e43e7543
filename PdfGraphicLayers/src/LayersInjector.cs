/*
 * Stamps a document's PDF using rules kept as JSON in common personal settings, and stores the
 * stamped file in a new file snapshot of the document. GetInjectableRules loads and filters the
 * rules. HasSomethingToInject answers in advance whether any rule would still apply. Inject runs
 * StampApplier.Run and rebuilds the snapshot. Every file is copied fully into a memory stream
 * before use. Overlay names read from a PDF are cached per file id for the life of the injector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascon.Pilot.SDK;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Resources;
using PdfGraphicLayers.Services;

namespace PdfGraphicLayers
{
    /// <summary>
    /// Накладывает на PDF-файл документа штампы по активным правилам и создает новую версию файлов документа.
    /// Файлы позиций слоев, соответствующие наложенным штампам, в новую версию не переносятся.
    /// </summary>
    internal sealed class LayersInjector
    {
        private readonly IObjectsRepository _repository;
        private readonly IFileProvider _fileProvider;
        private readonly IAttributeFormatParser _attributeFormatParser;
        private readonly ISearchService _searchService;
        private readonly IPilotDialogService _dialogService;
        private readonly IClientInfo _clientInfo;
        private readonly IPersonalSettings _personalSettings;
        /// <summary>
        /// Filled only by GetOverlaysInFile and never cleared, so an entry stays as first read
        /// while this instance lives.
        /// </summary>
        private readonly Dictionary<Guid, ISet<string>> _overlaysInFile = new Dictionary<Guid, ISet<string>>();

        public LayersInjector(
            IObjectsRepository repository,
            IFileProvider fileProvider,
            IAttributeFormatParser attributeFormatParser,
            ISearchService searchService,
            IPilotDialogService dialogService,
            IClientInfo clientInfo,
            IPersonalSettings personalSettings)
        {
            _repository = repository;
            _fileProvider = fileProvider;
            _attributeFormatParser = attributeFormatParser;
            _searchService = searchService;
            _dialogService = dialogService;
            _clientInfo = clientInfo;
            _personalSettings = personalSettings;
        }

        public IReadOnlyList<RuleSpec> GetInjectableRules(ICollection<string> ruleNames = null)
        {
            var json = ReadSettingValue(_personalSettings);
            if (string.IsNullOrEmpty(json))
                return Array.Empty<RuleSpec>();
            var collection = RuleCollectionJson.Instance.LoadFromJson(json);
            // A rule qualifies only if it is enabled, injectable and takes its data from the
            // document. With a name list, a rule's name must also be in that list.
            return collection.Rules
                .Where(x => x.IsEnabled && x.Injectable && x.DataSource == RuleDataSource.document)
                .Where(x => ruleNames is null || ruleNames.Contains(x.Name))
                .ToList();
        }

        public static string ReadSettingValue(IPersonalSettings personalSettings)
        {
            // Takes the first non-empty value stored under the feature key, or null when there is
            // none.
            return personalSettings.GetCommonSettingValue(PdfGraphicLayers.FEATURE_KEY).FirstOrDefault(x => !string.IsNullOrEmpty(x));
        }

        public static bool CanInject(IDataObject document)
        {
            // A document can be stamped when its actual snapshot has a PDF file and no file in it
            // carries a sign.
            return GetPdfFile(document) is not null && !IsSigned(document);
        }

        public bool HasSomethingToInject(IDataObject document, IReadOnlyList<RuleSpec> rules)
        {
            if (!rules.Any() || !CanInject(document))
                return false;
            var pdfFile = GetPdfFile(document);
            var applicable = rules;
            // The PDF is opened to find existing overlays only when the file provider reports it
            // as full. Otherwise every rule is passed on to the filter check.
            if (_fileProvider.IsFull(pdfFile.Id))
            {
                var inFile = GetOverlaysInFile(pdfFile);
                // Rules whose overlay the PDF already contains are dropped, so a document stamped
                // by every rule reports nothing to inject.
                applicable = rules.Where(x => !inFile.Contains(StampApplier.GetOverlayName(x.Name))).ToList();
            }
            return applicable.Any(x => StampApplier.ShouldApplyRuleByFilter(x, document, _repository, _searchService, _attributeFormatParser, _dialogService));
        }

        private ISet<string> GetOverlaysInFile(IFile file)
        {
            if (_overlaysInFile.TryGetValue(file.Id, out var cached))
                return cached;
            using (var stream = ReadToMemory(file))
            {
                cached = PdfTool.PdfApplyEngine.GetOverlayNames(stream);
            }
            _overlaysInFile[file.Id] = cached;
            return cached;
        }

        public InjectResult Inject(IObjectModifier modifier, IDataObject document, IReadOnlyList<RuleSpec> rules)
        {
            var snapshot = document.ActualFileSnapshot;
            var pdfFile = GetPdfFile(document);
            if (snapshot is null || pdfFile is null)
                return InjectResult.NoPdf;
            if (IsSigned(document))
                return InjectResult.Signed;
            if (!rules.Any())
                return InjectResult.NothingToInject;

            using (var sourceStream = ReadToMemory(pdfFile))
            {
                // Run gets the snapshot's creation time and the rules. A null result means nothing
                // was stamped, and then no snapshot is created.
                var result = StampApplier.Run(document, snapshot.Created, sourceStream, _fileProvider, _attributeFormatParser, _repository, _searchService, _dialogService, _clientInfo, rules, true);
                if (result is null)
                    return InjectResult.NothingToInject;
                // Overlay names are read from the stamped output, so position files of overlays
                // now in the PDF are left out of the new snapshot.
                var overlayNames = PdfTool.PdfApplyEngine.GetOverlayNames(result);
                // One timestamp is used for all three time arguments of every added file.
                var now = DateTime.Now;
                var edit = modifier.Edit(document).CreateFileSnapshot(Strings.InjectLayersReason);
                foreach (var file in snapshot.Files)
                {
                    if (IsPositionOfLayerIn(file, overlayNames))
                        continue;
                    // The PDF is replaced by the stamped stream, and every other file is copied
                    // from its current content under the same name.
                    var stream = file.Id == pdfFile.Id ? result : ReadToMemory(file);
                    // The result stream was read by GetOverlayNames before this point, so each
                    // stream is rewound before it is added.
                    stream.Position = 0;
                    edit.AddFile(file.Name, stream, now, now, now);
                }
                return InjectResult.Injected;
            }
        }

        private static bool IsPositionOfLayerIn(IFile file, ISet<string> overlayNames)
        {
            // A position file is named as an overlay-derived name plus STAMP_POSITION_FILE_EXT,
            // matched case-sensitively. The suffix is cut off, and the rest must parse as an
            // overlay name.
            if (!file.Name.EndsWith(PdfGraphicLayers.STAMP_POSITION_FILE_EXT, StringComparison.Ordinal))
                return false;
            return PdfTool.PdfApplyEngine.TryGetOverlayName(file.Name.Substring(0, file.Name.Length - PdfGraphicLayers.STAMP_POSITION_FILE_EXT.Length), out var overlayName)
                   && overlayNames.Contains(overlayName);
        }

        private static IFile GetPdfFile(IDataObject document)
        {
            // Picks the first file whose name ends with PDF_EXTENSION, ignoring case. Returns null
            // when there is no snapshot or no such file.
            return document.ActualFileSnapshot?.Files.FirstOrDefault(x => x.Name.EndsWith(StampApplier.PDF_EXTENSION, StringComparison.InvariantCultureIgnoreCase));
        }

        private static bool IsSigned(IDataObject document)
        {
            // A document counts as signed when any signature request on any file has at least one
            // sign. Requests without signs do not count, and a null snapshot gives false.
            return document.ActualFileSnapshot?.Files.Any(f => f.SignatureRequests.Any(r => r.Signs.Any())) == true;
        }

        private MemoryStream ReadToMemory(IFile file)
        {
            // The provider's stream is closed right after the copy. The returned stream is
            // rewound, so callers read it from the start.
            var stream = new MemoryStream();
            using (var source = _fileProvider.OpenRead(file))
                source.CopyTo(stream);
            stream.Position = 0;
            return stream;
        }
    }
}

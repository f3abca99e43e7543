/*
 * For each object the automation context selects, this activity stamps the document's PDF with
 * enabled, injectable rules. At run time it reads the optional rule-name parameter and asks one
 * shared LayersInjector for the matching rules. It then passes every object with those rules to
 * Inject. When no rule matches, it returns before any object is looked at.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Automation;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Resources;
using PdfGraphicLayers.Services;

namespace PdfGraphicLayers
{
    /// <summary>
    /// Автоматическая активность «InjectPdfGraphicLayers».
    /// Накладывает на PDF-файл документа штампы по включенным правилам. Документы с подписями не изменяются.
    /// </summary>
    [Export(typeof(IAutomationActivity))]
    public class InjectPdfGraphicLayersActivity : AutomationActivity
    {
        public const string ACTIVITY_NAME = "InjectPdfGraphicLayers";
        public const string RULES_PARAM = "rules";

        private readonly LayersInjector _injector;

        [ImportingConstructor]
        public InjectPdfGraphicLayersActivity(
            IObjectsRepository repository,
            IPilotDialogService dialogService,
            IFileProvider fileProvider,
            IAttributeFormatParser attributeFormatParser,
            ISearchService searchService,
            IPersonalSettings personalSettings,
            IClientInfo clientInfo)
        {
            _injector = new LayersInjector(repository, fileProvider, attributeFormatParser, searchService, dialogService, clientInfo, personalSettings);
        }

        public override string Name => ACTIVITY_NAME;

        public override Task RunAsync(IObjectModifier modifier, IAutomationBackend backend, IAutomationEventContext context, TriggerType triggerType)
        {
            // The parameter is a semicolon-separated list of rule names. For example, " A; ;B"
            // yields ["A","B"], because empty entries and whitespace-only names are dropped. A
            // missing parameter gives null.
            var restrict = ActivityHelpers.GetValue<string>(this, RULES_PARAM)?
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
            // An empty list is turned into null, so a parameter with no names selects all
            // injectable rules rather than none.
            var rules = _injector.GetInjectableRules(restrict is { Count: > 0 } ? restrict : null);
            if (!rules.Any())
                return Task.CompletedTask;

            foreach (var document in context.GetObjectsToExecute(backend, this))
            {
                // The InjectResult is ignored, so objects without a PDF, signed ones and ones with
                // nothing to stamp are skipped without notice.
                _injector.Inject(modifier, document, rules);
            }
            return Task.CompletedTask;
        }
    }
}

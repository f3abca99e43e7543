/*
 * Builds the filter context that reads and writes keywords in their stored, language-independent
 * form. It passes its services to the base context unchanged and reports itself as its own
 * invariant-culture context.
 */
using Ascon.Pilot.SDK;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;

namespace PdfGraphicLayers.FilterGrammar
{
    /// <summary>
    /// The filter grammar with the keywords as stored (SearchTokenAliases).
    /// </summary>
    public class InvariantCultureFilterSearchExpressionContext : FilterSearchExpressionContext
    {
        public InvariantCultureFilterSearchExpressionContext(IObjectsRepository repository, IAttributeFormatParser attributeFormatParser, IPilotDialogService dialogService)
            : base(repository, attributeFormatParser, dialogService)
        {
        }

        public override bool IsInvariantCulture => true;
        public override ISearchExpressionContext InvariantCultureContext => this;
    }
}

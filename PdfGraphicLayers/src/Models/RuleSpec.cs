using System.Collections.Generic;
using PdfGraphicLayers.Infrastructure;

namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// A stamp rule as the settings keep it.
    /// </summary>
    public sealed class RuleSpec : ViewModelBase
    {
        private string _name = string.Empty;
        public string Name { get { return _name; } set { Set(ref _name, value ?? string.Empty); } }

        private string _group = string.Empty;
        /// <summary>
        /// A path of group names joined by RuleGroups.SEPARATOR.
        /// </summary>
        public string Group { get { return _group; } set { Set(ref _group, value ?? string.Empty); } }

        private bool _isEnabled;
        public bool IsEnabled { get { return _isEnabled; } set { Set(ref _isEnabled, value); } }

        private bool _injectable;
        /// <summary>
        /// Whether the menu and the automation activity may flatten the rule into the file.
        /// </summary>
        public bool Injectable { get { return _injectable; } set { Set(ref _injectable, value); } }

        private RuleDataSource _dataSource;
        public RuleDataSource DataSource { get { return _dataSource; } set { Set(ref _dataSource, value); } }

        private string _filterString = string.Empty;
        /// <summary>
        /// The search expression, with invariant keywords, a document must match; empty matches all.
        /// </summary>
        public string FilterString { get { return _filterString; } set { Set(ref _filterString, value ?? string.Empty); } }

        private string _signingRoles = string.Empty;
        /// <summary>
        /// Signature rules: roles separated by ';', empty for any role.
        /// </summary>
        public string SigningRoles { get { return _signingRoles; } set { Set(ref _signingRoles, value ?? string.Empty); } }

        private string _subject = string.Empty;
        /// <summary>
        /// Signature rules: phrases separated by ';' that the certificate subject must hold one of.
        /// </summary>
        public string Subject { get { return _subject; } set { Set(ref _subject, value ?? string.Empty); } }

        private OverlaySpec _overlay = new OverlaySpec();
        public OverlaySpec Overlay { get { return _overlay; } set { Set(ref _overlay, value ?? new OverlaySpec()); } }
    }

    /// <summary>
    /// The plug-in's setting: all rules in their order.
    /// </summary>
    public sealed class RuleCollectionSpec
    {
        public List<RuleSpec> Rules { get; set; } = new List<RuleSpec>();
    }
}

/*
 * Turns a list of enabled rules into overlay specs for one document version and has PdfApplyEngine
 * draw them into a new stream. A rule first passes its search filter. A "document" rule then
 * yields one overlay, and a "signature" rule yields one per certificate that passes the role and
 * subject filters, each stacked by its order. Every overlay is a JSON deep copy of the rule's
 * overlay. It gets a Base64 name, text and barcode values filled from a keyword dictionary, empty
 * primitives removed and positions overridden from ".layer.sys" files. Overlays whose names
 * already exist in the PDF are dropped so repeated stamping doesn't add duplicates.
 */
using Ascon.Pilot.SDK;
using PdfGraphicLayers.FilterGrammar;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Services;
using PdfTool;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfGraphicLayers
{
    internal static class StampApplier
    {
        public const string PDF_EXTENSION = ".pdf";

        /// <summary>
        /// Matches one brace-delimited token with no nested braces, such as "{Foo}" in "No. {Foo}";
        /// used to strip tokens still left after filling.
        /// </summary>
        private static readonly Regex FormatKeywordRegex = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

        /// <summary>
        /// Returns null when no rule yields an overlay or when every overlay is already in the PDF.
        /// Otherwise it returns a new stream positioned at 0, which the caller owns and disposes.
        /// </summary>
        public static MemoryStream Run(IDataObject document, DateTime version, Stream stream, IFileProvider fileProvider, IAttributeFormatParser attributeFormatParser, IObjectsRepository repository, ISearchService searchService, IPilotDialogService dialogService, IClientInfo clientInfo, IReadOnlyList<RuleSpec> rules, bool flatten)
        {
            var docSpec = new DocumentSpec();

            foreach (var rule in rules)
            {
                var ruleOverlays = GetOverlays(rule, document, version, fileProvider, attributeFormatParser, repository, searchService, dialogService, clientInfo);
                foreach (var overlay in ruleOverlays)
                {
                    docSpec.Overlays.Add(overlay);                    
                }
            }
            if (!docSpec.Overlays.Any())
            {
                return null;
            }
            // Overlay names are deterministic (rule name, plus certificate id for signatures), so
            // a PDF stamped earlier already carries these names and they are filtered out here.
            var existingOverlayNames = PdfApplyEngine.GetOverlayNames(stream);
            docSpec.Overlays.RemoveAll(x => existingOverlayNames.Contains(x.Name));
            if (!docSpec.Overlays.Any())
            {
                return null;
            }
            var json = RuleCollectionJson.Instance.SaveDocumentSpecToJson(docSpec);

            var appliedStream = new MemoryStream();
            PdfApplyEngine.ApplyJson(stream, appliedStream, json, flatten);
            appliedStream.Position = 0;
            return appliedStream;
        }

        private static IEnumerable<OverlaySpec> GetOverlays(RuleSpec rule, IDataObject document, DateTime version, IFileProvider fileProvider, IAttributeFormatParser attributeFormatParser, IObjectsRepository repository, ISearchService searchService, IPilotDialogService dialogService, IClientInfo clientInfo)
        {
            if (!ShouldApplyRuleByFilter(rule, document, repository, searchService, attributeFormatParser, dialogService))
            {
                return Array.Empty<OverlaySpec>();
            }
            switch (rule.DataSource)
            {
                case RuleDataSource.document:
                    {
                        // The overlay is cloned so filling values and overrides never mutates the
                        // shared rule, which is reused for every certificate and every call.
                        var overlay = CloneRule(rule).Overlay;
                        ApplyName(overlay, rule.Name);
                        ApplyFormat(overlay, attributeFormatParser, document, version, clientInfo);
                        ApplyPositionOverrides(overlay, document, version, fileProvider);
                        return new[] { overlay };
                    }
                case RuleDataSource.signature:
                    {
                        var certReader = new CertificateReader(fileProvider, repository);
                        var infos = certReader.GetInfosForStamps(document, version);
                        var overlays = new List<OverlaySpec>();
                        // The order counts only accepted certificates, so stacking indices stay
                        // consecutive. For example, with infos A (filtered out), B and C, B gets 0
                        // and C gets 1.
                        var order = 0;
                        foreach (var info in infos)
                        {
                            if (!ShouldApplyOverlayByRole(rule, info.Role) ||
                                !ShouldApplyOverlayBySubject(rule, info.Subject))
                            {
                                continue;
                            }
                            var overlay = CloneRule(rule).Overlay;
                            // Appending the certificate id keeps one overlay name per signature,
                            // so each signature's layer is detected separately in the PDF.
                            ApplyName(overlay, rule.Name + "_" + info.Id);
                            ApplyFormat(overlay, attributeFormatParser, document, version, clientInfo, info);
                            ApplyPositionOverrides(overlay, document, version, fileProvider);
                            StampStacking.Apply(overlay, order);
                            overlays.Add(overlay);
                            order++;
                        }
                        return overlays;
                    }
                default:
                    throw new NotSupportedException(rule.DataSource.ToString());
            }
        }

        private static void ApplyName(OverlaySpec overlay, string name)
        {
            overlay.Name = GetOverlayName(name);
        }

        /// <summary>
        /// Base64 of the UTF-16LE bytes, so the same name always gives the same string. For
        /// example, "A" becomes bytes 41 00, which encode to "QQA=".
        /// </summary>
        public static string GetOverlayName(string name)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(name));
        }

        /// <summary>
        /// An empty filter applies the rule to every document. Otherwise the filter is turned into
        /// a localized document-explorer search expression and the resulting query is run against
        /// this document's id alone.
        /// </summary>
        public static bool ShouldApplyRuleByFilter(RuleSpec rule, IDataObject document, IObjectsRepository repository, ISearchService searchService, IAttributeFormatParser attributeFormatParser, IPilotDialogService dialogService)
        {
            if (string.IsNullOrEmpty(rule.FilterString))
            {
                return true;
            }
            var searchExpressionContext = new FilterSearchExpressionContext(repository, attributeFormatParser, dialogService);
            var localizedSearchExpression = searchExpressionContext.ToLocalizedExpression(rule.FilterString).ToString();
            var queryBuilder = searchService.GetQueryBuilderFromDocumentExplorerSearchExpression(localizedSearchExpression, false);
            var queryRunner = searchService.GetObjectQueryRunner(queryBuilder);
            return queryRunner.Run(document.Id);
        }

        /// <summary>
        /// An empty role list accepts every signature, and a signature without a role is rejected
        /// once roles are set. Entries are split on ';' and compared exactly, without trimming or
        /// case folding. So "Author; Checker" matches "Author" but not "Checker", because the
        /// second entry is " Checker".
        /// </summary>
        private static bool ShouldApplyOverlayByRole(RuleSpec rule, string role)
        {
            if (string.IsNullOrEmpty(rule.SigningRoles))
            {
                return true;
            }
            if (string.IsNullOrEmpty(role))
            {
                return false;
            }
            return rule.SigningRoles.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Contains(role);
        }

        /// <summary>
        /// A subject matches if it contains any ';'-separated phrase, ignoring case. For example,
        /// phrases "dept;admin" match subject "CN=Admin, O=Sales".
        /// </summary>
        private static bool ShouldApplyOverlayBySubject(RuleSpec rule, string subject)
        {
            if (string.IsNullOrEmpty(rule.Subject))
            {
                return true;
            }
            if (string.IsNullOrEmpty(subject))
            {
                return false;
            }
            var searchPhrases = rule.Subject.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return searchPhrases.Any(s => subject.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) != -1);
        }

        /// <summary>
        /// For text, leftover {..} tokens are stripped after filling. If HideOnEmptyValue is set
        /// and anything was stripped, the whole text becomes empty and is removed below. For
        /// example, "Approved {X}" with "{X}" still present becomes "" when hidden and "Approved "
        /// otherwise. Barcode values are filled but not stripped.
        /// </summary>
        private static void ApplyFormat(OverlaySpec overlay, IAttributeFormatParser attributeFormatParser, IDataObject document, DateTime version, IClientInfo clientInfo, CertificateInfo certInfo = null)
        {
            var format = PrepareFormat(document, version, clientInfo, certInfo);
            foreach (var primitive in overlay.Primitives)
            {
                if (primitive is TextPrimitiveSpec textPrimitive)
                {
                    var value = attributeFormatParser.FillNumeratorFormatKeywords(textPrimitive.Value, format, document.Type.Id);
                    var sanitized = FormatKeywordRegex.Replace(value, string.Empty);
                    textPrimitive.Value = textPrimitive.HideOnEmptyValue && value != sanitized ? string.Empty : sanitized;
                }
                if (primitive is BarcodePrimitiveSpec barcodePrimitive)
                {
                    barcodePrimitive.Value = attributeFormatParser.FillNumeratorFormatKeywords(barcodePrimitive.Value, format, document.Type.Id);
                }
            }
            RemoveEmptyPrimitives(overlay);
        }
        
        /// <summary>
        /// Empty primitives are collected first and removed afterwards so the collection isn't
        /// changed while it is being enumerated.
        /// </summary>
        private static void RemoveEmptyPrimitives(OverlaySpec overlay)
        {
            var emptyPrimitives = new List<PrimitiveSpec>();
            foreach (var primitive in overlay.Primitives)
            {
                if (primitive is TextPrimitiveSpec textPrimitive && string.IsNullOrWhiteSpace(textPrimitive.Value))
                {
                    emptyPrimitives.Add(primitive);
                }
                if (primitive is BarcodePrimitiveSpec barcodePrimitive && string.IsNullOrWhiteSpace(barcodePrimitive.Value))
                {
                    emptyPrimitives.Add(primitive);
                }
            }
            foreach (var primitive in emptyPrimitives)
            {
                overlay.Primitives.Remove(primitive);
            }
        }

        /// <summary>
        /// System values use "$" keys and signature values use "Signature." keys. Document
        /// attributes are written last, so an attribute with the same key overwrites either kind. A
        /// missing Timestamp or SignDate becomes "-", and a null Position or Thumbprint becomes "".
        /// </summary>
        private static Dictionary<string, object> PrepareFormat(IDataObject document, DateTime version, IClientInfo clientInfo, CertificateInfo certInfo = null)
        {
            var dict = new Dictionary<string, object>();
            dict["$Id"] = document.Id;
            dict["$DisplayName"] = document.DisplayName;
            dict["$CreatedDate"] = document.Created.ToLocalTime();
            dict["$Creator"] = document.Creator.ActualName;
            dict["$TypeName"] = document.Type.Name;
            dict["$Version"] = version.Ticks;
            dict["$VersionDate"] = version.ToLocalTime();
            dict["$ServerUrl"] = GetServerUri(clientInfo.ConnectionString);
            dict["$PageNumber"] = pdftool.Const.PAGE_NUMBER_PLACEHOLDER;
            if (certInfo != null)
            {
                dict["Signature.Role"] = certInfo.Role;
                dict["Signature.Position"] = certInfo.Position ?? string.Empty;
                dict["Signature.Thumbprint"] = certInfo.Thumbprint ?? string.Empty;
                dict["Signature.ValidFrom"] = certInfo.ValidFrom;
                dict["Signature.ValidTo"] = certInfo.ValidTo;
                dict["Signature.Timestamp"] = certInfo.Timestamp.HasValue ? (object)certInfo.Timestamp.Value : "-";
                dict["Signature.SignDate"] = certInfo.SignDate.HasValue ? (object)certInfo.SignDate.Value : "-";
                dict["Signature.Subject"] = certInfo.Subject;
                AddDnFromString(certInfo.Subject, "Signature.Subject", dict);
            }
            foreach (var pair in document.Attributes)
            {
                dict[pair.Key] = pair.Value;
            }
            return dict;
        }

        public static string GetServerUri(Uri connectionUri)
        {
            var scheme = connectionUri.Scheme == Uri.UriSchemeHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            var builder = new UriBuilder { Host = connectionUri.Host, Scheme = scheme, Port = connectionUri.Port };
            return builder.Uri.AbsoluteUri.TrimEnd('/');
        }

        /// <summary>
        /// Reads every position file in the version snapshot whose name starts with the overlay
        /// name. For example, for overlay N, "N_1.layer.sys" gives key "N_1". A NaN coordinate
        /// marks a deleted stamp and yields an empty array. Any previous Overrides value is
        /// replaced as a whole.
        /// </summary>
        private static void ApplyPositionOverrides(OverlaySpec overlay, IDataObject document, DateTime version, IFileProvider fileProvider)
        {
            var filesSnapshot = Tools.GetFilesSnapshot(document, version);
            var layerFiles = filesSnapshot.Files.Where(x => x.Name.StartsWith(overlay.Name) && x.Name.EndsWith(PdfGraphicLayers.STAMP_POSITION_FILE_EXT)).ToList();
            var overrides = new Dictionary<string, double[]>();
            foreach (var layerFile in layerFiles)
            {
                var primitiveId = layerFile.Name.Substring(0, layerFile.Name.Length - PdfGraphicLayers.STAMP_POSITION_FILE_EXT.Length);
                using (var stream = fileProvider.OpenRead(layerFile))
                {
                    var pos = StampPositionSerializer.DeserializeFromStream(stream);
                    if (IsDeleted(pos))
                    {
                        overrides[primitiveId] = Array.Empty<double>();
                    }
                    else
                    {
                        overrides[primitiveId] = new[] { pos.X, pos.Y };
                    }
                }
            }
            overlay.Placement.Overrides = overrides;
        }

        private static bool IsDeleted(StampPosition position)
        {
            return double.IsNaN(position.X) || double.IsNaN(position.Y);
        }

        /// <summary>
        /// A deep copy made by a JSON round trip, so it carries exactly the fields the serializer
        /// writes.
        /// </summary>
        private static RuleSpec CloneRule(RuleSpec ruleSpec)
        {
            var ruleSpecJson = RuleCollectionJson.Instance.SaveRuleToJson(ruleSpec);
            return RuleCollectionJson.Instance.LoadRuleFromJson(ruleSpecJson);
        }

        /// <summary>
        /// Splits the subject on commas and stores each "key=value" under prefix.key; repeated keys
        /// collect into a List&lt;string&gt;. For example, "CN=A, OU=X, OU=Y" gives
        /// Signature.Subject.CN "A" and Signature.Subject.OU ["X", "Y"]. Parts starting with '='
        /// are skipped.
        /// </summary>
        private static void AddDnFromString(string dn, string prefix, Dictionary<string, object> dict)
        {
            if (string.IsNullOrWhiteSpace(dn))
            {
                return;
            }

            foreach (var kv in dn.Split(',').Select(p => p.Trim()).Where(p => p.Contains('=')))
            {
                var idx = kv.IndexOf('=');
                if (idx <= 0)
                {
                    continue;
                }

                var key = kv.Substring(0, idx).Trim();        // CN, OID.*, E, ...
                var val = kv.Substring(idx + 1).Trim();

                var fullKey = prefix + "." + key;

                if (!dict.ContainsKey(fullKey))
                {
                    dict[fullKey] = val;
                }
                else
                {
                    if (dict[fullKey] is List<string> list)
                    {
                        list.Add(val);
                    }
                    else
                    {
                        dict[fullKey] = new List<string> { dict[fullKey]?.ToString() ?? string.Empty, val };
                    }
                }
            }

            // дополнительно: удобный ключ CN
            var cn = TryGetCommonName(dn); // простая выборка "CN=" из строки
            // This overwrites any CN list built above with the first CN. For example, "CN=A, CN=B"
            // first stores ["A", "B"] and then ends with "A".
            if (!string.IsNullOrEmpty(cn))
            {
                dict[prefix + ".CN"] = cn;
            }
        }

        /// <summary>
        /// Returns the value of the first part starting with "CN=" (any case), or null. A spaced
        /// form like "CN = A" is not matched here.
        /// </summary>
        private static string TryGetCommonName(string dn)
        {
            // наивная выборка для совместимости: если строка содержит "CN=", берём значение до запятой
            foreach (var part in dn.Split(','))
            {
                var p = part.Trim();
                if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    return p.Substring(3).Trim();
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Per-signature data: Id keeps overlay names distinct, Role and Subject drive filtering, and
    /// all fields feed the "Signature." keywords in PrepareFormat.
    /// </summary>
    class CertificateInfo
    {
        public string Id { get; set; }
        public string Role { get; set; }
        public string Position { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
        public DateTime ValidTo { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? Timestamp { get; set; }
        public DateTime? SignDate { get; set; }
    }
}

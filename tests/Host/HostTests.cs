/*
 * Runs the plug-in's jobs end to end through HostClient.Host.Run. Each test first writes rule
 * settings, document folders with PDFs, detached signatures and metadata into its own temporary
 * store. It then runs commands such as view, print, move, menu, click and activity, and checks the
 * printed output, the resulting PDFs and the files left in the store. A placed stamp's id is the
 * overlay name, the Base64 of the rule name's UTF-16 bytes, followed by "#1". For example, rule
 * "A" gives bytes 41 00, overlay "QQA=" and id "QQA=#1".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using HostClient;
using Newtonsoft.Json;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Services;
using PdfGraphicLayers.Tests.Crypto;
using Xunit;
using static PdfGraphicLayers.Tests.PdfTool.EngineTestPdf;
using PageCorner = PdfTool.PageCorner;
using PdfApplyEngine = PdfTool.PdfApplyEngine;

namespace PdfGraphicLayers.Tests.HostJobs
{
    /// <summary>
    /// Each job of the plug-in through the host client stand-in, over a store folder made per test.
    /// </summary>
    public sealed class HostTests : IDisposable
    {
        private const string Inject = PdfGraphicLayers.INJECT_LAYERS_MENU_ITEM;
        private const string Clear = PdfGraphicLayers.CLEAR_STAMP_POSITIONS_MENU_ITEM;
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _store = Directory.CreateTempSubdirectory("host-tests-").FullName;

        public void Dispose() => Directory.Delete(_store, true);

        /// <summary>
        /// The rule places a box 20 points from the bottom-left corner of page 1. The text fills in
        /// the document's display name, its "code" attribute and the signer's CN, so document "a"
        /// prints "a 12-P".
        /// </summary>
        private static RuleSpec Rule(string name, RuleDataSource source = RuleDataSource.document, string roles = "") => new RuleSpec
        {
            Name = name, IsEnabled = true, Injectable = true, DataSource = source, SigningRoles = roles,
            Overlay = new OverlaySpec
            {
                Pages = "1",
                Placement = new PlacementSpec { Corner = PageCorner.bottomLeft, Offset = new[] { 20.0, 20 } },
                Primitives =
                {
                    new RectPrimitiveSpec { Rect = new double[] { 0, 0, 150, 30 }, Stroke = "#FF000000", StrokeWidth = 1 },
                    new TextPrimitiveSpec { Value = "{$DisplayName} {code} {Signature.Subject.CN}", Position = new[] { 5.0, 10 } }
                }
            }
        };

        private void Settings(params RuleSpec[] rules) =>
            File.WriteAllText(Path.Combine(_store, Store.SettingsFile), RuleCollectionJson.Instance.SaveRulesToJson(rules));

        /// <summary>
        /// A document with one PDF, signed as each signature says (a .sig of that name by that signer).
        /// </summary>
        private void Document(string name, bool pdf = true, params (string File, string Role, string Signer)[] signatures)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_store, name)).FullName;
            // The signatures below sign these same PDF bytes, whether or not the PDF is written.
            var content = Make((Text("Body", 100, 700), 0));
            if (pdf)
            {
                File.WriteAllBytes(Path.Combine(folder, name + ".pdf"), content);
            }
            foreach (var signature in signatures)
            {
                var cms = new SignedCms(new ContentInfo(content), true);
                // Each signature gets a new certificate whose CN is the signer's name, which the
                // stamps then show.
                cms.ComputeSignature(new CmsSigner(TestPki.Cert(signature.Signer, -1, 365)));
                File.WriteAllBytes(Path.Combine(folder, signature.File), cms.Encode());
            }
            // The metadata ties each .sig file to a role, which rules with SigningRoles filter on.
            File.WriteAllText(Path.Combine(folder, Store.DocumentFile), JsonConvert.SerializeObject(new
            {
                type = "contract",
                attributes = new { code = "12-P" },
                signatures = signatures.Select(x => new { file = x.File, role = x.Role, position = "Chief engineer" })
            }));
        }

        private string Run(params string[] args) => RunHost(_store, args);

        /// <summary>
        /// What the host client printed for a command over a store folder; the command must succeed.
        /// </summary>
        internal static string RunHost(string store, params string[] args)
        {
            var output = new StringWriter();
            // The store path always comes first; any non-zero exit code fails the test.
            Assert.Equal(0, HostClient.Host.Run(args.Prepend(store).ToArray(), output));
            return output.ToString();
        }

        /// <summary>
        /// The stamp ids the host printed as placed.
        /// </summary>
        private static string[] Stamps(string output) =>
            output.Split('\n').Where(x => x.StartsWith("stamp ")).Select(x => x.Split(' ')[1]).ToArray();

        private string View(string document, string mode = "view")
        {
            // Gives null when nothing was placed; SingleOrDefault throws if more than one stamp
            // was placed.
            return Stamps(Run(mode, document, Path.Combine(_store, "out.pdf"))).SingleOrDefault();
        }

        private byte[] Pdf(string path) => File.ReadAllBytes(Path.Combine(_store, path));

        // The contract's overlay name: the rule's name as UTF-16 bytes in Base64.
        private static string Overlay(string rule) => Convert.ToBase64String(Encoding.Unicode.GetBytes(rule));

        private static string Id(string rule) => Overlay(rule) + "#1";

        [Fact]
        public void ViewAndPrintStampNamedOverlaysAndSkipThoseAlreadyInTheFile()
        {
            Settings(Rule("Approved"));
            Document("a");

            Assert.Equal(Id("Approved"), View("a"));
            Assert.Equal(Id("Approved"), View("a", "print"));
            // Print output carries no annotations, while the view output checked after a move
            // does.
            Assert.Null(Open(Pdf("out.pdf")).Pages[0].Elements.GetArray("/Annots"));
            Assert.Contains("a 12-P", PageText(Pdf("out.pdf"), 1));

            // The stamped output replaces the source, so its overlay is already in the file and a
            // new view places none.
            File.Copy(Path.Combine(_store, "out.pdf"), Path.Combine(_store, "a", "a.pdf"), true);
            Assert.Contains("0 stamp(s) placed", Run("view", "a", Path.Combine(_store, "again.pdf")));
        }

        [Fact]
        public void WithoutSettingTheStamperAddsNothing()
        {
            Document("a");

            Assert.Contains("the stamper has nothing to add", Run("view", "a", Path.Combine(_store, "out.pdf")));
        }

        [Fact]
        public void SignatureRulesStampEachSignatureTheirRolesAllow()
        {
            // Stacked apart, and the other rule in another corner, so pdftotext reads every stamp.
            var all = Rule("All", RuleDataSource.signature);
            // FromPrevious moves each further stamp of this rule 40 points up, so the two stamps
            // do not overlap.
            all.Overlay.Placement.FromPrevious = new[] { 0.0, 40 };
            var approval = Rule("Approval", RuleDataSource.signature, "Approver");
            approval.Overlay.Placement.Corner = PageCorner.topLeft;
            Settings(all, approval);
            Document("s", true, ("a.sig", "Author", "Author One"), ("b.sig", "Approver", "Approver Two"));
            // Overlay names of signature rules are the rule name plus "_" plus the store's file
            // id.
            var files = new Store(_store).Find("s").Files.ToDictionary(x => x.Name, x => x.Id);

            var stamps = Stamps(Run("print", "s", Path.Combine(_store, "out.pdf")));

            // "All" stamps both signatures; "Approval" stamps only b.sig, whose role is Approver.
            Assert.Equal(new[] { Id("All_" + files["a.sig"]), Id("All_" + files["b.sig"]), Id("Approval_" + files["b.sig"]) }.OrderBy(x => x), stamps.OrderBy(x => x));
            var text = PageText(Pdf("out.pdf"), 1);
            // Approver Two appears on two stamps and Author One on one; Split's length minus one
            // counts the occurrences.
            Assert.Equal(2, text.Split("Approver Two").Length - 1);
            Assert.Equal(1, text.Split("Author One").Length - 1);
        }

        [Fact]
        public void MovedStampIsPlacedThereAndHiddenByNaN()
        {
            // "ü" makes an overlay name with '/', which the store keeps escaped on disk.
            Settings(Rule("ü"));
            Document("a");
            var id = View("a");

            Run("move", "a", id, "100", "300");

            // A moved position is kept as a file named after the id, with '/' written as %2F.
            Assert.True(File.Exists(Path.Combine(_store, "a", id.Replace("/", "%2F") + ".layer.sys")));
            Assert.Equal(id, View("a"));
            var annot = Deref(Open(Pdf("out.pdf")).Pages[0].Elements.GetArray("/Annots").Elements[0]);
            // The annotation's lower-left corner is the point given to move.
            Assert.Equal((100.0, 300.0), (annot.Elements.GetRectangle("/Rect").X1, annot.Elements.GetRectangle("/Rect").Y1));

            Run("move", "a", id, "NaN", "NaN");
            Assert.Null(View("a"));
        }

        [Fact]
        public void MenuOffersInjectForUnsignedPdfsAndClearForMovedStamps()
        {
            Settings(Rule("Approved"));
            Document("u");
            Document("s", true, ("s.sig", "Author", "Author One"));
            Document("n", false);

            // Only the unsigned document with a PDF gets the inject item; a signed one or one
            // without a PDF gets none.
            Assert.Contains("menu item " + Inject, Run("menu", "u"));
            Assert.Contains("no menu items", Run("menu", "s", "n"));
            // A saved position is what makes the clear item appear, listed after inject.
            Run("move", "s", Id("Approved"), "10", "10");
            var menu = Run("menu", "s", "u");
            Assert.True(menu.IndexOf(Inject) < menu.IndexOf(Clear) && menu.IndexOf(Inject) >= 0);
        }

        [Fact]
        public void InjectMakesAFlattenedSnapshotWarnsOnSignedThenClearRemovesPositions()
        {
            Settings(Rule("Approved"));
            Document("u");
            Document("s", true, ("s.sig", "Author", "Author One"));
            // A position is saved before injecting, so the snapshot has a layer file to move away.
            Run("move", "u", Id("Approved"), "10", "10");

            // s is signed, so injecting into it is expected to print a warning.
            var output = Run("click", Inject, "u", "s");

            Assert.Contains("[Warning]", output);
            Assert.Contains("u: new snapshot", output);
            // The old PDF and the layer file are moved together into the single version folder.
            var old = Assert.Single(Directory.GetDirectories(Path.Combine(_store, "u", Store.VersionsFolder)));
            Assert.Equal(new[] { "u.pdf", Id("Approved") + ".layer.sys" }.OrderBy(x => x), Directory.GetFiles(old).Select(Path.GetFileName).OrderBy(x => x));
            Assert.Equal(new[] { Store.DocumentFile, "u.pdf" }, Directory.GetFiles(Path.Combine(_store, "u")).Select(Path.GetFileName).OrderBy(x => x));
            // The new PDF has no annotations but records the overlay name.
            Assert.Null(Open(Pdf("u/u.pdf")).Pages[0].Elements.GetArray("/Annots"));
            Assert.Contains(Overlay("Approved"), PdfApplyEngine.GetOverlayNames(new MemoryStream(Pdf("u/u.pdf"))));
            Assert.Contains("[Info]", Run("click", Inject, "u"));

            Run("move", "u", Id("Approved"), "10", "10");
            Assert.Contains("removed", Run("click", Clear, "u"));
            // After the clear, only the layer file kept in the version folder remains.
            Assert.Single(Directory.GetFiles(Path.Combine(_store, "u"), "*.layer.sys", SearchOption.AllDirectories));
        }

        [Fact]
        public void ActivityInjectsTheListedRulesOrElseAll()
        {
            Settings(Rule("A"), Rule("B"));
            Document("u");
            string[] Overlays() => PdfApplyEngine.GetOverlayNames(new MemoryStream(Pdf("u/u.pdf"))).OrderBy(x => x).ToArray();

            // With --rules, only the listed rules are injected.
            Run("activity", "--rules", "B", "u");
            Assert.Equal(new[] { Overlay("B") }, Overlays());

            Run("activity", "u");
            Assert.Equal(new[] { Overlay("A"), Overlay("B") }.OrderBy(x => x), Overlays());
            // Each activity run leaves a version folder, so two runs leave two.
            Assert.Equal(2, Directory.GetDirectories(Path.Combine(_store, "u", Store.VersionsFolder)).Length);
        }
    }
}

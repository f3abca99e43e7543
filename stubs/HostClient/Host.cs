// Stand-in for the host client's start of the plug-in: composes its exports with the services of a store and runs one job per command.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Automation;
using Ascon.Pilot.SDK.Menu;
using iText.Kernel.Pdf;
using PdfGraphicLayers;
using PdfTool;

namespace HostClient
{
    public sealed class Host
    {
        private const string Usage = "usage: HostClient <store> view|print <document> <out.pdf>\n"
            + "       HostClient <store> move <document> <stampId> <x> <y>\n"
            + "       HostClient <store> menu <document>...\n"
            + "       HostClient <store> click <item> <document>...\n"
            + "       HostClient <store> activity [--rules \"A;B\"] <document>...";

        private readonly Store _store;
        private readonly TextWriter _output;
        private readonly ObjectModifier _modifier;
        private readonly CompositionContainer _container;

        public Host(string storeFolder, TextWriter output)
        {
            _store = new Store(storeFolder);
            _output = output;
            _modifier = new ObjectModifier(_store, output);
            // A TypeCatalog of the exported classes: an AssemblyCatalog would load every type of
            // the plug-in, the WPF view among them, which fails where WPF does not run.
            _container = new CompositionContainer(new TypeCatalog(typeof(PdfGraphicLayers.PdfGraphicLayers), typeof(InjectPdfGraphicLayersActivity)));
            _container.ComposeExportedValue<IObjectsRepository>(_store.Repository);
            _container.ComposeExportedValue<IPilotDialogService>(new DialogService(output));
            _container.ComposeExportedValue<IFileProvider>(new FileProvider());
            _container.ComposeExportedValue<IAttributeFormatParser>(new AttributeFormatParser());
            _container.ComposeExportedValue<ISearchService>(new SearchService(_store.Repository, _store.FindById));
            _container.ComposeExportedValue<IObjectModifier>(_modifier);
            _container.ComposeExportedValue<IClientInfo>(new ClientInfo());
            var settings = new PersonalSettings(_store, PdfGraphicLayers.PdfGraphicLayers.FEATURE_KEY);
            _container.ComposeExportedValue<IPersonalSettings>(settings);
            _container.GetExportedValue<ISettingsFeature2>().SetValueProvider(settings);
        }

        public static int Main(string[] args)
        {
            return Run(args, Console.Out);
        }

        public static int Run(string[] args, TextWriter output)
        {
            if (args.Length < 3)
            {
                output.WriteLine(Usage);
                return 2;
            }
            try
            {
                return new Host(args[0], output).Execute(args[1], args.Skip(2).ToList()) ? 0 : 2;
            }
            catch (ArgumentException e)
            {
                output.WriteLine(e.Message);
                return 1;
            }
        }

        private bool Execute(string command, List<string> args)
        {
            switch (command)
            {
                case "view":
                case "print":
                    if (args.Count != 2)
                    {
                        break;
                    }
                    Stamp(_store.Find(args[0]), command == "view" ? PdfStamperMode.View : PdfStamperMode.Print, args[1]);
                    return true;
                case "move":
                    if (args.Count != 4)
                    {
                        break;
                    }
                    var document = _store.Find(args[0]);
                    _container.GetExportedValue<IPdfStamper>().OnStampPositionChanged(new StampPositionArgs(
                        new PdfDocumentContext(document, document.ActualFileSnapshot.Created), args[1],
                        double.Parse(args[2], CultureInfo.InvariantCulture), double.Parse(args[3], CultureInfo.InvariantCulture)));
                    return true;
                case "menu":
                    var builder = new MenuBuilder();
                    _container.GetExportedValue<IMenu<ObjectsViewContext>>().Build(builder, Selection(args));
                    foreach (var item in builder.Items)
                    {
                        _output.WriteLine($"menu item {item.Name}: {item.Header}");
                    }
                    if (builder.Count == 0)
                    {
                        _output.WriteLine("no menu items");
                    }
                    return true;
                case "click":
                    if (args.Count < 2)
                    {
                        break;
                    }
                    _container.GetExportedValue<IMenu<ObjectsViewContext>>().OnMenuItemClick(args[0], Selection(args.Skip(1)));
                    return true;
                case "activity":
                    RunActivity(args);
                    return true;
            }
            _output.WriteLine(Usage);
            return false;
        }

        private ObjectsViewContext Selection(IEnumerable<string> documents)
        {
            return new ObjectsViewContext(documents.Select(_store.Find).ToList());
        }

        private void Stamp(StoredObject document, PdfStamperMode mode, string outPath)
        {
            var stamper = _container.GetExportedValue<IPdfStamper>();
            var context = new PdfDocumentContext(document, document.ActualFileSnapshot.Created);
            using (var source = new FileProvider().OpenRead(document.GetPdfFile(context.Version)))
            using (var stream = new MemoryStream())
            {
                source.CopyTo(stream);
                var before = PlacedStamps(stream);
                if (stamper.CanAddStamps(context))
                {
                    stream.Position = 0;
                    stamper.AddStamps(stream, mode, context);
                }
                else
                {
                    _output.WriteLine("the stamper has nothing to add");
                }
                File.WriteAllBytes(outPath, stream.ToArray());
                var placed = PlacedStamps(stream).Where(x => !before.Contains(x)).ToList();
                foreach (var stamp in placed)
                {
                    _output.WriteLine("stamp " + stamp);
                }
                _output.WriteLine($"{placed.Count} stamp(s) placed, written {outPath}");
            }
        }

        /// <summary>
        /// "&lt;stamp id&gt; page &lt;n&gt; (&lt;rule&gt;)" for each stamp annotation and flattened form of the file.
        /// </summary>
        private static List<string> PlacedStamps(MemoryStream pdf)
        {
            var result = new List<string>();
            pdf.Position = 0;
            var reader = new PdfReader(pdf);
            reader.SetCloseStream(false);
            var doc = new PdfDocument(reader);
            for (int i = 1; i <= doc.GetNumberOfPages(); i++)
            {
                var page = doc.GetPage(i).GetPdfObject();
                var annots = page.GetAsArray(PdfName.Annots);
                var names = Enumerable.Range(0, annots?.Size() ?? 0).Select(k => annots.GetAsDictionary(k)?.GetAsString(PdfName.NM));
                var xobjects = page.GetAsDictionary(PdfName.Resources)?.GetAsDictionary(PdfName.XObject);
                names = names.Concat((xobjects?.KeySet() ?? Enumerable.Empty<PdfName>()).Select(k => xobjects.GetAsStream(k)?.GetAsString(new PdfName("PilotOverlay"))));
                foreach (var name in names.Where(x => x != null).Select(x => x.ToUnicodeString()))
                {
                    if (PdfApplyEngine.TryGetOverlayName(name, out var overlay))
                    {
                        result.Add($"{name} page {i} ({RuleName(overlay)})");
                    }
                }
            }
            doc.Close();
            pdf.Position = 0;
            return result;
        }

        // Overlay names are the rule's name as UTF-16 bytes in Base64.
        private static string RuleName(string overlayName)
        {
            try
            {
                return Encoding.Unicode.GetString(Convert.FromBase64String(overlayName));
            }
            catch (FormatException)
            {
                return overlayName;
            }
        }

        private void RunActivity(List<string> args)
        {
            var activity = (AutomationActivity)_container.GetExportedValues<IAutomationActivity>()
                .First(x => x.Name == InjectPdfGraphicLayersActivity.ACTIVITY_NAME);
            if (args.Count > 1 && args[0] == "--rules")
            {
                activity.Parameters[InjectPdfGraphicLayersActivity.RULES_PARAM] = args[1];
                args = args.Skip(2).ToList();
            }
            var context = new AutomationContext(args.Select(_store.Find).ToList());
            activity.RunAsync(_modifier, context, context, TriggerType.Manual).GetAwaiter().GetResult();
            // The automation backend commits the activity's edits once it has run.
            _modifier.Apply();
        }
    }
}

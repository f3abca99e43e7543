/*
 * Tests the filter grammar of the plug-in. A FilterSearchExpressionContext is built over an
 * in-memory Repository, parses localized filter text into tokens, translates invariant text to
 * localized text, and gives suggestion items for a chosen token. One test runs the whole path
 * instead: it writes a repository, a rule and two documents into a temporary store and checks
 * through the host client which documents get a stamp. Repository() builds a fresh object on every
 * call, so a test may change it without affecting others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascon.Pilot.SDK;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;
using Ascon.Pilot.Theme.Controls.SearchBox.PresetItems;
using HostClient;
using Newtonsoft.Json;
using PdfGraphicLayers.FilterGrammar;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Services;
using PdfGraphicLayers.Tests.HostJobs;
using PdfGraphicLayers.Tests.PdfTool;
using Xunit;

namespace PdfGraphicLayers.Tests.Filters
{
    public class FilterTests
    {
        /// <summary>
        /// Fixed ids let states appear in filter text and in the state machine's transitions.
        /// </summary>
        private static readonly Guid Draft = new Guid("00000000-0000-0000-0000-0000000000d1");
        private static readonly Guid Approved = new Guid("00000000-0000-0000-0000-0000000000a2");
        private static readonly Guid Archived = new Guid("00000000-0000-0000-0000-0000000000c3");
        private static readonly Guid Machine = new Guid("00000000-0000-0000-0000-0000000000f0");

        private static AttributeInfo Attribute(string name, string title, AttributeType type, string configuration = null)
            => new AttributeInfo { Name = name, Title = title, Type = type, Configuration = configuration };

        /// <summary>
        /// Contracts and letters sharing a note and a state, people with a shared name, states of
        /// which one is in no state machine, and a service type that is never offered.
        /// </summary>
        private static Repository Repository()
        {
            // One state attribute instance is shared by both types; its configuration names the
            // Machine state machine by id.
            var state = Attribute("state", "Статус", AttributeType.UserState, "{\"stateMachineId\":\"" + Machine + "\"}");
            // The machine lists transitions only from Draft and Approved, so Archived belongs to
            // no machine.
            return new Repository
            {
                Types =
                {
                    new TypeInfo { Id = 1, Name = "contract", Title = "Договор", Sort = 1, Attributes = { Attribute("amount", "Сумма", AttributeType.Integer), Attribute("note", "Описание", AttributeType.String), Attribute("signed", "Дата подписания", AttributeType.DateTime), state, Attribute("author", "Автор", AttributeType.OrgUnit) } },
                    new TypeInfo { Id = 2, Name = "letter", Title = "Письмо", Sort = 2, Attributes = { Attribute("amount", "Сумма", AttributeType.Integer), Attribute("note", "Описание", AttributeType.String), Attribute("number", "Номер", AttributeType.String), state } },
                    new TypeInfo { Id = 3, Name = "service", Title = "Служебный", IsService = true }
                },
                People =
                {
                    new PersonInfo { Id = 1, Login = "a", DisplayName = "Иванов", ActualName = "Иванов" },
                    new PersonInfo { Id = 2, Login = "b", DisplayName = "Иванов", ActualName = "Иванов" },
                    new PersonInfo { Id = 3, Login = "c", DisplayName = "Петров", ActualName = "Петров", IsDeleted = true }
                },
                States =
                {
                    new UserStateInfo { Id = Draft, Name = "draft", Title = "Черновик" },
                    new UserStateInfo { Id = Approved, Name = "approved", Title = "Утверждён" },
                    new UserStateInfo { Id = Archived, Name = "archived", Title = "Архив" }
                },
                StateMachines = { new StateMachineInfo { Id = Machine, Transitions = { [Draft] = new List<Guid> { Approved }, [Approved] = new List<Guid>() } } }
            };
        }

        /// <summary>
        /// The dialog service writes to TextWriter.Null; the element-book test expects its dialog
        /// to end cancelled.
        /// </summary>
        private static FilterSearchExpressionContext Context() => new FilterSearchExpressionContext(Repository(), new AttributeFormatParser(), new DialogService(TextWriter.Null));

        /// <summary>
        /// The suggestions for the token at the given place from the end of the parsed text.
        /// </summary>
        private static List<IPresetItem> Suggestions(string localized, int fromEnd = 1)
        {
            var context = Context();
            var tokens = context.Parse(localized).Tokens;
            return context.GetPresetItems(tokens[tokens.Count - fromEnd]).ToList();
        }

        [Theory]
        [InlineData("type: contract;")]
        [InlineData("attribute: Сумма 100;")]
        public void RuleStampsOnlyTheDocumentsItsFilterTakes(string filter)
        {
            // The temporary store is always removed in finally, even if an assertion fails.
            var store = Directory.CreateTempSubdirectory("filters").FullName;
            try
            {
                // The host reads types and attributes from this serialized repository, so filters
                // resolve against the same data.
                File.WriteAllText(Path.Combine(store, Store.RepositoryFile), JsonConvert.SerializeObject(Repository()));
                var rule = new RuleSpec { Name = "Штамп", IsEnabled = true, FilterString = filter, Overlay = new OverlaySpec { Pages = "1", Primitives = { new RectPrimitiveSpec { Rect = new double[] { 0, 0, 60, 30 } } } } };
                File.WriteAllText(Path.Combine(store, Store.SettingsFile), RuleCollectionJson.Instance.SaveRulesToJson(new[] { rule }));
                // A contract with amount 100 passes both filters; a letter with amount 5 passes
                // neither.
                foreach (var (name, type, amount) in new[] { ("taken", "contract", 100), ("left", "letter", 5) })
                {
                    var folder = Directory.CreateDirectory(Path.Combine(store, name)).FullName;
                    File.WriteAllBytes(Path.Combine(folder, "doc.pdf"), EngineTestPdf.Make((EngineTestPdf.Text("x", 100, 700), 0)));
                    File.WriteAllText(Path.Combine(folder, Store.DocumentFile), JsonConvert.SerializeObject(new { type, attributes = new { amount } }));
                }

                Assert.Contains("1 stamp(s) placed", HostTests.RunHost(store, "view", "taken", Path.Combine(store, "taken.pdf")));
                Assert.Contains("0 stamp(s) placed", HostTests.RunHost(store, "view", "left", Path.Combine(store, "left.pdf")));
            }
            finally
            {
                Directory.Delete(store, true);
            }
        }

        /// <summary>
        /// A keyword with no argument yet is expected to come back unchanged.
        /// </summary>
        [Theory]
        [InlineData("-type: contract, letter; attribute: Статус set; \"a b\" attribute: Сумма 5;",
                    "-тип: contract, letter; атрибут: Статус задан; \"a b\" атрибут: Сумма 5;")]
        [InlineData("type: ", "type: ")]
        public void ToLocalizedExpressionWritesLocalizedKeywords(string invariant, string localized)
        {
            Assert.Equal(localized, Context().ToLocalizedExpression(invariant).ToString());
        }

        [Fact]
        public void TypeArgumentSuggestsUserTypesWithFiles()
        {
            // The service type is never offered; the others are expected in their Sort order.
            var items = Suggestions("тип: contract");

            Assert.Equal(new[] { "contract:Договор", "letter:Письмо" }, items.Select(x => x.Value + ":" + x.DisplayValue));
        }

        [Fact]
        public void AttributeNamesOfTwoTypesAreThoseBothHave()
        {
            Assert.Equal(new[] { "Номер", "Описание" }, Suggestions("тип: letter; атрибут: Описание").Select(x => x.Value).OrderBy(x => x));

            // With both types, only the attribute that both have is left. Its Description is the
            // internal name, and its tooltip ends with the type titles, one per line.
            var item = (PresetItem)Assert.Single(Suggestions("тип: contract, letter; атрибут: Описание"));

            Assert.Equal("note", item.Description);
            Assert.EndsWith("Договор" + Environment.NewLine + "Письмо", item.Tooltip);
        }

        [Fact]
        public void UserStatesOutsideTheAttributesMachineAreNotValid()
        {
            // All three states are offered; a state is marked valid only when it appears in the
            // attribute's machine.
            var items = Suggestions("тип: contract; атрибут: Статус " + Draft);

            Assert.Equal(new[] { "Архив:False", "Утверждён:True", "Черновик:True" }, items.Select(x => x.DisplayValue + ":" + x.IsValid).OrderBy(x => x));
        }

        [Fact]
        public void OrgUnitsGetUniqueNames()
        {
            // The two people named "Иванов" are told apart by adding the login of the second; the
            // deleted Петров is still listed.
            var items = Suggestions("атрибут: Автор 1");

            Assert.Equal(new[] { "1:Иванов", "2:Иванов (b)", "3:Петров" }, items.Select(x => x.Value + ":" + x.DisplayValue));
        }

        [Fact]
        public void ElementBookDialogFindsTheTypeThatHasTheAttribute()
        {
            var repository = Repository();
            // The element-book attribute is added only to the letter type, so the dialog has to
            // find that type.
            repository.Types[1].Attributes.Add(Attribute("book", "Справочник", AttributeType.ElementBook, "{\"description\":{\"allowMultiSelect\":true}}"));
            var context = new FilterSearchExpressionContext(repository, new AttributeFormatParser(), new DialogService(TextWriter.Null));
            // Draft is used only as some value after the attribute title.
            var token = context.Parse("атрибут: Справочник " + Draft).Tokens.Last();

            var item = (PresetItem)Assert.Single(context.GetPresetItems(token));

            // The host's dialog is cancelled, so the token is left as it is.
            Assert.Null(item.Command((TokenBase)token));
        }

        [Fact]
        public void DatePartsSuggestYearsMonthsDaysAndPeriods()
        {
            // The expected years come from today's date: the current year and the 15 years before
            // it.
            var year = DateTime.Today.Year;
            Assert.Equal(Enumerable.Range(0, 16).Select(i => (year - i).ToString()), Suggestions("атрибут: Дата подписания 2024.05.01", 5).Select(x => x.Value));
            Assert.Equal(Enumerable.Range(1, 12).Select(i => i.ToString("D2")), Suggestions("атрибут: Дата подписания 2024.05.01", 3).Select(x => x.Value));
            // May has 31 days, and 31 day items are expected.
            Assert.Equal(31, Suggestions("атрибут: Дата подписания 2024.05.01").Count);
            Assert.Equal(new[] { "today", "yesterday", "thisweek", "lastweek", "thismonth", "lastmonth", "thisyear", "lastyear" },
                Suggestions("атрибут: Дата подписания today").Select(x => x.Value));
        }

        [Fact]
        public void UnknownTokenKindGetsNoSuggestions()
        {
            // A token class that the context does not know gives an empty list, not an exception.
            Assert.Empty(Context().GetPresetItems(new UnknownToken()));
        }

        /// <summary>
        /// A minimal keyword token that no next token may follow.
        /// </summary>
        private sealed class UnknownToken : KeywordToken
        {
            public override string Alias => "?";
            public override string SerializationAlias => "?";
            public override string Hint => string.Empty;
            protected override List<Type> ValidNextTypes => new List<Type>();
        }
    }
}

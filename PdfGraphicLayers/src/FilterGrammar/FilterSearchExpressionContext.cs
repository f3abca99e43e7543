/*
 * Supplies the suggestion lists that a search box shows while a filter query is edited, choosing
 * the list from the kind of token under the cursor. Date tokens get fixed or generated presets.
 * Type, attribute, user-state and org-unit tokens get entries read from the object repository, and
 * element-book tokens get a command that opens a selection dialog. Display names are made unique
 * by GetObjectsWithUniqueNames. When the query names several types, BuildItemsIntersection keeps
 * only the attributes or states that every one of those types shares. Context values are read from
 * the token's Context under the keys TypeArgumentToken, AttributeNameTokenBase and
 * "AttributeTitle". The person list is built once and then reused for the lifetime of the
 * instance.
 */
using Ascon.Pilot.SDK;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;
using Ascon.Pilot.Theme.Controls.SearchBox.PresetItems;
using PdfGraphicLayers.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfGraphicLayers.FilterGrammar
{
    /// <summary>
    /// Помогает доставать элементы, которые будут показаны в представлении строки поиска
    /// при редактировании поискового запроса  
    /// </summary>
    public class FilterSearchExpressionContext : SearchExpressionContextBase
    {
        /// <summary>
        /// Source of people, types, user states and state machines. It is queried again on every
        /// call except for the cached person list.
        /// </summary>
        private readonly IObjectsRepository _repository;
        /// <summary>
        /// Parses attribute configuration strings into user-state and element-book configurations.
        /// A failed parse makes the caller return an empty or null result instead of throwing.
        /// </summary>
        private readonly IAttributeFormatParser _attributeFormatParser;
        private readonly IPilotDialogService _dialogService;
        /// <summary>
        /// Person presets, built on the first org-unit request. No shown code resets this list, so
        /// later changes in the repository are not reflected in it.
        /// </summary>
        private List<IPresetItem> _cachedPersons;

        /// <summary>
        /// All three services are required; passing null for any of them throws
        /// ArgumentNullException before the instance is usable.
        /// </summary>
        public FilterSearchExpressionContext(IObjectsRepository repository, IAttributeFormatParser attributeFormatParser, IPilotDialogService dialogService)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _attributeFormatParser = attributeFormatParser ?? throw new ArgumentNullException(nameof(attributeFormatParser));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        }

        /// <summary>
        /// Each read of this property creates a new factory; no instance is kept.
        /// </summary>
        public override ISearchExpressionFactory SearchExpressionFactory => new FilterSearchExpressionFactory();
        /// <summary>
        /// Each read builds a new invariant-culture context that shares this instance's repository,
        /// parser and dialog service, but not its person cache.
        /// </summary>
        public override ISearchExpressionContext InvariantCultureContext => new InvariantCultureFilterSearchExpressionContext(_repository, _attributeFormatParser, _dialogService);

        /// <summary>
        /// Checks the token kind in a fixed order and returns the first match. A token that matches
        /// none of the checks gets an empty sequence. The element-book branch returns a single item
        /// whose Command opens the selection dialog. The date branch offers eight relative periods,
        /// from today through last year.
        /// </summary>
        public override IEnumerable<IPresetItem> GetPresetItems(IToken target)
        {
            //UserMe for attribute
            if (target is OrgUnitMeArgumentToken)
                return new List<IPresetItem> { new PresetItem(SearchTokenAliases.OrgUnitMeTokenAlias, Strings.MeAlias, null, Strings.MeAlias) };

            //OrgUnit for attributes
            if (target is OrgUnitAttributeValueToken)
                return GetOrgUnitAttributePresetItems();

            //UserState for attribute
            if (target is UserStateAttributeValueToken userStateAttributeValueToken)
                return GetUserStatesWithUniqueDisplayNames(userStateAttributeValueToken);

            //ElementBook for attribute
            if (target is ElementBookAttributeValueSelectorToken elementBookAttributeValueSelectorToken)
                return new List<IPresetItem> { new PresetItem(elementBookAttributeValueSelectorToken.Alias, elementBookAttributeValueSelectorToken.Alias, elementBookAttributeValueSelectorToken.Hint) { Command = ShowElementBookView } };

            //date parts thesaurus
            if (target is DateTextArgumentToken) //date type without value is $Date:
                return new List<IPresetItem> { new PresetItem(DateTextArgumentToken.Today,         Strings.DateTokenPresetToday),
                                                   new PresetItem(DateTextArgumentToken.Yesterday,     Strings.DateTokenPresetYesterday),
                                                   new PresetItem(DateTextArgumentToken.ThisWeek,      Strings.DateTokenPresetThisWeek),
                                                   new PresetItem(DateTextArgumentToken.LastWeek,      Strings.DateTokenPresetLastWeek),
                                                   new PresetItem(DateTextArgumentToken.ThisMonth,     Strings.DateTokenPresetThisMounth),
                                                   new PresetItem(DateTextArgumentToken.LastMonth,     Strings.DateTokenPresetLastMounth),
                                                   new PresetItem(DateTextArgumentToken.ThisYear,      Strings.DateTokenPresetThisYear),
                                                   new PresetItem(DateTextArgumentToken.LastYear,      Strings.DateTokenPresetLastYear) };

            // If the current year is Y, an empty token gets only Y. A non-empty token gets Y, Y-1
            // … Y-15, which is sixteen entries.
            if (target is YearToken yearToken)
            {
                // An empty value means the user has not typed a year yet. This shortens the list
                // and also picks which hint text is shown.
                var isEmpty = string.IsNullOrEmpty(yearToken.Value);
                var currentYear = DateTime.Today.Year;
                // The single-year hint is used only when the token is empty and is not the top
                // subgroup. In every other case the list hint is used, including every non-empty
                // token.
                var preset = new List<IPresetItem> { new PresetItem(currentYear.ToString(), currentYear.ToString(), null, isEmpty && !yearToken.GetIsTopSubgroup() ? Strings.DateYearTokenHint : Strings.DateYearListTokenHint) };
                if (isEmpty)
                    return preset;

                // The loop starts at 1 because the current year is already in the list, so it adds
                // exactly fifteen earlier years.
                for (var i = 1; i < 16; i++)
                {
                    var previousYear = (currentYear - i).ToString();
                    preset.Add(new PresetItem(previousYear, previousYear));
                }
                return preset.AsEnumerable();
            }

            // Months come out as zero-padded two-digit strings, "01" through "12".
            if (target is MonthToken)
            {
                var preset = new List<IPresetItem>();
                for (var i = 0; i < 12; i++)
                {
                    // The "D2" format pads single digits, so month 3 becomes "03".
                    var monthNumber = (i + 1).ToString("D2");
                    preset.Add(new PresetItem(monthNumber, monthNumber));
                }

                return preset;
            }

            // The list always has 31 days, "01" through "31", whatever the chosen month, because
            // no month context is read here.
            if (target is DayToken)
            {
                var preset = new List<IPresetItem>();
                for (var i = 0; i < 31; i++)
                {
                    var dayNumber = (i + 1).ToString("D2");
                    preset.Add(new PresetItem(dayNumber, dayNumber));
                }

                return preset;
            }

            //names of attributes from a specified Type
            if (target is AttributeNameTokenBase attributeNameToken)
                return GetValidAttributesList(attributeNameToken);

            //all types list
            if (target is FilterTypeArgumentToken)
                return GetTypesWithUniqueDisplayNames().Select(x => new PresetItem(x.Value.Name.ToString(), x.Key, x.Value.IsDeleted ? Strings.DeletedType : null, null, true, x.Value.IsDeleted));

            // Fallback for token kinds that have no suggestions.
            return Array.Empty<IPresetItem>();
        }

        /// <summary>
        /// Получить пресеты для атрибута OrgUnit
        /// </summary>
        /// <returns>Пресеты атрибута OrgUnit</returns>
        protected IEnumerable<IPresetItem> GetOrgUnitAttributePresetItems()
        {
            // Builds the list only on the first call; every later call returns the same list
            // instance.
            if (_cachedPersons is null)
            {
                // The person's Id becomes the value and the unique display key becomes the label.
                // Deleted people are marked with a literal "DELETED" hint and the deleted flag.
                // Items whose DisplayValue is null or empty are dropped.
                _cachedPersons = GetPersonsWithUniqueDisplayNames().Select(x => new PresetItem(x.Value.Id.ToString(), x.Key, null, x.Value.IsDeleted ? "DELETED" : null, true, x.Value.IsDeleted))
                                                   .Where(x => !string.IsNullOrEmpty(x.DisplayValue))
                                                   .ToList<IPresetItem>();
            }
            return _cachedPersons;
        }
        /// <summary>
        /// Returns people keyed by a unique display label. Uniqueness is decided by DisplayName,
        /// with Login used as the fallback or disambiguating suffix.
        /// </summary>
        protected Dictionary<string, IPerson> GetPersonsWithUniqueDisplayNames()
        {
            var allPersons = _repository.GetPeople();

            // Active people are sorted by ActualName and placed before deleted people. Because
            // GetObjectsWithUniqueNames gives the bare name to whichever entry comes first, an
            // active person keeps the plain name and a deleted namesake gets the login suffix.
            var activePersons = allPersons.Where(x => !x.IsDeleted).OrderBy(x => x.ActualName);
            var deletedPersons = allPersons.Where(x => x.IsDeleted).OrderBy(x => x.ActualName);

            var sortedPersons = activePersons.ToList();
            sortedPersons.AddRange(deletedPersons);

            var personsWithUniqueNames = GetObjectsWithUniqueNames(sortedPersons,
                                                                   getDisplayName: x => x.DisplayName,
                                                                   getUniqueId: x => x.Login);

            return personsWithUniqueNames;
        }

        /// <summary>
        /// Accepts every proposed next token unchanged; no filtering is done in this context.
        /// </summary>
        public override IList<IToken> ValidateNextTokens(ISearchExpression expression, IToken token, IList<IToken> nextTokens)
        {
            return nextTokens;
        }

        /// <summary>
        /// Marks this as the culture-specific context. The invariant one is reached through
        /// InvariantCultureContext.
        /// </summary>
        public override bool IsInvariantCulture => false;

        /// <summary>
        /// Non-deleted types come first, then each group is ordered by Title. This ensures a live
        /// type keeps the plain title when a deleted type has the same title. Keys fall back to, or
        /// are suffixed with, the type Name.
        /// </summary>
        protected Dictionary<string, IType> GetTypesWithUniqueDisplayNames()
        {
            var arrangeObjects = GetSearchBrowsableTypes().OrderBy(t => t.IsDeleted).ThenBy(t => t.Title);
            var uniqueTypes = GetObjectsWithUniqueNames(arrangeObjects,
                                                        getDisplayName: x => x.Title,
                                                        getUniqueId: x => x.Name);

            return uniqueTypes;
        }

        /// <summary>
        /// Only non-service user types that have files are offered. The result is materialized into
        /// a list, so callers can enumerate it more than once without querying again.
        /// </summary>
        protected IReadOnlyCollection<IType> GetSearchBrowsableTypes()
        {
            return _repository.GetTypes().Where(x => IsUserType(x) && x.HasFiles).ToList();
        }

        protected bool IsUserType(IType type)
        {
            return !type.IsService && type.Kind == TypeKind.User;
        }

        /// <summary>
        /// Assigns each object a dictionary key that is unique within this call, taking objects in
        /// the order given so earlier ones get simpler keys. A free, non-blank display name is used
        /// as-is. A blank name uses the unique id. A name that is already taken becomes "name
        /// (id)". Duplicate null-or-whitespace names therefore fall through to the id form.
        /// </summary>
        protected static Dictionary<string, T> GetObjectsWithUniqueNames<T>(IEnumerable<T> objects,
                                                                            Func<T, string> getDisplayName,
                                                                            Func<T, string> getUniqueId)
        {
            var result = new Dictionary<string, T>();
            foreach (var entry in objects)
            {
                var displayName = getDisplayName(entry);
                var uniqueId = getUniqueId(entry);
                // Example with display name "A" and id "x" for three objects in a row: the first
                // gets "A", the second gets "A (x)", and the third also starts as "A (x)", which
                // is then resolved by the loop below.
                var entryKey = !string.IsNullOrWhiteSpace(displayName) && !result.ContainsKey(displayName) //обычное имя, ручные пресеты
                               ? displayName
                               : string.IsNullOrWhiteSpace(displayName)
                                 ? uniqueId //пресеты с пустым именем
                                 : (displayName + " (" + uniqueId + ")").Trim(); // имя неуникально, использую дабл

                //увеличиваю счетчик дублей, пока не будет уникальный ключ
                var doubleEntriesCount = 2;
                // The first collision appends " (2)". Each later collision swaps the previous
                // counter for the next one. Continuing the example, a third "A (x)" becomes "A (x)
                // (2)", and a fourth goes "(2)" → "(3)", giving "A (x) (3)".
                while (result.ContainsKey(entryKey))
                {
                    entryKey = doubleEntriesCount == 2
                               ? $"{entryKey} ({doubleEntriesCount})"
                               : entryKey.Replace($"({doubleEntriesCount - 1})", $"({doubleEntriesCount})");
                    doubleEntriesCount++;
                }

                // After the loop the key is unused, so Add cannot hit a duplicate key here.
                result.Add(entryKey, entry);
            }

            return result;
        }

        /// <summary>
        /// Lists every user state in the repository, not only the states valid for the chosen
        /// attribute. Each item is flagged by whether its Name appears, ignoring case, in the list
        /// from GetValidUserStatesList. Valid items also carry that list's type tooltip.
        /// </summary>
        private List<PresetItem> GetUserStatesWithUniqueDisplayNames(UserStateAttributeValueToken target)
        {
            var allStates = _repository.GetUserStates().Select(x => new UserStateSearchItem(x)).ToList();

            var validList = GetValidUserStatesList(target);
            // States are keyed by Title, falling back to or suffixed with Name. Entries with an
            // empty key are then dropped.
            var allWithKeys = GetObjectsWithUniqueNames(allStates, x => x.State.Title, x => x.State.Name);

            var filtered = allWithKeys.Where(x => !string.IsNullOrEmpty(x.Key));
            var mapped = filtered.Select(x =>
            {
                var validState = validList.FirstOrDefault(ss => ss.State.Name.Equals(x.Value.State.Name, StringComparison.OrdinalIgnoreCase));
                var isValid = validState != null;
                return new PresetItem(x.Value.State.Id.ToString(), x.Key, null, x.Value.State.IsDeleted ? Strings.DeletedState : null, isValid, x.Value.State.IsDeleted) { Tooltip = validState?.Tooltip };
            });
            return mapped.ToList();
        }

        /// <summary>
        /// Фильтрует и объединяет статусы атрибутов по спецификации
        /// </summary>
        /// <param name="target">Токен, содержащий типы и делающий контекст</param>
        /// <returns>Список возможных статусов атрибута с тултипом</returns>
        private List<UserStateSearchItem> GetValidUserStatesList(UserStateAttributeValueToken target)
        {
            // Missing or non-list context data is treated as no type restriction. Empty names are
            // removed so that they neither restrict the types nor count toward the intersection
            // decision.
            var specifiedTypesNames = target.Context[nameof(TypeArgumentToken)].Value as List<string> ?? new List<string>();
            specifiedTypesNames = specifiedTypesNames.Where(x => !string.IsNullOrEmpty(x)).ToList();

            // Non-deleted types come first and are then ordered by Sort. With no type names given,
            // every user type is considered.
            var typeList = _repository.GetTypes().OrderBy(x => x.IsDeleted).ThenBy(x => x.Sort).Where(x => IsUserType(x) && (!specifiedTypesNames.Any() || specifiedTypesNames.Contains(x.Name))).ToList();

            var specifiedAttributeName = target.Context[nameof(AttributeNameTokenBase)].Value as string;
            var specifiedAttributeTitle = target.Context["AttributeTitle"].Value as string;

            // Pairs each type with its first attribute that matches the edited attribute's name
            // and title and is of type UserState. Types without such an attribute are dropped
            // before building the items.
            var attributesTypes = typeList.Select(t => new Tuple<IAttribute, IType>(t.Attributes.FirstOrDefault(a => a.Name == specifiedAttributeName && a.Title == specifiedAttributeTitle && a.Type == AttributeType.UserState), t)).Where(pair => pair.Item1 != null).ToList();

            // The dictionaries are built once so that the per-type lookups below are direct Id
            // lookups.
            var userStates = _repository.GetUserStates().ToDictionary(x => x.Id);
            var stateMachines = _repository.GetUserStateMachines().ToDictionary(x => x.Id);

            // Intersection is decided by how many type names the query specified, not by how many
            // types matched. One name or none gives the union of states.
            var countOfTypes = specifiedTypesNames.Count;
            return this.BuildItemsIntersection(
                attributesTypes, (countOfTypes > 1),
                attributeTypePair =>
                {
                    // If the configuration can't be parsed, has an empty state machine id, or
                    // points to an unknown machine, the type contributes no states. Under
                    // intersection mode that also clears the states gathered from the other types.
                    if (!_attributeFormatParser.TryParseUserStateConfiguration(attributeTypePair.Item1.Configuration2(), out var configuration))
                        return new Dictionary<string, UserStateSearchItem>();

                    var statemachineId = configuration.StateMachineId;
                    if (statemachineId == Guid.Empty)
                        return new Dictionary<string, UserStateSearchItem>();

                    if (!stateMachines.TryGetValue(statemachineId, out var statemachine))
                        return new Dictionary<string, UserStateSearchItem>();

                    // States are taken from the machine's StateTransitions keys and resolved
                    // through the state dictionary; unknown ids are skipped. Each state starts
                    // with its type's Title as the tooltip.
                    var statusSearchItems = statemachine.StateTransitions
                                            .Select(state =>
                                            {
                                                return !userStates.TryGetValue(state.Key, out var userState) ? null : userState;
                                            })
                                            .Where(state => state != null)
                                            .ToDictionary(state => state.Name, state => new UserStateSearchItem(state) { Tooltip = attributeTypePair.Item2.Title });
                    return statusSearchItems;
                },
                (presetItem, attributeTypePair) =>
                {
                    // A state that is shared by another type gets that type appended on a new
                    // line, so the tooltip ends up listing every type that offers it.
                    presetItem.Tooltip += GetTooltipEntryForType(attributeTypePair.Item2);
                }).ToList();
        }

        /// <summary>
        /// Pairs a user state with a mutable tooltip, so the intersection callback can keep
        /// extending the tooltip as more types share the state.
        /// </summary>
        public class UserStateSearchItem
        {
            public IUserState State { get; }
            public string Tooltip { get; set; }
            public UserStateSearchItem(IUserState state)
            {
                State = state;
            }
        }

        /// <summary>
        /// Фильтрует и объединяет атрибуты по спецификации
        /// </summary>
        /// <param name="target">Токен, содержащий типы и делающий контекст</param>
        /// <returns>Список айтемов для токена атрибута с тултипом</returns>
        protected List<PresetItem> GetValidAttributesList(AttributeNameTokenBase target)
        {
            // Returns the attributes of the named types whose AttributeType fits the token kind,
            // merged across types. With more than one type named, only attributes common to all of
            // them are kept.
            var specifiedTypesNames = target.Context[nameof(TypeArgumentToken)].Value as List<string> ?? new List<string>();
            specifiedTypesNames = specifiedTypesNames.Where(x => !string.IsNullOrEmpty(x)).ToList();

            // An unrecognized token kind yields an empty list here, so no attributes match and the
            // result is empty.
            var complimentaryTypes = GetComplimentaryAttrTypes(target);
            
            // GetSearchBrowsableTypes already keeps only user types with files. This ordering puts
            // live types before deleted ones, which also decides whose item is kept when several
            // types share a key.
            var typeList = GetSearchBrowsableTypes().OrderBy(x => x.IsDeleted).ThenBy(x => x.Sort).Where(x => !specifiedTypesNames.Any() || specifiedTypesNames.Contains(x.Name.ToString())).ToList();
            var countOfTypes = specifiedTypesNames.Count;
            return this.BuildItemsIntersection(
                typeList, (countOfTypes > 1),
                type =>
                {
                    var presetItemsForThisType = new Dictionary<string, PresetItem>();
                    var validAttributesForType = type.Attributes.Where(x => complimentaryTypes.Contains(x.Type))
                                                                .OrderBy(x => x.DisplaySortOrder);
                    foreach (var attribute in validAttributesForType)
                    {
                        // The key combines name, title and type category. Attributes from
                        // different types merge only when all three match; for example, Integer
                        // and Double both map to the same number category.
                        var uniqueNameAttrKey = attribute.Name + "\\" + attribute.Title + "\\" + AttrTypeToString(attribute.Type);
                        var displayTypeTitle = AttrTypeToString(attribute.Type);
                        // With exactly one type named, no tooltip is set. In every other case the
                        // tooltip starts with the types-list caption followed by this type's line.
                        var tooltip = countOfTypes == 1 ? null : GetTooltipEntryForType(type);
                        // Sort ranks items by type first, then by attribute order within the type,
                        // with deleted types last. For example, DisplaySortOrder 3 in a type with
                        // Sort 2 gives 203, and the same attribute in a deleted type gives 10203.
                        var presetEntry = new PresetItem(attribute.Title, attribute.Title, attribute.Name, displayTypeTitle, true, type.IsDeleted)
                        {
                            Tooltip = tooltip != null ? Strings.TypesListTooltip + tooltip : null,
                            Sort = attribute.DisplaySortOrder + (type.Sort * 100) + (type.IsDeleted ? 10000 : 0)
                        };
                        presetItemsForThisType.Add(uniqueNameAttrKey, presetEntry);
                    }

                    return presetItemsForThisType;
                },
                (presetItem, type) =>
                {
                    // A shared attribute gets each further type appended to its tooltip. The item
                    // itself keeps the title and sort from the first type that produced it.
                    presetItem.Tooltip += GetTooltipEntryForType(type);
                }).ToList();
        }

        /// <summary>
        /// Runs as the element-book preset's command. It finds the attribute being edited, opens
        /// the element-book dialog with the current selection checked, and returns the chosen ids
        /// as query text, or null if there is nothing to insert.
        /// </summary>
        private string ShowElementBookView(TokenBase target)
        {
            var specifiedTypesNames = target.Context[nameof(TypeArgumentToken)].Value as List<string> ?? new List<string>();
            specifiedTypesNames = specifiedTypesNames.Where(x => !string.IsNullOrEmpty(x)).ToList();
            // Unlike the attribute and state lists, deleted types are excluded here, so a dialog
            // is only opened for live types.
            var typeList = GetSearchBrowsableTypes().Where(x => IsUserType(x) && !x.IsDeleted && (!specifiedTypesNames.Any() || specifiedTypesNames.Contains(x.Name))).ToList();
            var specifiedAttributeName = target.Context[nameof(AttributeNameTokenBase)].Value as string;

            Tuple<IAttribute, IType> attributeTypePair;
            // An inherited attribute name holds a parent type id and an attribute name joined by
            // INHERITED_ATTRIBUTE_SEPARATOR. The parent is looked up among all browsable types
            // rather than the filtered type list, and its title is not compared.
            if (specifiedAttributeName.Contains(INHERITED_ATTRIBUTE_SEPARATOR))
            {
                var inheritedAttrParts = specifiedAttributeName.Split(new[] { INHERITED_ATTRIBUTE_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
                // int.Parse throws FormatException if the first part is not an integer.
                var parentType = int.Parse(inheritedAttrParts[0]);
                var parentAttributeName = inheritedAttrParts[1];
                attributeTypePair = GetSearchBrowsableTypes().Where(t => t.Id.Equals(parentType)).Select(t => new Tuple<IAttribute, IType>(t.Attributes?.FirstOrDefault(a => a.Name == parentAttributeName), t)).FirstOrDefault(pair => pair.Item1 != null && ParseElementBookConfiguration(pair.Item1.Configuration2())?.Description != null);
            }
            else
            {
                var specifiedAttributeTitle = target.Context["AttributeTitle"].Value as string;
                // Only attributes whose configuration parses to an element-book configuration with
                // a non-null Description count as a match, and the first matching type wins.
                attributeTypePair = typeList.Select(t => new Tuple<IAttribute, IType>(t.Attributes?.FirstOrDefault(a => a.Name == specifiedAttributeName && a.Title == specifiedAttributeTitle), t)).FirstOrDefault(pair => pair.Item1 != null && ParseElementBookConfiguration(pair.Item1.Configuration2())?.Description != null);
            }

            if (attributeTypePair == null)
            {
                // No matching attribute throws an exception instead of returning null, with the
                // attribute name included in the formatted message.
                throw new Exception(string.Format(Strings.ElementBookConfigurationIsEmpty, specifiedAttributeName));
            }

            (var attribute, var type) = attributeTypePair;

            var config = ParseElementBookConfiguration(attribute.Configuration2());
            if (config == null)
                return null;

            // A previous selection is restored only when the token already holds a value. A
            // selector token without a value opens the dialog with nothing checked.
            var currentValue = target is ElementBookAttributeValueToken elementBookAttributeValueToken ? GetParsedIds(elementBookAttributeValueToken.ToString()) : null;

            // The dialog receives the raw configuration and a key built as
            // "TypeName-AttributeName". Multi-select follows the configuration, and checking is
            // always enabled.
            var result = _dialogService.ShowElementBookDialog(attribute.Configuration2(), type.Name + "-" + attribute.Name,
                _dialogService.NewOptions()
                              .WithOkButtonCaption(null)
                              .WithAllowMultiSelect(config.Description.AllowMultiSelect)
                              .WithAllowChecking(true)
                              .WithCheckedNodes(currentValue?.Cast<object>() ?? new List<object>()));

            // A null dialog result produces null instead of any text for the query.
            if (result == null)
                return null;

            var ids = result.Select(x => x.Id);
            // Ids are joined with the separator alias plus a space, so two ids a and b become
            // "a<sep> b".
            return string.Join(SearchTokenAliases.SeparatorAlias + " ", ids);
        }

        /// <summary>
        /// Splits the token text on commas and keeps only the parts that parse as Guids; other
        /// parts are skipped without error. TrimEnd with an empty character array removes trailing
        /// whitespace.
        /// </summary>
        private List<Guid> GetParsedIds(string str)
        {
            var splittedStr = str.Split(',').Select(x => x.TrimEnd(Array.Empty<char>()));
            var list = new List<Guid>();
            foreach (var guid in splittedStr)
            {
                if (Guid.TryParse(guid, out var parsedGuid))
                    list.Add(parsedGuid);
            }

            return list;
        }

        /// <summary>
        /// Returns null when the configuration string can't be parsed, so callers can use ?. checks
        /// in place of the Try pattern.
        /// </summary>
        private IElementBookConfiguration ParseElementBookConfiguration(string configuration)
        {
            if (!_attributeFormatParser.TryParseElementBookConfiguration(configuration, out var elementBookConfiguration))
                return null;
            return elementBookConfiguration;

        }

        //на какие типы атрибутов можно напоролмнить этот тип
        private List<AttributeType> GetComplimentaryAttrTypes(AttributeNameTokenBase token)
        {
            if (token is StringAttributeNameToken)
            {
                return new List<AttributeType>
                        {
                            AttributeType.String,
                            AttributeType.Numerator,
                        };
            }

            if (token is DateAttributeNameToken)
            {
                return new List<AttributeType>
                        {
                            AttributeType.DateTime,
                        };
            }

            if (token is FloatNumberAttributeNameToken)
            {
                return new List<AttributeType>
                        {
                            AttributeType.Double,
                            AttributeType.Decimal
                        };
            }

            if (token is IntegerNumberAttributeNameToken)
            {
                return new List<AttributeType>
                        {
                            AttributeType.Integer,
                        };
            }

            if (token is UserStateAttributeNameToken)
            {
                return new List<AttributeType>
                        {
                            AttributeType.UserState,
                        };
            }

            if (token is OrgUnitAttributeNameToken)
            {
                return new List<AttributeType>
                        {
                            AttributeType.OrgUnit,
                        };
            }

            if (token is ElementBookAttributeNameToken)
            {
                return new List<AttributeType>
                        {
                            AttributeType.ElementBook,
                        };
            }

            return new List<AttributeType>();
        }

        /// <summary>
        /// Converts an attribute type to a localized category label that is used both as the
        /// display hint and as part of the merge key. Several types share one label, and unknown
        /// types give an empty string.
        /// </summary>
        private string AttrTypeToString(AttributeType type)
        {
            switch (type)
            {
                case AttributeType.String:
                case AttributeType.Numerator:
                    return Strings.AttributeTypeString;
                case AttributeType.Integer:
                case AttributeType.Decimal:
                case AttributeType.Double:
                    return Strings.AttributeTypeNumber;
                case AttributeType.DateTime:
                    return Strings.AttributeTypeDate;
                case AttributeType.UserState:
                    return Strings.AttributeTypeUserState;
                case AttributeType.OrgUnit:
                    return Strings.AttributeTypeOrgUnit;
                case AttributeType.ElementBook:
                    return Strings.AttributeTypeElementBook;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Starts with a newline, so consecutive entries stack as separate lines under the
        /// tooltip's first line. Deleted types are suffixed with the deleted label.
        /// </summary>
        protected string GetTooltipEntryForType(IType type) => Environment.NewLine + type.Title + (type.IsDeleted ? " - " + Strings.DeletedType : string.Empty);

        /// <summary>
        /// Merges the keyed items built for each source element. Without intersect, the result is
        /// the union of keys, where the first item for a key wins and later repeats call
        /// onItemDuplicated. With intersect, the first element seeds the result and each later
        /// element removes keys it lacks. For example, {x,y} then {y,z} gives {y} with intersection
        /// and {x,y,z} without; in both cases y's callback runs once for the second element.
        /// </summary>
        protected List<TOut> BuildItemsIntersection<TIn, TOut>(List<TIn> sourceElements, bool intersect,
                                                               Func<TIn, Dictionary<string, TOut>> buildItemsForElement,
                                                               Action<TOut, TIn> onItemDuplicated)
    
        {
            var resultItemsIntersection = new Dictionary<string, TOut>();

            var reduceToIntersection = intersect ? ListIntersectionMode.NextIteration : ListIntersectionMode.Disabled;

            foreach (var element in sourceElements)
            {
                var presetItemsForCurrentElement = buildItemsForElement(element);
                ProcessIntersection(onItemDuplicated, resultItemsIntersection, reduceToIntersection, element, presetItemsForCurrentElement);
                // The first element is processed as a union to seed the result. Switching modes
                // afterwards makes every later element filter the result instead of adding to it.
                if (reduceToIntersection == ListIntersectionMode.NextIteration)
                    reduceToIntersection = ListIntersectionMode.ThisIteration;
            }

            return resultItemsIntersection.Values.ToList();
        }

        private static void ProcessIntersection<TIn, TOut>(Action<TOut, TIn> onItemDuplicated, Dictionary<string, TOut> resultItemsIntersection, ListIntersectionMode reduceToIntersection, TIn element, Dictionary<string, TOut> presetItemsForCurrentElement)
        {
            // In filter mode, keys that only the current element has are never added, and the
            // surviving value is always the one stored earlier.
            if (reduceToIntersection == ListIntersectionMode.ThisIteration)
            {
                var intersection = resultItemsIntersection.Keys.Intersect(presetItemsForCurrentElement.Keys).ToList();
                // The loop iterates over a copy of the keys because removing entries while
                // enumerating the dictionary's own key collection would throw.
                foreach (var item in resultItemsIntersection.Keys.ToList())
                {
                    if (intersection.Contains(item))
                    {
                        onItemDuplicated(resultItemsIntersection[item], element);
                    }
                    else
                    {
                        resultItemsIntersection.Remove(item);
                    }
                }
            }
            else
            {
                // Union mode, used when intersection is off and for the first element when it is
                // on.
                foreach (var key in presetItemsForCurrentElement.Keys)
                {
                    if (resultItemsIntersection.ContainsKey(key))
                        onItemDuplicated(resultItemsIntersection[key], element);
                    else
                        resultItemsIntersection.Add(key, presetItemsForCurrentElement[key]);
                }
            }
        }

        /// <summary>
        /// Tracks how the merge treats the current element: union for every element, union now and
        /// filter after, or filter now.
        /// </summary>
        private enum ListIntersectionMode
        {
            Disabled,
            NextIteration,
            ThisIteration
        }
    }
}

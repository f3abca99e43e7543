// Stand-in for the host client's object store: documents, snapshots, files, types, people, org units and states read from a folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ascon.Pilot.SDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostClient
{
    /// <summary>
    /// The folder a user gives: settings.json, an optional repository.json, and one sub-folder a
    /// document (its current files, document.json, and earlier snapshots under versions/).
    /// </summary>
    public sealed class Store
    {
        public const string SettingsFile = "settings.json";
        public const string RepositoryFile = "repository.json";
        public const string DocumentFile = "document.json";
        public const string VersionsFolder = "versions";
        private const string VersionFolderFormat = "yyyyMMdd'T'HHmmssfffffff'Z'";
        // Used when document.json names no version, so ids and position files stay stable.
        private static readonly DateTime DefaultVersion = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public Store(string folder)
        {
            Folder = Path.GetFullPath(folder);
            var repositoryPath = Path.Combine(Folder, RepositoryFile);
            Repository = File.Exists(repositoryPath)
                ? JsonConvert.DeserializeObject<Repository>(File.ReadAllText(repositoryPath))
                : new Repository();
            Reload();
        }

        public string Folder { get; }
        public Repository Repository { get; }
        public IReadOnlyList<StoredObject> Documents { get; private set; }

        public void Reload()
        {
            Documents = Directory.GetDirectories(Folder)
                .Where(x => File.Exists(Path.Combine(x, DocumentFile)))
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(Load)
                .ToList();
        }

        public StoredObject Find(string name)
        {
            var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(name));
            return Documents.FirstOrDefault(x => x.FolderName == folder)
                ?? throw new ArgumentException("no document folder with document.json: " + name);
        }

        public IDataObject FindById(Guid id)
        {
            return Documents.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// File names may hold '/' (overlay names are Base64), which a folder cannot keep as is.
        /// </summary>
        public static string ToDiskName(string name)
        {
            return name.Replace("%", "%25").Replace("/", "%2F");
        }

        public static string FromDiskName(string name)
        {
            return Regex.Replace(name, "%(25|2F)", m => m.Value == "%25" ? "%" : "/");
        }

        public static string VersionFolder(DateTime created)
        {
            return created.ToUniversalTime().ToString(VersionFolderFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Moves the current files into versions/ and starts an empty current snapshot.
        /// </summary>
        public static void StartSnapshot(StoredObject document, DateTime created)
        {
            var target = Directory.CreateDirectory(Path.Combine(document.Folder, VersionsFolder, VersionFolder(document.ActualFileSnapshot.Created))).FullName;
            foreach (var file in Directory.GetFiles(document.Folder).Where(x => Path.GetFileName(x) != DocumentFile))
            {
                File.Move(file, Path.Combine(target, Path.GetFileName(file)));
            }
            var path = Path.Combine(document.Folder, DocumentFile);
            var json = JObject.Parse(File.ReadAllText(path));
            json["version"] = created.ToUniversalTime();
            File.WriteAllText(path, json.ToString());
        }

        private StoredObject Load(string folder)
        {
            var spec = JsonConvert.DeserializeObject<DocumentJson>(File.ReadAllText(Path.Combine(folder, DocumentFile)));
            var name = Path.GetFileName(folder);
            // Without an id in document.json the id is hashed from the folder name, so renaming
            // the folder gives the document a new id and new file ids.
            var id = spec.Id ?? HashId(name);
            var version = spec.Version ?? spec.Created ?? DefaultVersion;
            var document = new StoredObject
            {
                Id = id,
                Folder = folder,
                FolderName = name,
                DisplayName = spec.DisplayName ?? name,
                Created = spec.Created ?? version,
                Creator = Repository.PersonFor(spec.Creator ?? "admin"),
                Type = Repository.TypeFor(spec.Type ?? "document", spec.Attributes),
                Attributes = spec.Attributes,
                ActualFileSnapshot = LoadSnapshot(id, folder, version)
            };
            var versions = Path.Combine(folder, VersionsFolder);
            document.PreviousFileSnapshots = (Directory.Exists(versions) ? Directory.GetDirectories(versions) : Array.Empty<string>())
                .Select(x => LoadSnapshot(id, x, DateTime.ParseExact(Path.GetFileName(x), VersionFolderFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)))
                .OrderByDescending(x => x.Created)
                .ToList();
            // Signature requests belong to the PDF file; each is signed by its .sig file when present.
            var files = document.ActualFileSnapshot.Files.Cast<StoredFile>().ToList();
            var pdf = files.FirstOrDefault(x => x.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
            if (pdf != null)
            {
                pdf.SignatureRequests = spec.Signatures.Select(x => new SignatureRequest
                {
                    Role = x.Role,
                    PositionId = Repository.OrgUnitFor(x.Position),
                    Signs = files.Where(f => f.Name == x.File).Select(f => f.Id.ToString()).ToList()
                }).ToList();
            }
            return document;
        }

        private static Snapshot LoadSnapshot(Guid documentId, string folder, DateTime created)
        {
            var files = Directory.GetFiles(folder)
                .Where(x => Path.GetFileName(x) != DocumentFile)
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(x =>
                {
                    var name = FromDiskName(Path.GetFileName(x));
                    return new StoredFile
                    {
                        Id = HashId(documentId + "|" + created.Ticks + "|" + name),
                        Name = name,
                        Path = x,
                        Created = File.GetLastWriteTimeUtc(x)
                    };
                });
            return new Snapshot { Created = created, Folder = folder, Files = files.ToList() };
        }

        // Ids derived from names keep the same file the same between runs.
        private static Guid HashId(string text)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        private sealed class DocumentJson
        {
            public Guid? Id { get; set; }
            public string Type { get; set; }
            public string DisplayName { get; set; }
            public string Creator { get; set; }
            public DateTime? Created { get; set; }
            public DateTime? Version { get; set; }
            public Dictionary<string, object> Attributes { get; set; } = new Dictionary<string, object>();
            public List<SignatureJson> Signatures { get; set; } = new List<SignatureJson>();
        }

        private sealed class SignatureJson
        {
            public string File { get; set; }
            public string Role { get; set; }
            /// <summary>
            /// The org unit's id, or its title.
            /// </summary>
            public JToken Position { get; set; }
        }
    }

    public sealed class StoredObject : IDataObject
    {
        public Guid Id { get; set; }
        public string Folder { get; set; }
        public string FolderName { get; set; }
        public string DisplayName { get; set; }
        public DateTime Created { get; set; }
        public IPerson Creator { get; set; }
        public IType Type { get; set; }
        public IReadOnlyDictionary<string, object> Attributes { get; set; }
        public IEnumerable<IFile> Files => ActualFileSnapshot.Files;
        public IFilesSnapshot ActualFileSnapshot { get; set; }
        public IEnumerable<IFilesSnapshot> PreviousFileSnapshots { get; set; }

        public IEnumerable<Snapshot> Snapshots => PreviousFileSnapshots.Prepend(ActualFileSnapshot).Cast<Snapshot>();
    }

    public sealed class Snapshot : IFilesSnapshot
    {
        public DateTime Created { get; set; }
        public string Folder { get; set; }
        public IEnumerable<IFile> Files { get; set; }
    }

    public sealed class StoredFile : IFile
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime Created { get; set; }
        public IEnumerable<ISignatureRequest> SignatureRequests { get; set; } = Array.Empty<ISignatureRequest>();
    }

    public sealed class SignatureRequest : ISignatureRequest
    {
        public string Role { get; set; }
        public int PositionId { get; set; }
        public IEnumerable<string> Signs { get; set; }
    }

    /// <summary>
    /// Types, people, org units and user states: those repository.json lists, and those the
    /// documents name that it does not.
    /// </summary>
    public sealed class Repository : IObjectsRepository
    {
        public List<TypeInfo> Types { get; set; } = new List<TypeInfo>();
        public List<PersonInfo> People { get; set; } = new List<PersonInfo>();
        public List<OrgUnitInfo> OrgUnits { get; set; } = new List<OrgUnitInfo>();
        public List<UserStateInfo> States { get; set; } = new List<UserStateInfo>();
        public List<StateMachineInfo> StateMachines { get; set; } = new List<StateMachineInfo>();

        public IOrganisationUnit GetOrganisationUnit(int id) => OrgUnits.FirstOrDefault(x => x.Id == id);
        public IReadOnlyCollection<IPerson> GetPeople() => People;
        public IReadOnlyCollection<IType> GetTypes() => Types;
        public IReadOnlyCollection<IUserState> GetUserStates() => States;
        public IReadOnlyCollection<IUserStateMachine> GetUserStateMachines() => StateMachines;

        /// <summary>
        /// Any unknown login gets a new person in this stub, with the next id counted from the list
        /// size, where the host client's repository holds only people that exist.
        /// </summary>
        public IPerson PersonFor(string login)
        {
            var person = People.FirstOrDefault(x => x.Login == login);
            if (person == null)
            {
                person = new PersonInfo { Id = People.Count + 1, Login = login, DisplayName = login, ActualName = login };
                People.Add(person);
            }
            return person;
        }

        /// <summary>
        /// A type repository.json does not list gets the attributes its documents carry, typed by their values.
        /// </summary>
        public IType TypeFor(string name, IReadOnlyDictionary<string, object> attributes)
        {
            var type = Types.FirstOrDefault(x => x.Name == name);
            if (type == null)
            {
                type = new TypeInfo { Id = Types.Count + 1, Name = name, Title = name, Sort = Types.Count + 1, Inferred = true };
                Types.Add(type);
            }
            if (type.Inferred)
            {
                foreach (var pair in attributes.Where(p => type.Attributes.All(a => a.Name != p.Key)))
                {
                    type.Attributes.Add(new AttributeInfo
                    {
                        Name = pair.Key,
                        Title = pair.Key,
                        DisplaySortOrder = type.Attributes.Count,
                        Type = pair.Value switch
                        {
                            long => AttributeType.Integer,
                            double => AttributeType.Double,
                            DateTime => AttributeType.DateTime,
                            _ => AttributeType.String
                        }
                    });
                }
            }
            return type;
        }

        /// <summary>
        /// Null gives 0, and an integer is passed through without checking that such a unit exists.
        /// An unknown title makes a new unit numbered one above the largest id, so with ids 3 and 7
        /// it gets 8, or 1 when there are none.
        /// </summary>
        public int OrgUnitFor(JToken position)
        {
            if (position == null || position.Type == JTokenType.Null)
            {
                return 0;
            }
            if (position.Type == JTokenType.Integer)
            {
                return position.Value<int>();
            }
            var title = position.Value<string>();
            var unit = OrgUnits.FirstOrDefault(x => x.Title == title);
            if (unit == null)
            {
                unit = new OrgUnitInfo { Id = OrgUnits.Select(x => x.Id).DefaultIfEmpty().Max() + 1, Title = title };
                OrgUnits.Add(unit);
            }
            return unit.Id;
        }
    }

    public sealed class TypeInfo : IType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public int Sort { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsService { get; set; }
        public bool HasFiles { get; set; } = true;
        public TypeKind Kind { get; set; } = TypeKind.User;
        public List<AttributeInfo> Attributes { get; set; } = new List<AttributeInfo>();
        IEnumerable<IAttribute> IType.Attributes => Attributes;
        [JsonIgnore]
        public bool Inferred { get; set; }
    }

    public sealed class AttributeInfo : IAttribute
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public AttributeType Type { get; set; }
        public int DisplaySortOrder { get; set; }
        /// <summary>
        /// JSON that AttributeFormatParser reads: {"stateMachineId": …} or {"description": {"allowMultiSelect": …}}.
        /// </summary>
        public string Configuration { get; set; }
        public string Configuration2() => Configuration;
    }

    public sealed class PersonInfo : IPerson
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public string ActualName { get; set; }
        public bool IsDeleted { get; set; }
    }

    public sealed class OrgUnitInfo : IOrganisationUnit
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public sealed class UserStateInfo : IUserState
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsDeleted { get; set; }
    }

    public sealed class StateMachineInfo : IUserStateMachine
    {
        public Guid Id { get; set; }
        public Dictionary<Guid, List<Guid>> Transitions { get; set; } = new Dictionary<Guid, List<Guid>>();
        public IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> StateTransitions =>
            Transitions.ToDictionary(x => x.Key, x => (IReadOnlyList<Guid>)x.Value);
    }
}

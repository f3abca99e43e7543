// Stand-in for the host client's services the plug-in imports: files, modifier, settings, dialogs, format parser, client info, menus, automation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Automation;
using Ascon.Pilot.SDK.Menu;
using Newtonsoft.Json;

namespace HostClient
{
    public sealed class FileProvider : IFileProvider
    {
        // Every file of the store is on disk, so nothing needs downloading.
        public bool IsFull(Guid fileId) => true;

        public Stream OpenRead(IFile file) => new MemoryStream(File.ReadAllBytes(((StoredFile)file).Path));
    }

    /// <summary>
    /// Keeps the edits until Apply, then writes them into the store's folder and reloads it.
    /// </summary>
    public sealed class ObjectModifier : IObjectModifier
    {
        private readonly Store _store;
        private readonly TextWriter _output;
        private readonly List<Action> _pending = new List<Action>();

        public ObjectModifier(Store store, TextWriter output)
        {
            _store = store;
            _output = output;
        }

        public IObjectBuilder Edit(IDataObject obj) => new Builder(this, (StoredObject)obj);

        public void Apply()
        {
            foreach (var edit in _pending)
            {
                edit();
            }
            _pending.Clear();
            _store.Reload();
        }

        private sealed class Builder : IObjectBuilder
        {
            private readonly ObjectModifier _owner;
            private readonly StoredObject _document;

            public Builder(ObjectModifier owner, StoredObject document)
            {
                _owner = owner;
                _document = document;
            }

            public IObjectBuilder CreateFileSnapshot(string reason)
            {
                Add(() =>
                {
                    Store.StartSnapshot(_document, DateTime.UtcNow);
                    _owner._output.WriteLine($"{_document.FolderName}: new snapshot ({reason})");
                });
                return this;
            }

            /// <summary>
            /// In this stub the created, lastAccess and lastWrite times are ignored, so a written
            /// file carries whatever time the disk gives it when the queued edit runs.
            /// </summary>
            public void AddFile(string name, Stream stream, DateTime created, DateTime lastAccess, DateTime lastWrite)
            {
                var bytes = ReadAll(stream);
                Add(() => Write(_document.Folder, name, bytes));
            }

            public void AddFileInSnapshot(DateTime snapshotCreated, string name, Stream stream, DateTime created, DateTime lastAccess, DateTime lastWrite, ref Guid fileId)
            {
                var bytes = ReadAll(stream);
                var folder = _document.Snapshots.First(x => x.Created.Ticks == snapshotCreated.Ticks).Folder;
                Add(() => Write(folder, name, bytes));
            }

            public void ReplaceFileInSnapshot(DateTime snapshotCreated, Guid fileId, string name, Stream stream, DateTime created, DateTime lastAccess, DateTime lastWrite)
            {
                var bytes = ReadAll(stream);
                var file = FindFile(fileId);
                Add(() =>
                {
                    File.Delete(file.Path);
                    Write(Path.GetDirectoryName(file.Path), name, bytes);
                });
            }

            public void RemoveFile(Guid fileId)
            {
                var file = FindFile(fileId);
                Add(() =>
                {
                    File.Delete(file.Path);
                    _owner._output.WriteLine($"{_document.FolderName}: removed {file.Name}");
                });
            }

            private void Add(Action edit) => _owner._pending.Add(edit);

            private StoredFile FindFile(Guid fileId) =>
                _document.Snapshots.SelectMany(x => x.Files).Cast<StoredFile>().First(x => x.Id == fileId);

            private void Write(string folder, string name, byte[] bytes)
            {
                File.WriteAllBytes(Path.Combine(folder, Store.ToDiskName(name)), bytes);
                var where = folder == _document.Folder ? string.Empty : " in " + Path.GetRelativePath(_document.Folder, folder);
                _owner._output.WriteLine($"{_document.FolderName}: wrote {name}{where}");
            }

            // The plug-in may hand a stream left at its end, so it is read from the start.
            private static byte[] ReadAll(Stream stream)
            {
                stream.Position = 0;
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    /// <summary>
    /// settings.json holds the one personal setting of the feature the host was given.
    /// </summary>
    public sealed class PersonalSettings : IPersonalSettings, ISettingValueProvider
    {
        private readonly string _path;
        private readonly string _key;

        public PersonalSettings(Store store, string key)
        {
            _path = Path.Combine(store.Folder, Store.SettingsFile);
            _key = key;
        }

        public IEnumerable<string> GetCommonSettingValue(string key)
        {
            return key == _key && File.Exists(_path) ? new[] { File.ReadAllText(_path) } : Array.Empty<string>();
        }

        public string GetValue() => File.Exists(_path) ? File.ReadAllText(_path) : null;

        public void SetValue(string value) => File.WriteAllText(_path, value);
    }

    public sealed class DialogService : IPilotDialogService
    {
        private readonly TextWriter _output;

        public DialogService(TextWriter output)
        {
            _output = output;
        }

        public DialogOptions NewOptions() => new DialogOptions();

        public void ShowBalloon(string title, string text, PilotBalloonIcon icon)
        {
            _output.WriteLine($"balloon [{icon}] {title}: {text}");
        }

        // A console has no selector: the dialogs count as cancelled.
        public IEnumerable<IDataObject> ShowDocumentsSelectorDialog(DialogOptions options) => null;

        /// <summary>
        /// Like the selector above, this stub never shows an element book: it returns null, as a
        /// cancelled dialog would.
        /// </summary>
        public IEnumerable<IDataObject> ShowElementBookDialog(string configuration, string key, DialogOptions options) => null;
    }

    public sealed class AttributeFormatParser : IAttributeFormatParser
    {
        // {key} or {key:format}; the format goes to the value's own ToString.
        private static readonly Regex Keyword = new Regex(@"\{([^{}:]+)(?::([^{}]*))?\}");
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("ru-RU");

        public string FillNumeratorFormatKeywords(string format, IDictionary<string, object> values, int typeId)
        {
            if (string.IsNullOrEmpty(format))
            {
                return format;
            }
            return Keyword.Replace(format, m =>
            {
                if (!values.TryGetValue(m.Groups[1].Value, out var value))
                {
                    return m.Value;
                }
                return value switch
                {
                    null => string.Empty,
                    string text => text,
                    IFormattable formattable => formattable.ToString(m.Groups[2].Success ? m.Groups[2].Value : null, Culture),
                    System.Collections.IEnumerable list => string.Join(", ", list.Cast<object>()),
                    _ => value.ToString()
                };
            });
        }

        public bool TryParseElementBookConfiguration(string configuration, out IElementBookConfiguration elementBookConfiguration)
        {
            elementBookConfiguration = TryRead<ElementBookConfiguration>(configuration);
            return elementBookConfiguration?.Description != null;
        }

        public bool TryParseUserStateConfiguration(string configuration, out UserStateConfiguration userStateConfiguration)
        {
            userStateConfiguration = TryRead<UserStateConfiguration>(configuration);
            return userStateConfiguration != null && userStateConfiguration.StateMachineId != Guid.Empty;
        }

        private static T TryRead<T>(string json) where T : class
        {
            try
            {
                return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private sealed class ElementBookConfiguration : IElementBookConfiguration
        {
            public ElementBookDescription Description { get; set; }
        }
    }

    public sealed class ClientInfo : IClientInfo
    {
        /// <summary>
        /// The address is fixed in this stub, whereas the host client reports the server it is
        /// actually connected to.
        /// </summary>
        public Uri ConnectionString { get; } = new Uri("http://localhost:5545/");
    }

    public sealed class MenuBuilder : IMenuBuilder
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();

        public int Count => Items.Count;

        public IMenuItemBuilder AddItem(string name, int index)
        {
            var item = new MenuItem { Name = name };
            Items.Insert(Math.Min(index, Items.Count), item);
            return item;
        }

        public sealed class MenuItem : IMenuItemBuilder
        {
            public string Name { get; set; }
            public string Header { get; set; }

            public IMenuItemBuilder WithHeader(string header)
            {
                Header = header;
                return this;
            }

            /// <summary>
            /// The icon is dropped in this stub and the item keeps only its name and header, unlike
            /// the host client's menu, which shows the icon beside the item.
            /// </summary>
            public IMenuItemBuilder WithIcon(byte[] icon) => this;
        }
    }

    public sealed class AutomationContext : IAutomationEventContext, IAutomationBackend
    {
        private readonly IReadOnlyList<IDataObject> _objects;

        public AutomationContext(IReadOnlyList<IDataObject> objects)
        {
            _objects = objects;
        }

        public IEnumerable<IDataObject> GetObjectsToExecute(IAutomationBackend backend, IAutomationActivity activity) => _objects;
    }
}

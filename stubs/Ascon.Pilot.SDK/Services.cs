// Stand-in for the host SDK's services: repository, files, modifier and builder, personal settings, setting features, client info, attribute format parser.
using System;
using System.Collections.Generic;
using System.IO;

namespace Ascon.Pilot.SDK
{
    public interface IObjectsRepository
    {
        IOrganisationUnit GetOrganisationUnit(int id);
        IReadOnlyCollection<IPerson> GetPeople();
        IReadOnlyCollection<IType> GetTypes();
        IReadOnlyCollection<IUserState> GetUserStates();
        IReadOnlyCollection<IUserStateMachine> GetUserStateMachines();
    }

    public interface IFileProvider
    {
        /// <summary>
        /// Whether the file's content is at hand, so reading it does not start a download.
        /// </summary>
        bool IsFull(Guid fileId);
        Stream OpenRead(IFile file);
    }

    /// <summary>
    /// Collects edits of objects and commits them all on Apply.
    /// </summary>
    public interface IObjectModifier
    {
        IObjectBuilder Edit(IDataObject obj);
        void Apply();
    }

    public interface IObjectBuilder
    {
        /// <summary>
        /// Starts a new actual snapshot; files added afterwards go into it.
        /// </summary>
        IObjectBuilder CreateFileSnapshot(string reason);
        void AddFile(string name, Stream stream, DateTime created, DateTime lastAccess, DateTime lastWrite);
        void AddFileInSnapshot(DateTime snapshotCreated, string name, Stream stream, DateTime created, DateTime lastAccess, DateTime lastWrite, ref Guid fileId);
        void ReplaceFileInSnapshot(DateTime snapshotCreated, Guid fileId, string name, Stream stream, DateTime created, DateTime lastAccess, DateTime lastWrite);
        void RemoveFile(Guid fileId);
    }

    public interface IPersonalSettings
    {
        /// <summary>
        /// The values stored under the key, the user's own first.
        /// </summary>
        IEnumerable<string> GetCommonSettingValue(string key);
    }

    public interface ISettingValueProvider
    {
        string GetValue();
        void SetValue(string value);
    }

    /// <summary>
    /// A personal setting with its own editor in the settings window. The editor (a WPF element)
    /// is left out here: a WPF type in an interface the plug-in implements would stop its class
    /// from loading where WPF does not run.
    /// </summary>
    public interface ISettingsFeature2
    {
        void SetValueProvider(ISettingValueProvider settingValueProvider);
    }

    public interface IClientInfo
    {
        Uri ConnectionString { get; }
    }

    public interface IAttributeFormatParser
    {
        /// <summary>
        /// Fills the {key} keywords of the format from the values.
        /// </summary>
        string FillNumeratorFormatKeywords(string format, IDictionary<string, object> values, int typeId);
        bool TryParseElementBookConfiguration(string configuration, out IElementBookConfiguration elementBookConfiguration);
        bool TryParseUserStateConfiguration(string configuration, out UserStateConfiguration userStateConfiguration);
    }

    public interface IElementBookConfiguration
    {
        ElementBookDescription Description { get; }
    }

    public sealed class ElementBookDescription
    {
        public bool AllowMultiSelect { get; set; }
    }

    public sealed class UserStateConfiguration
    {
        public Guid StateMachineId { get; set; }
    }
}

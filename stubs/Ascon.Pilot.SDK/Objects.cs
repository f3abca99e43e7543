// Stand-in for the host SDK's object model: documents, their file snapshots and files, types, attributes, people and user states.
using System;
using System.Collections.Generic;

namespace Ascon.Pilot.SDK
{
    public interface IDataObject
    {
        Guid Id { get; }
        string DisplayName { get; }
        DateTime Created { get; }
        IPerson Creator { get; }
        IType Type { get; }
        IReadOnlyDictionary<string, object> Attributes { get; }
        /// <summary>
        /// The files of the actual snapshot.
        /// </summary>
        IEnumerable<IFile> Files { get; }
        IFilesSnapshot ActualFileSnapshot { get; }
        IEnumerable<IFilesSnapshot> PreviousFileSnapshots { get; }
    }

    public interface IFilesSnapshot
    {
        DateTime Created { get; }
        IEnumerable<IFile> Files { get; }
    }

    public interface IFile
    {
        Guid Id { get; }
        string Name { get; }
        DateTime Created { get; }
        IEnumerable<ISignatureRequest> SignatureRequests { get; }
    }

    public interface ISignatureRequest
    {
        string Role { get; }
        int PositionId { get; }
        /// <summary>
        /// Ids of the signature files made for this request, oldest first.
        /// </summary>
        IEnumerable<string> Signs { get; }
    }

    public enum TypeKind
    {
        User,
        System
    }

    public interface IType
    {
        int Id { get; }
        string Name { get; }
        string Title { get; }
        int Sort { get; }
        bool IsDeleted { get; }
        bool IsService { get; }
        bool HasFiles { get; }
        TypeKind Kind { get; }
        IEnumerable<IAttribute> Attributes { get; }
    }

    public enum AttributeType
    {
        String,
        Numerator,
        Integer,
        Double,
        Decimal,
        DateTime,
        UserState,
        OrgUnit,
        ElementBook
    }

    public interface IAttribute
    {
        string Name { get; }
        string Title { get; }
        AttributeType Type { get; }
        int DisplaySortOrder { get; }
        /// <summary>
        /// The attribute's configuration text, which IAttributeFormatParser reads.
        /// </summary>
        string Configuration2();
    }

    public interface IPerson
    {
        int Id { get; }
        string Login { get; }
        string DisplayName { get; }
        string ActualName { get; }
        bool IsDeleted { get; }
    }

    public interface IOrganisationUnit
    {
        string Title { get; }
    }

    public interface IUserState
    {
        Guid Id { get; }
        string Name { get; }
        string Title { get; }
        bool IsDeleted { get; }
    }

    public interface IUserStateMachine
    {
        Guid Id { get; }
        /// <summary>
        /// Each state of the machine with the states it may move to.
        /// </summary>
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> StateTransitions { get; }
    }
}

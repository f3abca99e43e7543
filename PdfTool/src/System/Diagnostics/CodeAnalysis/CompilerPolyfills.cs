/*
 * Declares the attribute and marker types that the C# compiler finds by name when emitting
 * required members and init accessors. Having them here lets those features compile against
 * framework libraries that lack them. They are internal, so they stay private to this assembly.
 */
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Constructor, Inherited = false)]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    internal sealed class CompilerFeatureRequiredAttribute : Attribute
    {
        /// <summary>
        /// The compiler passes feature names like these as featureName.
        /// </summary>
        public const string RefStructs = "RefStructs";
        public const string RequiredMembers = "RequiredMembers";

        public CompilerFeatureRequiredAttribute(string featureName)
        {
            FeatureName = featureName;
        }

        public string FeatureName { get; }

        public bool IsOptional { get; init; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
    internal sealed class RequiredMemberAttribute : Attribute
    {
    }

    /// <summary>
    /// Lets "init" accessors compile on .NET Standard 2.0; the compiler locates it by name.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}

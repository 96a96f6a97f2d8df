// Stand-in for the Jalvoto.Core6.Abstractions package, which cannot be had here.
// It holds only the marker attributes that Jalvoto.Core6.Sso puts on its types; they carry no behaviour.

namespace Jalvoto.Core6.Abstractions.CodeGen
{
    /// <summary>Marks an enum for export to TypeScript.</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class TypeScriptExportEnumAttribute : Attribute { }

    /// <summary>Marks a class for export to TypeScript.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TypeScriptExportClassAttribute : Attribute { }
}

namespace Jalvoto.Core6.Abstractions.Security
{
    /// <summary>Marks a settings property whose value is kept encrypted in the configuration.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EncryptedAttribute : Attribute { }
}

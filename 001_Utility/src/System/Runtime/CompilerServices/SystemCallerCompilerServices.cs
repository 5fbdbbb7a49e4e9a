namespace System.Runtime.CompilerServices
{
    using System;

    /// <summary>
    /// Declared locally so caller-info attributes compile against .NET Framework versions before 4.5.
    /// </summary>
    internal sealed class CallerMemberNameAttribute : Attribute
    {
    }

    internal sealed class CallerFilePathAttribute : Attribute
    {
    }

    internal sealed class CallerLineNumberAttribute : Attribute
    {
    }
}

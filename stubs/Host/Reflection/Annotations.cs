// Stand-in for the host application's code annotations (Zenlelio.Micro.Reflection).
using System;

namespace Zenlelio.Micro.Reflection
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class CanBeNullAttribute : Attribute
    {
    }
}

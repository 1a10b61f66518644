using System;

namespace X.CommLib.Annotations
{
    /// <summary>
    /// 标记的值可以为null
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// 标记的值不能为null
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}

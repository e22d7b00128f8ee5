/*
 * Defines an attribute allowed only on classes that stores the one string given to its constructor
 * and returns it as Text.
 */
using System;

namespace Cydalor.Mods.COINuclearReactorModification
{
    // 数据源说明：标注在 ModificatedQuantities 及其嵌套类上
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CopyrightAttribute : Attribute
    {
        public string Text { get; }

        public CopyrightAttribute(string text)
        {
            Text = text;
        }
    }
}

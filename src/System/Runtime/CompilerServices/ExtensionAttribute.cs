/*
 * Provides the attribute type that extension methods, such as those in Utility, need when the
 * framework lacks it.
 */
using System;

namespace System.Runtime.CompilerServices
{
    internal class ExtensionAttribute : Attribute
    {
    }
}

/*
 * Empty marker attribute allowed on any target; Settings applies it to RememberedUsername.
 */
using System;

namespace Frontend.ExtensionMethods
{
    [AttributeUsage(AttributeTargets.All)]
    public class NoPrintAttribute : Attribute
    {
    }
}

/*
 * Empty marker attribute; it declares no members and no usage restrictions.
 */
using System;

namespace PropertyChanged
{
    internal sealed class DoNotNotifyAttribute : Attribute
    {
    }
}

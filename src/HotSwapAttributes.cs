/*
 * Declares three memberless sealed attributes; they hold no data and act only through their
 * presence on an element.
 */
using System;

namespace VTOLVehicle
{
    public sealed class HotSwapAttribute : Attribute
    {
    }

    public sealed class HotSwapAllAttribute : Attribute
    {
    }

    public sealed class IgnoreHotSwapAttribute : Attribute
    {
    }
}

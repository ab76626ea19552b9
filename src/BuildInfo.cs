/*
 * Holds the plugin's version string as a compile-time constant.
 */
using System;

namespace JalvoRia
{
    internal static class BuildInfo
    {
        public const string Version = "0.5.0";
    }
}

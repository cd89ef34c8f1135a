/*
 * Log levels with one bit each from debug up to emerg; all sets all eight bits.
 */
using System;

namespace App.Utilities
{
    [Flags]
    public enum xloglevel : byte
    {
        none = 0,
        debug = 1,
        info = 2,
        notice = 4,
        warn = 8,
        error = 16,
        crit = 32,
        alert = 64,
        emerg = 128,
        all = 255,
    }
}

/*
 * Ways the application can be hosted, with unknown as the zero default.
 */
using System.ServiceProcess;
using Microsoft.Win32;

namespace App.Utilities
{
    public enum app_run_type_enum
    {
        unknown,
        form,
        console,
        service,
        web,
    }
}

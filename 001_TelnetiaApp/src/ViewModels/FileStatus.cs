using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telnetia.App.Services;
using Telnetia.Convert;
using Telnetia.Platform;
using Telnetia.Platform.Persistence;

namespace Telnetia.App.ViewModels;

/// <summary>Per-file lifecycle state.</summary>
public enum FileStatus
{
    /// <summary>
    /// Values are positional, so reordering or inserting members changes their underlying integers.
    /// </summary>
    Queued, Inspecting, Ready, Blocked, Empty, Converting, Done, Failed, Cancelled
}

/*
 * Lists the phases of a desktop update, from Idle (0, the default) through checking, download,
 * verification and preparation to Error.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure.Updates
{
    internal enum DesktopUpdatePhase
    {
        Idle = 0,
        Checking = 1,
        Current = 2,
        Available = 3,
        Downloading = 4,
        Verifying = 5,
        Ready = 6,
        Preparing = 7,
        Error = 8
    }
}

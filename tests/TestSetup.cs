using System.Runtime.CompilerServices;

namespace BelraRex.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME here) at a fresh folder, so the launcher's
    /// per-user files written by the tests never touch the real ones.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateUserData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("launcher-tests-").FullName);
}

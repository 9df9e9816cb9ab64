using System.IO;

namespace DaltaDor.Bootstrapper.Services
{
    static class Dotnet
    {
        /// <summary>
        /// The per-user .NET folder that the "net" ps1 deployment installs into.
        /// </summary>
        internal static string GetUserDir()
        {
            return Path.Combine(AppPaths.UserProgramBase, AppPaths.UserDotnetFolder);
        }
    }
}

/*
 * Central path constants for the per-user and all-users install locations. Each path property is
 * computed once, when the class is first used, from the current account's special folders, so a
 * process running under another account resolves different directories.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DaltaDor.Bootstrapper
{
    public static class AppPaths
    {
        public const string IconName = "daltador.ico";
        public const string Manufacturer = "IT Remote";
        public const string UserDotnetFolder = "UserDotnet";
        public const string UserVcrFolder = "UserVcr";

        public const string PathVariableName = "PATH";

        /// <summary>
        /// Resolves to the account's local (non-roaming) application data folder plus Programs\IT
        /// Remote; the Quicksupport directory below is nested inside it.
        /// </summary>
        public static string UserProgramBase { get; } = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            @"Programs\" + Manufacturer);

        public static string UserQsProgramDir { get; } = Path.Combine(UserProgramBase, "Quicksupport");

        /// <summary>
        /// The user Start Menu here and the all-users Start Menu below both point at their Programs
        /// subfolder.
        /// </summary>
        public static string UserStartMenuShortcutsDir { get; } = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                        @"Programs");

        public static string MachineStartMenuShortcutsDir { get; } = Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                          @"Programs");
    }
}

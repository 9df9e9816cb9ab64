/*
 * Runs the Quicksupport bootstrapper without UI. Main checks whether the process is elevated, sets
 * up file logging, then normalizes and parses the command line into options. It describes the
 * product in an InstallingApp and runs AppLogic behind a NoView, blocking until it completes.
 * Logging is configured first so that a bad command line is still recorded.
 */
using CommandLine;
using CommandLine.Text;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.Bootstrapper.ViewModels;
using DaltaDor.Bootstrapper.Views;
using DaltaDor.Models.Enumerations;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace DaltaDor.Bootstrapper;

public static class ProgramHelper
{
	private static string fullExecutablePath;

	/// <summary>
	/// Rewrites Windows-style arguments into the parser's syntax. "/silent" becomes "--silent" and
	/// "/s" becomes "-s"; "/a/b" has a later slash and passes unchanged. "key=value" splits at the
	/// first '=' only, so "a=b=c" yields "--a" and "b=c", and "=x" is dropped because its key is
	/// blank.
	/// </summary>
	static IEnumerable<string> Normalize(this string[] args)
	{
		foreach (var arg in args)
		{
			if (arg.StartsWith("/", StringComparison.InvariantCultureIgnoreCase) && arg.LastIndexOf('/') == 0)
			{
				var prefix = arg.Length > 2 ? "--" : "-";
				yield return prefix + arg.Substring(1);
			}
			else if (arg.Contains("="))
			{
				var parts = arg.Split(new[] { '=' }, 2);
				if (!String.IsNullOrWhiteSpace(parts[0]))
				{
					yield return "--" + parts[0];

					if (parts.Length > 1)
						yield return parts[1];
				}
			}
			else
			{
				yield return arg;
			}
		}
	}

	/// <summary>
	/// The parser writes no help output itself; on any parse error the generated help text goes
	/// into an InvalidOperationException, which Main catches to log it, print it and return 1.
	/// </summary>
	public static BsArguments ReadCommandLine(this string[] args)
	{
		var fixedArgs = args.Normalize().ToArray();
		Log.Information("Parsing command line : '" + string.Join(" ", args) + "' => '" + string.Join(" ", fixedArgs) + "'");
		var parser = new Parser(cfg =>
		{
			cfg.IgnoreUnknownArguments = true;
			cfg.CaseSensitive = false;
			cfg.HelpWriter = default;
		});
		var result = parser.ParseArguments<BsArguments>(fixedArgs);
		return result.MapResult(
				opts => opts,
				errors =>
				{
					var helpText = HelpText.AutoBuild(result, h =>
					{
						h.AdditionalNewLineAfterOption = false;
						return HelpText.DefaultParsingErrorsHandler(result, h);
					}, e => e, verbsIndex: false, maxDisplayWidth: 80);
					throw new InvalidOperationException("Parsing errors:" + Environment.NewLine + helpText);
				}
		);
	}

	public static Task RunWithoutUiAsync(InstallingApp installingApp, BsOptions options)
	{
		var appLogic = new AppLogic(new NoView(), installingApp, options);
		return appLogic.StartInstallProcessAsync();
	}

	/// <summary>
	/// Elevated runs log under the machine-wide data folder, others under the user's roaming
	/// profile. The file is named after the program, e.g. "Quicksupport-bs.log", archived daily
	/// with a date suffix, and three days of archives are kept.
	/// </summary>
	public static void InitializeLogs(string programName, bool isElevated = true)
	{
		var logsFolder = Path.Combine(
			Path.Combine(
				Environment.GetFolderPath(isElevated ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData), 
					"IT Remote"), "Logs");
		Directory.CreateDirectory(logsFolder);
		var logFileName = Path.Combine(logsFolder, programName + "-bs.log");

		var config = new NLog.Config.LoggingConfiguration();

		var logfile = new FileTarget("file")
		{
			FileName = logFileName,
			Layout = "${longdate} [${level:uppercase=true}] ${message}${onexception:inner=${newline}${exception:format=tostring}}",
			ArchiveFileName = Path.Combine(logsFolder, programName + "-bs.log"),
			ArchiveEvery = FileArchivePeriod.Day,
			ArchiveSuffixFormat = "_{1:yyyyMMdd}",
			MaxArchiveDays = 3,
		};
		// Routes every logger at Debug level and above to the single file target.
		config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile, "*");
		LogManager.Configuration = config;
		Log.Information(" *** IT Remote " + programName + " : Deployment started ***");
	}

	/// <summary>
	/// Strips every '-' and '/' anywhere in each argument before a case-insensitive compare, so
	/// "/uninstall", "--UnInstall" and "un-install" all match "uninstall".
	/// </summary>
	public static bool Exists(this string[] args, string arg)
	{
		return args.Any(s => s.Replace("-", string.Empty).Replace("/", string.Empty).Equals(arg, StringComparison.InvariantCultureIgnoreCase));
	}

	/// <summary>
	/// Reads the main module path on first access and returns the cached value afterwards.
	/// </summary>
	public static string FullExecutablePath
	{
		get
		{
			if (fullExecutablePath == null)
			{
				fullExecutablePath = Process.GetCurrentProcess().MainModule.FileName;
			}

			return fullExecutablePath;
		}
	}
}

public static class Program
{
	/// <summary>
	/// Installs, or with the uninstall switch removes, the per-user Quicksupport without UI; the
	/// install logic ends the process itself (0 once done, 1 on an error).
	/// </summary>
	public static int Main(string[] args)
	{
		// The administrator check chooses the log folder and is also passed into BsOptions.
		bool isElevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
		ProgramHelper.InitializeLogs("Quicksupport", isElevated);
		BsOptions options;
		try
		{
			options = new BsOptions(args.ReadCommandLine(), isElevated);
		}
		catch (InvalidOperationException ex)
		{
			Log.Error(ex, "Invalid command line");
			Console.Error.WriteLine(ex.Message);
			return 1;
		}

		var installingApp = new InstallingApp
		{
			ProductCode = "qs",
			ProductName = "IT Remote Quicksupport",
			ExeFilename = "itrwqs.exe",
			ShortcutFilename = "IT Remote Quicksupport.lnk",
			DllFilename = "itrwqs.dll",
			UserProfileInstallDir = AppPaths.UserQsProgramDir,
			Platform = PlatformType.Desktop,
		};
		// Blocks the synchronous entry point until the install task finishes.
		ProgramHelper.RunWithoutUiAsync(installingApp, options).GetAwaiter().GetResult();
		return 0;
	}
}

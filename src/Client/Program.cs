/*
 * Starts a single-instance WinForms client by setting up NLog file logging, hooking handlers for
 * unhandled exceptions and assembly resolution, and then running the application base. At startup
 * a login dialog produces startup data. If the version is not new, the token's entry method is
 * called by reflection in the current domain; otherwise the entry assembly runs in a new AppDomain
 * that gets the serialized data through SetData. Later launches are handed to the running
 * instance, which calls the token's reentry method by the matching route. ConfigureLogger must run
 * before anything logs, because it assigns the static logger.
 */
using Microsoft.VisualBasic.ApplicationServices;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using PDXpert.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Policy;
using System.Text;
using System.Windows.Forms;

#nullable disable
namespace PDXpert.Client;

/// <summary>
/// Exception that carries a retry delay; GetObjectData and the serialization constructor use the
/// same key, the property name, so the delay survives a round trip.
/// </summary>
[Serializable]
public class TemporaryFailureException : Exception
{
    /// <summary>
    /// Defaults to 60 seconds unless the three-argument constructor supplies a value, which
    /// serialization keeps.
    /// </summary>
    private readonly int _retryInSeconds = 60;

    public TemporaryFailureException()
    {
    }

    public TemporaryFailureException(string message) : base(message)
    {
    }

    public TemporaryFailureException(string message, Exception inner, int retryInSeconds) : base(message, inner)
    {
        _retryInSeconds = retryInSeconds;
    }

    /// <summary>
    /// Reads the key written by GetObjectData; GetInt32 throws if the key is missing.
    /// </summary>
    protected TemporaryFailureException(
        SerializationInfo info,
        StreamingContext context) : base(info, context)
    {
        _retryInSeconds = info.GetInt32(nameof(RetryInSeconds));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue(nameof(RetryInSeconds), _retryInSeconds);
    }

    public int RetryInSeconds => _retryInSeconds;
}

internal class Program : WindowsFormsApplicationBase
{
    private static Logger log;
    private AppDomain domain;

    public Program()
    {
        // With single-instance on, a second launch does not start a new app; it raises
        // OnStartupNextInstance in the running process.
        IsSingleInstance = true;
        // Default shutdown style; the reflection path in OnStartup switches it to
        // AfterMainFormCloses.
        ShutdownStyle = ShutdownMode.AfterAllFormsClose;
        Help.File = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            Resources.Application_HelpFilename);
    }

    [STAThread]
    [LoaderOptimization(LoaderOptimization.MultiDomainHost)]
    public static void Main(string[] args)
    {
        try
        {
            Application.EnableVisualStyles();
            // Runs before the handlers below are attached, since they and the catch block write to
            // the static logger it assigns.
            ConfigureLogger();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            FirstRun.RunAsync(); // run fire and forget
            // Lets assemblies missing from the normal probe paths load from BinPath.
            AppDomain.CurrentDomain.AssemblyResolve +=
                CurrentDomain_AssemblyResolve; // important for resolving missing assemblies in sub app domains
            var mainApp = new Program();
            mainApp.Run(args);
        }
        catch (Exception ex)
        {
            log.Error(ex);
            MessageBox.Show(ex.Message, Resources.Application_Name);
        }
    }

    private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e) =>
        log.Error(e.ExceptionObject);

    protected override bool OnUnhandledException(Microsoft.VisualBasic.ApplicationServices.UnhandledExceptionEventArgs e)
    {
        log.Error(e.Exception);
        return base.OnUnhandledException(e);
    }

    public LoginService.StartupInfoData StartupInfoData { get; private set; }

    protected override bool OnStartup(StartupEventArgs eventArgs)
    {
        var loginV = new LoginV();
        // A dialog result of false or null counts as cancel, and returning false ends startup with
        // no main form.
        if (loginV.ShowDialog() != true) return false;

        StartupInfoData = loginV.ViewModel.StartupInfoData;
        if (!StartupInfoData.IsNewVersion)
        {
            // The entry method is static and receives the application context, settings file,
            // serialized request, serialized token and command line; the MainForm check below ends
            // startup if no main form was set.
            var type = Type.GetType(StartupInfoData.Token.EntryTypeFullName, false);
            var cm = type.GetMethod(StartupInfoData.Token.EntryMethod);
            cm.Invoke(null, new object[]
            {
                ApplicationContext, loginV.ViewModel.StartupInfoData.SettingsFile,
                loginV.ViewModel.StartupInfoData.Request.Serialize(), StartupInfoData.Token.Serialize(),
                eventArgs.CommandLine
            });
            ShutdownStyle = ShutdownMode.AfterMainFormCloses;
        }
        else
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;
            // The child domain uses BinPath as its base and reads the configuration file named
            // after the entry assembly.
            var ads = new AppDomainSetup
            {
                ApplicationBase = BinPath,
                ConfigurationFile = Path.Combine(BinPath, StartupInfoData.Token.EntryAssemblyName + ".config"),
                LoaderOptimization = LoaderOptimization.MultiDomainHost,
                ApplicationName = setup.ApplicationName
            };
            domain = AppDomain.CreateDomain("PDXpert", null, ads);
            // Startup data crosses the domain boundary as a string; CallReentry reads it back
            // under the same key.
            domain.SetData("StartupInfoData", StartupInfoData.Serialize());
            domain.ExecuteAssembly(Path.Combine(BinPath, StartupInfoData.Token.EntryAssemblyName));
        }

        if (ApplicationContext.MainForm == null) return false;
        return base.OnStartup(eventArgs);
    }

    protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
    {
        if (StartupInfoData != null)
        {
            if (!StartupInfoData.IsNewVersion)
            {
                var type = Type.GetType(StartupInfoData.Token.EntryTypeFullName, false);
                var cm = type.GetMethod(StartupInfoData.Token.ReentryMethod);
                cm.Invoke(null, new object[] {eventArgs.CommandLine});
            }
            else
            {
                domain.SetData("CommandLine", eventArgs.CommandLine.ToArray());
                // DoCallBack runs CallReentry inside the child domain, so its static reads see
                // that domain's data.
                domain.DoCallBack(CallReentry);
            }
        }

        base.OnStartupNextInstance(eventArgs);
    }

    /// <summary>
    /// Runs in the child domain, rebuilds the startup data from the stored string and calls the
    /// reentry method with no arguments.
    /// </summary>
    private static void CallReentry()
    {
        var shareDataString = (string)AppDomain.CurrentDomain.GetData("StartupInfoData");
        var startupInfoData = LoginService.StartupInfoData.Deserialize(shareDataString);

        var type = Type.GetType(startupInfoData.Token.EntryTypeFullName, false);
        var cm = type.GetMethod(startupInfoData.Token.ReentryMethod);
        cm.Invoke(null, null);
    }

    private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        try
        {
            var an = new AssemblyName(args.Name);
            var file = Path.Combine(BinPath, an.Name + ".dll");
            if (File.Exists(file)) return Assembly.LoadFrom(file);
        }
        catch
        {
        }

        return null;
    }

    public static string BinPath = "";

    public static void ConfigureLogger()
    {
        var config = new LoggingConfiguration();
        var prefix = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // When the log passes 2097152 bytes (2 MiB), rolling archiving moves it to numbered files
        // and keeps at most 10 of them.
        var fileTarget = new FileTarget
        {
            ArchiveFileName = Path.Combine(prefix, "PDXpert\\Logs\\PDXpert.log.{#}"),
            ArchiveAboveSize = 2097152L,
            ArchiveNumbering = ArchiveNumberingMode.Rolling,
            ConcurrentWrites = true,
            Encoding = Encoding.GetEncoding("iso-8859-2"),
            FileName = Path.Combine(prefix, "PDXpert\\Logs\\PDXpert.log"),
            KeepFileOpen = false,
            Layout = "${longdate} [${threadid}] ${level} ${logger} - ${message} ${exception:format=ToString,StackTrace}",
            MaxArchiveFiles = 10
        };

        // Writes are queued off the calling thread; once 5000 entries are waiting, new ones are
        // dropped instead of blocking.
        var asyncLogFile = new AsyncTargetWrapper(fileTarget)
        {
            Name = fileTarget.Name, QueueLimit = 5000, OverflowAction = AsyncTargetWrapperOverflowAction.Discard
        };

        // Define rules
        config.AddRule(LogLevel.Info, LogLevel.Fatal, asyncLogFile);

        // Activate the configuration
        LogManager.Setup().LoadConfiguration(config);

        // The logger is fetched after the configuration loads, so it writes through the file
        // target set up above.
        log = LogManager.GetCurrentClassLogger();
        log.Info(string.Format("Logger configured: {0}, {1}", Assembly.GetExecutingAssembly().GetName().Name,
            Assembly.GetExecutingAssembly().GetName().Version));
    }
}

using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using Caliburn.Micro;
using Flashback.Application;
using Flashback.Common;
using Flashback.Common.Logging;
using Flashback.ThriftServer;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Controls.DocumentSnapshotGraphViewer;
using Flashback.UI.Controls.DotGraphViewer;
using Flashback.UI.Services;
using Flashback.UI.Tutor;
using Flashback.UI.Utils;
using Flashback.UI.Windows;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI
{
    /// <summary>
    /// The program's start: one instance (a second start hands its command line to the running
    /// one and ends), the composition of the services and the UI, their start in order and their
    /// stop on exit.
    /// </summary>
    public partial class App
    {
        /// <summary>The jump list's task: capture the document in front.</summary>
        public const string CreateSnapshotArgument = "/createSnapshot";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static readonly string InstanceName = "Flashback.UI-" + Environment.UserName;

        private Mutex instanceMutex;

        private IContainer container;

        private IService[] services;

        /// <summary>The program's folder: the data folder, the logs and updater.ini are in it.</summary>
        public static string ProgramFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Flamory");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            this.instanceMutex = new Mutex(true, InstanceName, out var firstInstance);
            if (!firstInstance)
            {
                SendToRunningInstance(e.Args);
                this.Shutdown();
                return;
            }

            ExceptionLogging.LogUnhandledExceptions();
            this.DispatcherUnhandledException += (s, args) =>
                {
                    Log.Error(args.Exception, "Unhandled exception on the UI thread");
                    args.Handled = true;
                };
            CommonExtensions.UiThreadDispatcher = this.Dispatcher;
            PlatformProvider.Current = new XamlPlatformProvider(this.Dispatcher);
            Log.Info("Starting version {0}", typeof(App).Assembly.GetName().Version);

            this.container = BuildContainer(new ConfigurationManager(ProgramFolder));
            var uiManager = this.container.Resolve<UiManager>();
            var viewModelFactory = this.container.Resolve<ViewModelFactory>();
            this.services = new IService[]
                {
                    this.container.Resolve<IApplicationManager>(),
                    this.container.Resolve<IClipboardMonitor>(),
                    this.container.Resolve<IThriftService>(),
                    this.container.Resolve<IStatisticsReportingService>(),
                    viewModelFactory,
                    uiManager,
                    this.container.Resolve<ITutorService>()
                };
            uiManager.Initialize(viewModelFactory);
            foreach (var service in this.services)
            {
                service.Start();
            }

            WelcomeTour.ShowIfFirstRun(this.container.Resolve<IConfigurationManager>());
            var updateChecker = this.container.Resolve<UpdateChecker>();
            updateChecker.CheckAndInstallUpdatesOnStart();
            updateChecker.ScheduleUpdateCheck();

            this.ListenToOtherInstances();
            this.HandleArguments(e.Args);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            foreach (var service in Enumerable.Reverse(this.services ?? new IService[0]))
            {
                try
                {
                    service.Stop();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Stopping {0} failed", service.GetType().Name);
                }
            }

            this.container?.Dispose();
            base.OnExit(e);
        }

        private static IContainer BuildContainer(IConfigurationManager configurationManager)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(configurationManager).As<IConfigurationManager>();
            builder.RegisterModule<ApplicationModule>();
#if DEBUG
            builder.RegisterModule<AutofacLogRequestModule>();
#endif
            builder.RegisterType<ProgressManager>().As<IProgressManager>().SingleInstance();
            builder.RegisterType<EventAggregator>().As<IEventAggregator>().SingleInstance();
            builder.RegisterType<WindowManager>().As<IWindowManager>().SingleInstance();
            builder.RegisterType<InteractionManager>().As<IInteractionManager>().SingleInstance();
            builder.RegisterType<UiManager>().AsSelf().As<IUiManager>().SingleInstance();
            builder.RegisterType<ViewModelFactory>().AsSelf().As<IViewModelFactory>().SingleInstance();
            builder.RegisterType<SpaceViewModelFactory>();
            builder.RegisterType<SnapshotViewModel>();
            builder.RegisterType<SnapshotHistoryListViewModel>();
            builder.RegisterType<TopicViewModel>();
            builder.RegisterType<DotGraphViewModel>();
            builder.RegisterType<SnapshotGraphViewModel>();
            builder.RegisterType<DataLinker>().As<IDataLinker>().SingleInstance();
            builder.RegisterType<TutorService>().As<ITutorService>().SingleInstance();
            builder.RegisterType<UpdateChecker>().SingleInstance();
            return builder.Build();
        }

        private static void SendToRunningInstance(string[] args)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out))
                using (var writer = new StreamWriter(pipe))
                {
                    pipe.Connect(3000);
                    writer.WriteLine(string.Join(" ", args));
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "The running instance did not take the command line");
            }
        }

        /// <summary>A second start's command line (the jump list's task) reaches this instance through a pipe.</summary>
        private void ListenToOtherInstances()
        {
            Task.Run(() =>
                {
                    while (true)
                    {
                        using (var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In))
                        using (var reader = new StreamReader(pipe))
                        {
                            pipe.WaitForConnection();
                            var args = (reader.ReadLine() ?? string.Empty).Split(' ');
                            this.Dispatcher.BeginInvoke(new Action(() => this.HandleArguments(args)));
                        }
                    }
                });
        }

        private void HandleArguments(string[] args)
        {
            if (args.Contains(CreateSnapshotArgument, StringComparer.OrdinalIgnoreCase))
            {
                this.container.Resolve<IInteractionManager>().CaptureSnapshotSilently("JumpList");
            }
        }
    }
}

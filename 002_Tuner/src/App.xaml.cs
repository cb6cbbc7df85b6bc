/*
 * Starts the WPF application only when no other instance has claimed the single-instance GUID. On
 * startup it migrates saved settings once after an upgrade, creates a named mutex, builds the
 * dependency-injection container and shows the main window resolved from it. The container is kept
 * in the static ServiceProvider so other code can resolve the registered view models and services.
 * On exit the mutex is acquired and released.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Tuner.Common;
using Tuner.Services;
using Tuner.Services.Navigation;
using Tuner.Settings;
using Tuner.ViewModels;

namespace Tuner
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        #region Fields (1) 

        /// <summary>
        /// Named mutex created in App_Startup and used again in App_Exit; it stays null if startup
        /// fails before it is created.
        /// </summary>
        private Mutex _appMutex = null;

        #endregion Fields 


        #region Constructors (1) 

        //// 建構函式 (1)

        public App()
        {
            // The handlers are attached in the constructor so they are in place before Run raises
            // Startup.
            this.Startup += this.App_Startup;
            this.Exit += this.App_Exit;
        }

        #endregion Constructors 


        #region Properties (1) 

        //// 屬性 (1)

        public static ServiceProvider ServiceProvider
        {
            // Assigned once in App_Startup after all registrations are made; it is null until
            // then, and stays null when startup shuts down early.
            get;
            private set;
        }

        #endregion Properties 


        #region Methods (4) 

        //// 方法 (4)

        [STAThread]
        private static void Main()
        {
            // Only the process that passes this GUID check builds and runs the App; any other
            // returns from Main without showing a window.
            if (SingleInstanceManager.VerifySingleInstance(new Guid("8955517A-76AD-43C2-A63C-0BF05B998713")) == true)
            {
                App application = new App();
                application.InitializeComponent();
                application.Run();
            }
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // If App_Startup failed before creating the mutex, the field is null, and the
            // resulting exception is swallowed by the empty catch.
            try
            {
                this._appMutex.WaitOne(); //Obtain ownership & wait if it is not free yet
                this._appMutex.ReleaseMutex(); //Release ownership
            }
            catch
            {
                //We don't really care the returned result cause the process is exiting.
            }
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // UpgradeFlag works as a one-time trigger: when it is set, Upgrade copies the
                // values saved by the previous application version and local profiles are
                // migrated. The flag is then cleared so later launches skip this block.
                if (global::Tuner.Properties.Settings.Default.UpgradeFlag == true)
                {
                    global::Tuner.Properties.Settings.Default.Upgrade();
                    Tuner.Settings.LocalProfiles.Instance.Upgrade();
                    global::Tuner.Properties.Settings.Default.UpgradeFlag = false;
                    Tuner.Settings.LocalProfiles.Instance.Save();
                }
                // Created without initial ownership; the name makes the mutex visible to other
                // processes.
                this._appMutex = new Mutex(false, "LPTMutex");
            }
            catch (Exception ex)
            {
                Log.Instance.Error("App_Startup", ex);
                // Exit code 3 marks a failed startup, and returning skips building the container,
                // so no window is shown.
                Shutdown(3);
                return;
            }
            var services = new ServiceCollection();

            this.ConfigureServices(services);
            ServiceProvider = services.BuildServiceProvider();
            // Resolving MainWindow also constructs whatever registered services its constructor
            // asks for.
            var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
            mainWindow.Show();
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // Windows
            services.AddSingleton<MainWindow>();
            //score the main page window viewmodel in the singleton
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<INavigationService, NavigationService>();
            // Resolves a view model from a runtime Type. The type must be registered and derive
            // from ViewModelBase, or the call throws.
            services.AddSingleton<Func<Type, ViewModelBase>>(provider => viewModelType => (ViewModelBase)provider.GetRequiredService(viewModelType));
            services.AddSingleton<ViewModelLocator>();
            // Singletons share one instance for the container's lifetime, so every resolution of
            // these view models returns the same object and its state persists.
            services.AddSingleton<DashboardViewViewModel>();
            services.AddSingleton<MonitorViewViewModel>();
            services.AddSingleton<GlobalSettingsViewViewModel>();
            services.AddSingleton<ApplicationViewViewModel>();
            services.AddSingleton<SystemViewViewModel>();
            services.AddSingleton<LoggingViewViewModel>();
            services.AddSingleton<AlertViewViewModel>();
            services.AddSingleton<ConfigurationViewViewModel>();
            services.AddSingleton<AlertNoticeViewModel>();
            // Transient registrations produce a new instance on every resolution, so these two
            // start fresh each time they are requested.
            services.AddTransient<GlobalSettingsDashboardViewModel>();
            services.AddTransient<ApplicationCenterPreviewViewModel>();

        }

        #endregion Methods 
    }
}

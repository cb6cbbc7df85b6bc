/*
 * Covers navigation through the dependency container, the main window's start view and commands,
 * delivery of the static alert event, and single-instance detection. AppServices builds a fresh
 * provider for each test. In it, the navigation service resolves its targets through a factory
 * delegate that reads from the same container, so the view model it navigates to is the very
 * singleton the test resolves.
 */
using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Tuner.Common;
using Tuner.Events;
using Tuner.Models;
using Tuner.Services.Navigation;
using Tuner.ViewModels;
using Xunit;

namespace Tuner.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// The navigation registrations of App.ConfigureServices.
        /// </summary>
        private static ServiceProvider AppServices()
        {
            var services = new ServiceCollection();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<INavigationService, NavigationService>();
            // The factory resolves a view model by its type from the provider. Because each view
            // model is a singleton, navigation hands back the same instance that
            // GetRequiredService returns.
            services.AddSingleton<Func<Type, ViewModelBase>>(sp => viewModelType => (ViewModelBase)sp.GetRequiredService(viewModelType));
            services.AddSingleton<DashboardViewViewModel>();
            services.AddSingleton<GlobalSettingsViewViewModel>();
            services.AddSingleton<AlertViewViewModel>();
            return services.BuildServiceProvider();
        }

        [Fact]
        public void NavigateTo_MakesTheRegisteredTargetCurrentWithItsActivateView()
        {
            var provider = AppServices();
            var navigation = provider.GetRequiredService<INavigationService>();

            // The string argument becomes the target's ActivateView.
            navigation.NavigateTo<GlobalSettingsViewViewModel>("Import");

            Assert.Same(provider.GetRequiredService<GlobalSettingsViewViewModel>(), navigation.CurrentView);
            Assert.Equal("Import", navigation.CurrentView.ActivateView);
            // ToString of a view model gives the matching name in the ViewModelType enum.
            Assert.Equal(nameof(ViewModelType.GlobalSettingsViewViewModel), navigation.CurrentView.ToString());
        }

        [Fact]
        public void MainWindowViewModel_StartsOnTheDashboardAndItsCommandsNavigate()
        {
            var provider = AppServices();
            var mainWindow = provider.GetRequiredService<MainWindowViewModel>();
            // Building MainWindowViewModel is enough to make the dashboard the current view.
            Assert.IsType<DashboardViewViewModel>(mainWindow.NavigationService.CurrentView);

            mainWindow.AlertsViewCommand.Execute(null);

            Assert.Same(provider.GetRequiredService<AlertViewViewModel>(), mainWindow.NavigationService.CurrentView);
            // The alerts command navigates with an empty ActivateView.
            Assert.Equal("", mainWindow.NavigationService.CurrentView.ActivateView);
        }

        [Fact]
        public void RaisedAlert_ReachesSubscriberWithItsAlertFilled()
        {
            Alert received = null;
            EventHandler<AlertEventArgs> handler = (s, e) => received = e.Alert;
            // The event is static, so the handler is removed in finally and cannot outlive this
            // test.
            EventManagerService.AddAlertEvent += handler;
            try
            {
                DateTime before = DateTime.UtcNow;
                EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs("High CPU", "Close apps", AlertSeverity.High));

                Assert.Equal("High CPU", received.Name);
                Assert.Equal("Close apps", received.Remedy);
                Assert.Equal(AlertSeverity.High, received.Severity);
                // CreatedAt is stamped in UTC when the alert is built, so it falls between the two
                // readings.
                Assert.InRange(received.CreatedAt, before, DateTime.UtcNow);
            }
            finally
            {
                EventManagerService.AddAlertEvent -= handler;
            }
        }

        [Fact]
        public void SecondInstance_IsRefusedAndTheFirstIsTold()
        {
            // A fresh GUID keeps this check apart from any other instance using the manager.
            var id = Guid.NewGuid();
            using var told = new ManualResetEventSlim();
            SingleInstanceManager.OtherInstanceSignalled += told.Set;

            Assert.True(SingleInstanceManager.VerifySingleInstance(id));
            // The second check with the same id fails and must signal the first. The test allows
            // up to 5 s for that signal to arrive.
            Assert.False(SingleInstanceManager.VerifySingleInstance(id));
            Assert.True(told.Wait(5000));
        }
    }
}

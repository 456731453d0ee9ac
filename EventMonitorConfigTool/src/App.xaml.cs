using System.Windows;
using CommonServiceLocator;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using EventMonitorConfigTool.ViewModels;
using GalaSoft.MvvmLight.Ioc;
using Pelco.Phoenix.Common.Services.ModalDialog;
using Pelco.Phoenix.Common.Windows;

namespace EventMonitorConfigTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Registers the services and view models, loads the settings, starts connecting to the
        /// video system with the saved settings and shows the main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            var settingsService = new SettingsService();
            settingsService.Load();
            SimpleIoc.Default.Register<ISettingsService>(() => settingsService);
            SimpleIoc.Default.Register<IVxService, VxService>();
            SimpleIoc.Default.Register<IModalDialogService, ModalDialogService>();
            SimpleIoc.Default.Register<ICommonGlobalWindowManager, CommonGlobalWindowManager>();

            SimpleIoc.Default.Register<AlarmConfigurationViewModel>();
            SimpleIoc.Default.Register<CustomSituationsViewModel>();
            SimpleIoc.Default.Register<ServiceSettingsViewModel>();
            SimpleIoc.Default.Register<StatusBarViewModel>();
            SimpleIoc.Default.Register<SubscriptionsViewModel>();

            // Not awaited: the login retries in the background while the window is up.
            _ = ServiceLocator.Current.GetInstance<IVxService>().ConnectToVx(settingsService.EventMonitorSettings);

            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}

using System;
using System.IO;
using CommonServiceLocator;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Services.VideoXpert;
using GalaSoft.MvvmLight.Ioc;
using Pelco.Phoenix.Common.Interfaces;

namespace EventMonitorConfigTool.Tests
{
    /// <summary>
    /// A dialog window as the view models see it.
    /// </summary>
    internal sealed class TestWindow : ICloseable
    {
        public bool? DialogResult { get; set; }
        public bool IsClosed { get; private set; }

        public void Close()
        {
            IsClosed = true;
        }
    }

    internal static class TestSupport
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "VxEventMonitor.sln")))
                    dir = dir.Parent;
                return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
            }
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "emct-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A settings service on a new empty folder and a video system service that is not logged
        /// in, behind the ServiceLocator as App registers them.
        /// </summary>
        public static SettingsService UseServices()
        {
            var folder = NewFolder();
            var settings = new SettingsService(folder, Path.Combine(folder, "LocalSettings.xml"));
            var vx = new VxService();
            var ioc = new SimpleIoc();
            ioc.Register<ISettingsService>(() => settings);
            ioc.Register<IVxService>(() => vx);
            ServiceLocator.SetLocatorProvider(() => ioc);
            return settings;
        }
    }
}

/*
 * Main window code-behind that builds the window's XAML content, logging any failure instead of
 * throwing it. The help button opens a PDF file that sits beside the executing assembly with
 * Process.Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using EventMonitorConfigTool.Utils.Logging;

namespace EventMonitorConfigTool
{
    /// <summary>
    /// The <see cref="MainWindow"/> class.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        ///     Initialize a new instance of the <see cref="MainWindow" /> class.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        private void HelpButton_OnClick(object sender, RoutedEventArgs args)
        {
            // Declared outside the try so the catch can log which path failed; it is still empty
            // if the failure came before the path was built.
            var helpPath = string.Empty;
            try
            {
                var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (path == null)
                {
                    return;
                }
                helpPath = Path.Combine(path, @"C6682M-A_EventMonitorConfigTool_InstallAndOpsMan_103020.pdf");
                Process.Start(helpPath);
            }
            catch (Exception)
            {
                Log.Debug("Cannot load help file: {0}", helpPath);
            }
        }
    }
}

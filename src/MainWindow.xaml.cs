/*
 * The main window holds the invoice tables that MainLogic loads and reconciles. Browse buttons,
 * double-clicks and file drops each replace InitialFiles or LatestFile, and append the chosen
 * paths to the matching list. CheckItems then enables Reconcile only when both lists show entries.
 * The Reconcile button clears the last result and passes the whole window to MainLogic.Reconcile,
 * which reads these tables and writes ReconciledFiles, the grid and the status label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Data;
using System.Deployment.Application;
using System.Reflection;
using Serilog;

namespace InvoiceReconciliation
{
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Each load replaces these tables; Reconcile then adds columns and rewrites LineAmount in
        /// InitialFiles in place, negated once per load.
        /// </summary>
        public DataTable LatestFile { get; set; } = new DataTable();
        /// <summary>
        /// Rows of the "Input Data" sheet from the latest files, set by MainLogic while loading;
        /// Reconcile looks up each ChargeID here to fill ServiceId.
        /// </summary>
        public DataTable LatestFileAddtl { get; set; } = new DataTable();
        /// <summary>
        /// Merged "Invoice Detail" rows of all initial files chosen in one load.
        /// </summary>
        public DataTable InitialFiles { get; set; } = new DataTable();

        /// <summary>
        /// Same "Input Data" lookup as LatestFileAddtl, for the initial files.
        /// </summary>
        public DataTable InitialFilesAddtl { get; set; } = new DataTable();
        /// <summary>
        /// Output of Reconcile, rebuilt from a clone of InitialFiles on each run and shown in the
        /// grid.
        /// </summary>
        public DataTable ReconciledFiles { get; set; } = new DataTable();


#pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// One dialog serves every browse action; GetFileDialog resets its filter and multiselect
        /// flag before each use.
        /// </summary>
        private OpenFileDialog getExcels;
#pragma warning restore IDE1006 // Naming Styles

        /// <summary>
        /// Writes to the console with the same template as MainLogic's logger.
        /// </summary>
        private static readonly ILogger Log = new LoggerConfiguration()
          .WriteTo.Console(
            outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
        )
          .CreateLogger();

        /// <summary>
        /// Any failure while building the window is logged and not rethrown, which leaves the
        /// dialog null and the title unset.
        /// </summary>
        public MainWindow()
        {
            String versionInfo = null;
            // CurrentDeployment throws outside a ClickOnce deployment, so the assembly version is
            // used there instead.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                versionInfo = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            else
            {
                versionInfo = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }

            try
            {
                InitializeComponent();

                this.getExcels = new OpenFileDialog();

                this.Title = "Invoice Reconciliation - RenmeVik v" + versionInfo;

            }
            catch (System.Exception e)
            {
                // Log the error
                Log.Error(e, "An error occurred during MainWindow initialization");
            }

        }

        /// <summary>
        /// Frees three of the loaded tables and drops the dialog; a failure is only logged.
        /// </summary>
        public void Dispose()
        {
           try
            {
                this.LatestFile.Dispose();
                this.InitialFiles.Dispose();
                this.ReconciledFiles.Dispose();
                this.getExcels = null;
            }
            catch (System.Exception e)
            {
                //log error handling
                Log.Error(e, "An error occurred during disposal");
            }
        }

        public OpenFileDialog GetGetExcels()
        {
            return this.getExcels;
        }
        /// <summary>
        /// Reads only the "Invoice Detail" sheet of one workbook; MainLogic returns an empty table
        /// when reading fails.
        /// </summary>
        public static DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            return MainLogic.GetDataTableFromExcel(path, hasHeader, "Invoice Detail");
        }

        /// <summary>
        /// Double-clicking the initial list opens a dialog that allows several files; their paths
        /// are appended to the list.
        /// </summary>
        private void LstInitialFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.InitialFiles = MainLogic.GetFileDialog("All Excel|*.xl*", GetGetExcels(), this, true, true, LstInitialFiles);
                CheckItems();
            }
            catch (System.Exception ex)
            {
                // Log the error
                Log.Error(ex, "An error occurred during clicking Initial File double click");

            }

        }

        private void LstLatestFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Unlike the Browse button, a double-click here allows only one latest file.
                this.LatestFile = MainLogic.GetFileDialog("All Excel|*.xl*", GetGetExcels(), this, false, false, LstLatestFiles);
                CheckItems();
            }
            catch (System.Exception ex)
            {
                // Log the error
                Log.Error(ex, "An error occurred during Latest File double click");

            }
        }

        private void BtnReconcile_Click(object sender, RoutedEventArgs e)
        {
            // call the reconciliation logic method
            try
            {
                // Empties the earlier result before Reconcile clones a new one from InitialFiles.
                this.ReconciledFiles.Clear();
                MainLogic.Reconcile(this);
            }
            catch (Exception ex)
            {
                // Log the error
                Log.Error(ex, "An error occurred during Reconcile button");

            }


        }

        /// <summary>
        /// Enables Reconcile only when both lists show paths, judged by the list entries and not by
        /// the rows loaded.
        /// </summary>
        private void CheckItems()
        {
            if (LstInitialFiles.Items.Count > 0 && LstLatestFiles.Items.Count > 0)
            {
                BtnReconcile.IsEnabled = true;
                LblStatus.Content = "Ready to reconcile";
                return;
            }
            else if (LstInitialFiles.Items.Count == 0)
            {
                // With both lists empty, the initial prompt wins.
                LblStatus.Content = "Please select initial files";
            }
            else
            {
                LblStatus.Content = "Please select latest file";
            }

            BtnReconcile.IsEnabled = false;

        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        // Event handler for the Select button
        private void BtnSelectOld_Click(object sender, RoutedEventArgs e)
        {
            // Show the OpenFileDialog

            try
            {
                // Several initial files may be picked; their rows are merged into one table.
                this.InitialFiles = MainLogic.GetFileDialog("All Excel|*.xl*", this.GetGetExcels(), this, true, true, LstInitialFiles);

            }
            catch (System.Exception ex)
            {
                // Log the error
                Log.Error(ex, "An error occurred during clicking Browse Initial File button");

            }

            CheckItems();
        }

        private void BtnSelectNew_Click(object sender, RoutedEventArgs e)
        {
            // Show the OpenFileDialog

            try
            {
                this.LatestFile = MainLogic.GetFileDialog("All Excel|*.xl*", this.GetGetExcels(), this, false, true, LstLatestFiles);
                CheckItems();
            }
            catch (System.Exception ex)
            {
                // Log the error
                Log.Error(ex, "An error occurred during clicking Latest File button");

            }

            // Runs even when loading throws, so the status still follows the lists.
            CheckItems();
        }

        /// <summary>
        /// Only the listed paths go; InitialFiles keeps its rows, but Reconcile stays disabled
        /// until a path is listed again.
        /// </summary>
        private void BtnClearOld_Click(object sender, RoutedEventArgs e)
        {
            // Clear the selected items
            LstInitialFiles.Items.Clear();
            CheckItems();

        }

        private void BtnClearNew_Click(object sender, RoutedEventArgs e)
        {
            // Clear the selected items
            LstLatestFiles.Items.Clear();
            CheckItems();

        }

        /// <summary>
        /// Dropped files skip the dialog and its Excel filter; each path is listed and read through
        /// GetFileDrop.
        /// </summary>
        private void LstInitialFiles_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                this.InitialFiles = MainLogic.GetFileDrop(files, this, true, LstInitialFiles);
                CheckItems();

            }
        }

        private void LstLatestFiles_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Several dropped files are merged, as with the Browse button.
                this.LatestFile = MainLogic.GetFileDrop(files, this, false, LstLatestFiles);
                CheckItems();

            }
        }



    }
}

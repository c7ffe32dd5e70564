using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using OfficeOpenXml;
using Serilog;

namespace InvoiceReconciliation
{
    /// <summary>
    /// Reconciliation, workbook loading and output formatting. All state lives in the DataTables on
    /// MainWindow, which these methods read, extend and replace.
    /// </summary>
    public static class MainLogic
    {
        /// <summary>
        /// Logger instance for the MainLogic class
        /// </summary>
        private static readonly ILogger Log = new LoggerConfiguration()
           .WriteTo.Console(
             outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
         )
           .CreateLogger();

        /// <summary>
        /// The Reconcile method matches the initial and latest files.
        /// If the invoices match it shows a message saying that nothing needs to be saved.
        /// If invoices don't match it collects anything with a difference.
        ///
        /// Begins by acquiring ServiceID's, then it matches the records
        /// based on ServiceID and if there's a difference calculates the difference
        /// and adds the rows to the reconciled table.
        /// Then shows the reconciled rows and saves them into a worksheet.
        /// </summary>
        /// <param name="mainWindow"></param>
        public static void Reconcile(MainWindow mainWindow)
        {
            // Any exception below is logged, shown in a message box and on the status label, and
            // ends the run.
            try
            {


                // Add the ClientId and ServiceId columns after ProgramId
                if (mainWindow.InitialFiles.Columns["ServiceId"] == null)
                {
                    // Guarded on ServiceId so the columns are added once per loaded table; adding
                    // an existing column name throws DuplicateNameException.
                    mainWindow.InitialFiles.Columns.Add("ClientId", typeof(int));
                    mainWindow.InitialFiles.Columns.Add("ServiceId", typeof(int));

                    // Set the positions of the columns
                    int index = mainWindow.InitialFiles.Columns["ProgramId"].Ordinal;
                    // The sheet must have a ProgramId column; without it this lookup is null and
                    // the run ends in the catch below.
                    mainWindow.InitialFiles.Columns["ClientId"].SetOrdinal(index + 1);
                    mainWindow.InitialFiles.Columns["ServiceId"].SetOrdinal(index + 2);

                    // ServiceId comes from the Input Data sheet by ChargeID; rows with no match
                    // keep an empty ServiceId.
                    mainWindow.InitialFiles = GetServiceIDbyChargeID(mainWindow.InitialFiles, mainWindow.InitialFilesAddtl);

                }

                // Same preparation for the updated invoice, using its own Input Data table.
                if (mainWindow.LatestFile.Columns["ServiceId"] == null)
                {
                    mainWindow.LatestFile.Columns.Add("ClientId", typeof(int));
                    mainWindow.LatestFile.Columns.Add("ServiceId", typeof(int));

                    // Set the positions of the columns
                    int index = mainWindow.LatestFile.Columns["ProgramId"].Ordinal;
                    mainWindow.LatestFile.Columns["ClientId"].SetOrdinal(index + 1);
                    mainWindow.LatestFile.Columns["ServiceId"].SetOrdinal(index + 2);

                    mainWindow.LatestFile = GetServiceIDbyChargeID(mainWindow.LatestFile, mainWindow.LatestFileAddtl);

                }
                // Reconciled holds the negated initial amount, then the net after the second loop;
                // Status carries the review text into the output. A table that already has it was
                // reconciled before, so its LineAmount is already negated.
                bool negate = mainWindow.InitialFiles.Columns["Reconciled"] == null;
                if (mainWindow.InitialFiles.Columns["Reconciled"] == null)
                {
                    // Add a new column named "Reconciled" to the DataTable
                    mainWindow.InitialFiles.Columns.Add("Reconciled", typeof(float));
                    mainWindow.InitialFiles.Columns.Add("Status", typeof(string));
                }

                if (mainWindow.LatestFile.Columns["Reconciled"] == null)
                {
                    // Add a new column named "Reconciled" to the DataTable
                    mainWindow.LatestFile.Columns.Add("Reconciled", typeof(float));
                    mainWindow.LatestFile.Columns.Add("Status", typeof(string));
                }

                // Create a new DataTable to store the reconciled invoices
                mainWindow.ReconciledFiles = mainWindow.InitialFiles.Clone();
                // The schema is taken after Reconciled and Status exist, so imported rows keep
                // their status text and net.
                mainWindow.ReconciledFiles.Clear();
                mainWindow.ReconciledFiles.Columns["Reconciled"].DataType = typeof(float);

                // file 1
                foreach (DataRow row1 in mainWindow.InitialFiles.Rows)
                {
                    // Update Reconciled file to Negative LineAmounts to reconcile.

                    string strLineAmount = row1["LineAmount"].ToString();
                    float flLineAmount;

                    // Blank or unparsable amounts skip negation and leave Reconciled empty; such a
                    // row matched below makes float.Parse throw and ends the run in the catch.
                    if (!String.IsNullOrWhiteSpace(strLineAmount))
                    {
                        if (float.TryParse(strLineAmount, out flLineAmount))
                        {
                            // Convert the LineAmount to a negative value
                            row1["Reconciled"] = negate ? flLineAmount * -1 : flLineAmount;
                            // LineAmount is overwritten too, so original charges appear as
                            // negatives in the output; e.g. "125.50" becomes -125.5, and stays so
                            // when Reconcile runs again.
                            row1["LineAmount"] = row1["Reconciled"];

                        }

                    }

                    // Only the first updated row with the same ServiceId is checked here.
                    DataRow matchingLatestRow = row1.IsNull("ServiceId") ? null : mainWindow.LatestFile.Select(string.Format("ServiceId = '{0}'", row1["ServiceId"])).FirstOrDefault();
                    // Check if the ServiceId does not exist in the latest file

                    if (matchingLatestRow == null && !String.IsNullOrWhiteSpace(strLineAmount))
                    {

                        // Set before ImportRow so the imported copy carries this text; the next
                        // assignment only changes the row in InitialFiles.
                        row1["Status"] = "Matching service not found on updated invoice";
                        // Add rows from file one to the reconciled DataTable
                        mainWindow.ReconciledFiles.ImportRow(row1);

                    }
                    else if (matchingLatestRow != null && row1["Reconciled"] is float reconciledAmount)
                    {
                        // Later initial rows with this ServiceId add their amount into the first
                        // one, which the second loop nets against the updated rows.
                        DataRow firstInitialRow = mainWindow.InitialFiles.Select(string.Format("ServiceId = '{0}'", row1["ServiceId"])).First();
                        if (firstInitialRow != row1)
                        {
                            firstInitialRow["Reconciled"] = float.Parse(firstInitialRow["Reconciled"].ToString()) + reconciledAmount;
                        }
                    }

                    // Every initial row leaves this loop as Paid Invoice; the second loop changes
                    // it to Please Review when its net is non-zero.
                    row1["Status"] = "Paid Invoice";


                }

                // file 2
                foreach (DataRow row2 in mainWindow.LatestFile.Rows)
                {
                    // Check if the ServiceId exists in both tables
                    DataRow matchingInitialRow = row2.IsNull("ServiceId") ? null : mainWindow.InitialFiles.Select(string.Format("ServiceId = '{0}'", row2["ServiceId"])).FirstOrDefault();
                    // Each updated row matches the first initial row with its ServiceId, so
                    // several updated rows with one ServiceId all add into that same initial row,
                    // which already holds every initial row of that ServiceId.
                    if (matchingInitialRow != null)
                    {

                        // Add the latest charge to the negated initial charge to reconcile.
                        float reconciledCharge = float.Parse(matchingInitialRow["Reconciled"].ToString());
                        // Net is updated minus original: 100 stored as -100 plus an updated 120
                        // gives 20. With updated rows of 60 and 40 against it, the net goes -40,
                        // then 0.
                        matchingInitialRow["Reconciled"] = reconciledCharge + float.Parse(row2["LineAmount"].ToString());
                        matchingInitialRow["Status"] = "Paid Invoice";

                        // The net is judged at the last updated row of the ServiceId, rounded to
                        // cents; a zero net lists none of its rows.
                        DataRow[] updatedRows = mainWindow.LatestFile.Select(string.Format("ServiceId = '{0}'", row2["ServiceId"]));
                        if (row2 == updatedRows.Last() && Math.Round(float.Parse(matchingInitialRow["Reconciled"].ToString()), 2) != 0)
                        {
                            row2["Reconciled"] = matchingInitialRow["Reconciled"];

                            // The initial rows are imported directly before their updated rows, so
                            // they sit together and their LineAmounts (-100 and 120) add up to
                            // the net.
                            foreach (DataRow initialRow in mainWindow.InitialFiles.Select(string.Format("ServiceId = '{0}'", row2["ServiceId"])))
                            {
                                // Add the row to the reconciled DataTable
                                initialRow["Status"] = "Please Review";
                                mainWindow.ReconciledFiles.ImportRow(initialRow);
                            }
                            foreach (DataRow updatedRow in updatedRows)
                            {
                                mainWindow.ReconciledFiles.ImportRow(updatedRow);
                            }
                        }
                    }
                    else
                    {
                        // Add the row to the reconciled DataTable
                        row2["Status"] = "Matching service not found on original invoice";
                        // Updated rows without a ServiceId match are listed whatever their amount.
                        mainWindow.ReconciledFiles.ImportRow(row2);
                    }
                }

                // Show the reconciled rows and save them to Excel
                SaveFileDialog sfdReconciled = new SaveFileDialog { FileName = "ReconciledInvoices_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx" };

                mainWindow.DataGridView1.ItemsSource = mainWindow.ReconciledFiles.DefaultView;
                // Reconciled is dropped from the result, so LineAmount is the only amount column
                // in the output.
                if (mainWindow.ReconciledFiles.Columns["Reconciled"] != null)
                {
                    mainWindow.ReconciledFiles.Columns.Remove("Reconciled");
                }

                // No rows means every matched pair netted to zero and nothing was unmatched.
                if (mainWindow.ReconciledFiles.Rows.Count == 0)
                {
                    System.Windows.MessageBox.Show("All invoices match. Nothing to save.", caption: "All Invoices Match", button: System.Windows.MessageBoxButton.OK, icon: System.Windows.MessageBoxImage.Asterisk);
                    mainWindow.LblStatus.Content = "All invoices match. Nothing to save.";
                    return;

                }
                else
                {
                    sfdReconciled.Filter = "Excel File|*.xlsx";
                    sfdReconciled.Title = "Save as Excel File";
                    // ShowDialog returns a nullable bool; only true counts as confirmed.
                    bool? dialogResult = sfdReconciled.ShowDialog();

                    // If the dialog was confirmed and the file name is not an empty string open it for saving.
                    if (dialogResult == true && sfdReconciled.FileName != "")
                    {
                        mainWindow.LblStatus.Content = "Loading Data.";

                        using (ExcelPackage package = new ExcelPackage())
                        {
                            // The package starts empty and replaces any existing file on save, as
                            // the dialog confirmed.
                            ExcelWorksheet worksheet = package.Workbook.Worksheets.Any(sheet => sheet.Name == "Reconciled Invoices")
                                ? package.Workbook.Worksheets["Reconciled Invoices"]
                                : package.Workbook.Worksheets.Add("Reconciled Invoices");


                            worksheet.Cells["A1"].LoadFromDataTable(mainWindow.ReconciledFiles, true);


                            // Fixed at column 19, which has to be LineAmount's position in
                            // ReconciledFiles after ClientId and ServiceId are inserted; any
                            // change to the input column order moves it.
                            int lineAmountColumn = 19; // Column S

                            // Dimension is set here because the result has at least a header and
                            // one data row.
                            for (int row = 2; row <= worksheet.Dimension.End.Row; row++)
                            {
                                var lineAmount = worksheet.Cells[row, lineAmountColumn].Value;
                                // A blank cell only updates the status label; the loop goes on and
                                // the cell stays empty.
                                if (lineAmount != null && !String.IsNullOrWhiteSpace(lineAmount.ToString()))
                                {

                                    // Convert the LineAmount to a number with currency format
                                    if (double.TryParse(lineAmount.ToString(), out double doubleLineAmount))
                                    {
                                        worksheet.Cells[row, lineAmountColumn].Value = doubleLineAmount;
                                        // Stored as a number so Excel can sum it; -125.5 displays
                                        // as -$125.50.
                                        worksheet.Cells[row, lineAmountColumn].Style.Numberformat.Format = "$#,##0.00";
                                    }
                                    else
                                    {
                                        mainWindow.LblStatus.Content = "Error: Line Amount cannot be changed to a decimal.";
                                        Log.Error("Line Amount cannot be changed to double");
                                        // Returning here disposes the package without Save, so no
                                        // file is written for this run.
                                        return;
                                    }
                                }
                                else
                                {
                                    mainWindow.LblStatus.Content = "Error: Blank LineAmount or Row encountered.";
                                    Log.Error("Blank LineAmount or Row encountered.");
                                }

                            }

                            // Formats every sheet in the package.
                            FormatWorksheets(package);


                            package.SaveAs(new FileInfo(sfdReconciled.FileName));
                        }

                        mainWindow.LblStatus.Content = "Done.";
                    }
                    else
                    {
                        mainWindow.LblStatus.Content = "Ready to Reconcile...";
                    }
                }
            }
            catch (System.Exception e)
            {
                // Log the error
                Log.Error(e, "An error occurred during reconciliation");
                mainWindow.LblStatus.Content = "Error: " + e.Message;
                System.Windows.MessageBox.Show(e.Message, caption: "Reconciliation Error", button: System.Windows.MessageBoxButton.OK, icon: System.Windows.MessageBoxImage.Error);
            }



        }

        /// <summary>
        /// Copies the first matching ServiceId from the Input Data table into each row, matched on
        /// ChargeID. ClientId is never filled from a match. The passed table is changed in place
        /// and returned.
        /// </summary>
        private static DataTable GetServiceIDbyChargeID(DataTable files, DataTable filesAddtl)
        {
            // Perform the lookup in the data source based on the ChargeID
            // Get the ServiceId of the corresponding record in the source and update the row.

            foreach (DataRow row in files.Rows)
            {
                // Per-row try: a row whose lookup or assignment fails is logged and skipped while
                // the rest continue.
                try
                {
                    // Apostrophes are doubled so the ID stays one filter literal; O'Neil becomes
                    // 'O''Neil'.
                    var matchingRow = filesAddtl.Select("ChargeID = '" + row["ChargeID"]?.ToString().Replace("'", "''") + "'");
                    if (matchingRow.Length > 0)
                    {
                        // ServiceId is an int column, so the text from the sheet has to convert to
                        // an integer.
                        row["ServiceId"] = matchingRow[0]["ServiceId"];
                    }
                    else
                    {
                        row["ClientId"] = null;
                        row["ServiceId"] = null;
                    }
                }
                catch (System.Exception e)
                {
                    // Log the error
                    Log.Error(e, "An error occurred while getting ServiceID by ChargeID");
                }

            }

            return files;
        }

        /// <summary>
        /// The GetFileDialog function opens a file dialog and loads the selected files into
        /// a DataTable.
        ///
        /// Inputs are the filter, the dialog, the main window, whether the files are the initial ones,
        /// whether several files may be selected and the list that shows the files.
        /// </summary>
        /// <returns></returns>

        public static System.Data.DataTable GetFileDialog(string filter, OpenFileDialog getExcels, MainWindow mainWindow, Boolean isInitial = true, Boolean multiSelect = false, System.Windows.Controls.ListView listFiles = null)
        {
            DataTable allData = new DataTable();
            DataTable allDataAddtl = new DataTable();

            try
            {

                string[] files = { };

                getExcels.Filter = filter;
                getExcels.FilterIndex = 1;
                getExcels.Multiselect = multiSelect;

                if (getExcels.ShowDialog() == true)
                {
                    files = getExcels.FileNames;
                }

                DataSet ds = new DataSet();
                DataSet dsAddtl = new DataSet();

                // Paths are appended to the list, while the returned table holds only this
                // selection's files.
                foreach (var file in files)
                {
                    listFiles.Items.Add(file);
                    // Each file adds its Invoice Detail and Input Data sheets; a missing sheet
                    // adds an empty table.
                    ds.Tables.Add(GetDataTableFromExcel(file, true, "Invoice Detail"));
                    dsAddtl.Tables.Add(GetDataTableFromExcel(file, true, "Input Data"));
                }

                // Needs at least one file: with none selected (dialog cancelled) Tables[0] throws,
                // so the catch returns an empty table and the Addtl table is left as it was.
                ds.Tables[0].NewRow();
                dsAddtl.Tables[0].NewRow();

                foreach (DataTable dt in ds.Tables)
                {
                    // Merge joins tables by column name; a column missing from one file is empty
                    // for that file's rows.
                    allData.Merge(dt);
                }

                foreach (DataTable dt in dsAddtl.Tables)
                {
                    allDataAddtl.Merge(dt);
                }

                if (isInitial)
                {
                    // ToTable(true) keeps distinct rows only, so a line identical in every column
                    // appears once even if it occurs several times.
                    mainWindow.InitialFilesAddtl = allDataAddtl.DefaultView.ToTable(true);
                }
                else
                {
                    mainWindow.LatestFileAddtl = allDataAddtl.DefaultView.ToTable(true);
                }

                return allData.DefaultView.ToTable(true);
            }
            catch (System.Exception e)
            {
                // Log the error
                Log.Error(e, "An error occurred while getting files");
                return new DataTable();
            }

        }
        /// <summary>
        /// Same loading as GetFileDialog for dropped paths; listFiles is required here too.
        /// </summary>
        public static System.Data.DataTable GetFileDrop(string[] files, MainWindow mainWindow, Boolean isInitial = true, System.Windows.Controls.ListView listFiles = null)
        {
            DataTable allData = new DataTable();
            DataTable allDataAddtl = new DataTable();
            try
            {
                DataSet ds = new DataSet();
                DataSet dsAddtl = new DataSet();

                foreach (var file in files)
                {
                    listFiles.Items.Add(file);
                    ds.Tables.Add(GetDataTableFromExcel(file, true, "Invoice Detail"));
                    dsAddtl.Tables.Add(GetDataTableFromExcel(file, true, "Input Data"));
                }

                ds.Tables[0].NewRow();
                dsAddtl.Tables[0].NewRow();

                foreach (DataTable dt in ds.Tables)
                {
                    allData.Merge(dt);
                }

                foreach (DataTable dt in dsAddtl.Tables)
                {
                    allDataAddtl.Merge(dt);
                }

                if (isInitial)
                {
                    mainWindow.InitialFilesAddtl = allDataAddtl.DefaultView.ToTable(true);
                }
                else
                {
                    mainWindow.LatestFileAddtl = allDataAddtl.DefaultView.ToTable(true);
                }

                return allData.DefaultView.ToTable(true);
            }
            catch (System.Exception e)
            {
                // Log the error
                Log.Error(e, "An error occurred while getting files");
                return new DataTable();
            }

        }



        /// <summary>
        /// This method gets data from a Excel and converts it to a DataTable.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="hasHeader"></param>
        /// <param name="sheetTitle"></param>
        /// <returns></returns>

        public static DataTable GetDataTableFromExcel(string path, bool hasHeader = true, string sheetTitle = "Invoice Detail")
        {

            try
            {
                using (var excelPackage = new ExcelPackage())
                {
                    using (var stream = File.OpenRead(path))
                    {
                        excelPackage.Load(stream);
                    }

                    // A missing sheet gives a table with no columns and no rows.
                    var worksheet = excelPackage.Workbook.Worksheets[sheetTitle];

                    var dt = new DataTable();

                    if (worksheet != null)
                    {
                        // Columns are added as strings named from the header text; a repeated
                        // header name throws and the catch returns an empty table.
                        foreach (var firstRowCell in worksheet.Cells[1, 1, 1, worksheet.Dimension.End.Column])
                        {
                            dt.Columns.Add(hasHeader ? firstRowCell.Text
                                : string.Format("Column {0}", firstRowCell.Start.Column));
                        }
                        var startRow = hasHeader ? 2 : 1;
                        for (int rowNum = startRow; rowNum <= worksheet.Dimension.End.Row; rowNum++)
                        {
                            var wsRow = worksheet.Cells[rowNum, 1, rowNum, worksheet.Dimension.End.Column];
                            // One DataRow per sheet row inside Dimension, including blank rows.
                            DataRow row = dt.Rows.Add();

                            foreach (var cell in wsRow)
                            {
                                // Text is the displayed value with "$" removed, so "$1,250.00"
                                // becomes "1,250.00", which float.TryParse reads as 1250 under a
                                // culture that uses comma grouping. Cells are placed by sheet
                                // column, so column A maps to index 0.
                                row[cell.Start.Column - 1] = cell.Text.Replace("$", "");
                            }
                        }
                    }

                    return dt;
                }
            }
            catch (System.Exception e)
            {
                // Log the error
                Log.Error(e, "An error occurred while getting data from Excel");
                // Callers then see a table without LineAmount, ChargeID or ServiceId.
                return new DataTable();
            }

        }

        /// <summary>
        /// Turns each sheet's used range into a filterable, striped table with a tall, centred,
        /// wrapped header row frozen above the data.
        /// </summary>
        private static ExcelPackage FormatWorksheets(ExcelPackage Package)
        {
            // Table names must be unique in a workbook; "Reconciled Invoices" gives
            // "TableReconciledInvoices".
            foreach (var Worksheet in Package.Workbook.Worksheets)
            {
                //Have to be at least one row in the worksheet*
                var Table = Worksheet.Tables.Add(new ExcelAddressBase(1, 1, Worksheet.Dimension.End.Row, Worksheet.Dimension.End.Column), "Table" + Worksheet.Name.Replace(" ", ""));

                Table.ShowHeader = true;
                Table.ShowFilter = true;
                Table.ShowRowStripes = true;

                Worksheet.Row(1).Height = 45;
                Worksheet.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                Worksheet.Row(1).Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

                // Freezes only row 1, so the header stays visible while scrolling.
                Worksheet.View.FreezePanes(2, 1);

                for (int col = 1; col <= Worksheet.Dimension.End.Column; col++)
                {
                    Worksheet.Cells[1, col].Style.WrapText = true;
                }
            }

            return Package;
        }
    }
}

/*
 * Tests MainLogic.GetDataTableFromExcel against workbooks built with EPPlus. xUnit creates a new
 * instance for each test, so the constructor gives each test its own empty folder and Dispose
 * removes it afterwards. WriteWorkbook fills sheets cell by cell from jagged arrays, and the tests
 * read them back to check column names, cell text and column types, and the empty result for a
 * missing sheet or an unreadable file.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Xunit;

namespace InvoiceReconciliation.Tests
{
    /// <summary>
    /// Loading of invoice workbooks, as every Browse, double-click and drop does it. Each test
    /// writes its workbook into a temp folder.
    /// </summary>
    public class MainLogicTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID folder name keeps test instances from sharing or overwriting each other's
        /// workbooks.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public MainLogicTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive flag lets Delete remove the written workbooks too, since deleting a
            // non-empty folder without it throws.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a workbook with the named sheets; each sheet's rows start at A1.
        /// </summary>
        private string WriteWorkbook(string name, params (string Sheet, object[][] Rows)[] sheets)
        {
            string path = Path.Combine(folder, name);
            using (ExcelPackage package = new ExcelPackage(new FileInfo(path)))
            {
                foreach (var sheet in sheets)
                {
                    ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(sheet.Sheet);
                    for (int row = 0; row < sheet.Rows.Length; row++)
                    {
                        for (int col = 0; col < sheet.Rows[row].Length; col++)
                        {
                            // EPPlus cells are 1-based while the arrays are 0-based, so Rows[1][2]
                            // lands in C2.
                            worksheet.Cells[row + 1, col + 1].Value = sheet.Rows[row][col];
                        }
                    }
                }
                package.Save();
            }
            return path;
        }

        [Fact]
        public void ReadsTheNamedSheetAsTextWithHeaderColumns()
        {
            string path = WriteWorkbook("invoice.xlsx",
                ("Invoice Detail", new[] { new object[] { "ProgramId", "ChargeID", "LineAmount" }, new object[] { "P1", "C1", 1250 } }),
                ("Input Data", new[] { new object[] { "ChargeID", "ServiceId" }, new object[] { "C1", 101 } }));
            // Reopens the saved file to give C2, the LineAmount value 1250, a number format. The
            // assertion then expects the text "1,250.00" rather than "1250".
            using (ExcelPackage package = new ExcelPackage(new FileInfo(path)))
            {
                package.Workbook.Worksheets["Invoice Detail"].Cells["C2"].Style.Numberformat.Format = "$#,##0.00";
                package.Save();
            }

            DataTable detail = MainLogic.GetDataTableFromExcel(path);
            // Without a sheet name the call is expected to return the Invoice Detail rows. With
            // one, the named sheet is read.
            DataTable input = MainLogic.GetDataTableFromExcel(path, true, "Input Data");

            Assert.Equal(new[] { "ProgramId", "ChargeID", "LineAmount" }, detail.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            Assert.Single(detail.Rows);
            Assert.Equal("C1", detail.Rows[0]["ChargeID"]);
            Assert.Equal("1,250.00", detail.Rows[0]["LineAmount"]);
            // Columns come back typed as string, which is why ServiceId 101 is compared as "101".
            Assert.Equal(typeof(string), detail.Columns["LineAmount"].DataType);

            Assert.Equal(2, input.Columns.Count);
            Assert.Equal("101", input.Rows[0]["ServiceId"]);
        }

        [Fact]
        public void MissingSheetOrUnreadableFileGivesEmptyTable()
        {
            string noInputData = WriteWorkbook("detail-only.xlsx",
                ("Invoice Detail", new[] { new object[] { "ChargeID" }, new object[] { "C1" } }));
            string notAWorkbook = Path.Combine(folder, "notes.xlsx");
            // Plain text with an .xlsx extension gives a file that exists but is not a workbook
            // package.
            File.WriteAllText(notAWorkbook, "not a workbook");

            DataTable missingSheet = MainLogic.GetDataTableFromExcel(noInputData, true, "Input Data");
            DataTable unreadable = MainLogic.GetDataTableFromExcel(notAWorkbook);

            // Neither failure is expected to throw. Each should give a table with no columns.
            Assert.Empty(missingSheet.Columns);
            Assert.Empty(unreadable.Columns);
        }
    }
}

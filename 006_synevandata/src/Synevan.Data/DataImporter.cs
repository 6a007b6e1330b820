namespace Synevan.Data
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using System.Text.RegularExpressions;
    using System.Reflection;

    /// <summary>
    /// Reusable routines for data import.
    /// </summary>
    public class DataImporter : IDisposable
    {
        /// <summary>
        /// Space is included, and Split keeps empty entries. Two adjacent spaces therefore give an
        /// empty field and shift every later column by one.
        /// </summary>
        private readonly char[] AutomaticSeparators = { ',', ';', ' ', '\t' };

        private readonly SpreadsheetDocument excel;

        /// <summary>
        /// Initializes a new instance of the <see cref="Synevan.Data.DataImporter"/> class with the given file name and parameters.
        /// </summary>
        /// <param name="filename">The name of the file to be processed.</param>
        /// <param name="parameters">The CSV import parameters.</param>
        public DataImporter(string filename, CsvImportParameters parameters)
        {
            ImportParameters = parameters ?? new CsvImportParameters(); //If null, use the default parameters.
            // The extension check ignores case, so ".XLSX" and ".CSV" are accepted.
            var ext = (Path.GetExtension(filename) ?? "").ToLower();
            if (ext != ".xlsx" && ext != ".txt" && ext != ".csv")
                throw new ArgumentOutOfRangeException();
            if (ext == ".xlsx")
            {
                // The document stays open for the lifetime of this instance because Rows holds its
                // elements. Call Dispose to release the file.
                excel = SpreadsheetDocument.Open(filename, false);
                // Only the first sheet of the workbook is read.
                var relId =
                    excel.WorkbookPart.Workbook.GetFirstChild<Sheets>().Elements<Sheet>().First().Id
                        .Value;
                var sheet = ((WorksheetPart)excel.WorkbookPart.GetPartById(relId)).Worksheet;
                var sheetData = sheet.GetFirstChild<SheetData>();
                // For .xlsx files Rows holds Row elements. For text files it holds string[]
                // arrays. GetCell and GetColumnCount accept both.
                Rows = sheetData.Descendants<Row>()
                    .Skip(ImportParameters.FirstRowIsHeader ? 1 : 0) // Skip the header if it is there.
                    .ToArray();
                return;
            }

            char[] separators;
            if (ImportParameters.IsAutomatic)
            {
                separators = AutomaticSeparators;
            }
            else if (
                ImportParameters.Separator == CsvImportParameters.CsvSeparator.Comma)
            {
                separators = new[] { ',' };
            }
            else if (ImportParameters.Separator ==
                          CsvImportParameters.CsvSeparator.Semicolon)
            {
                separators = new[] { ';' };
            }
            else if (ImportParameters.Separator ==
                          CsvImportParameters.CsvSeparator.Tab)
            {
                separators = new[] { '\t' };
            }
            else if (ImportParameters.Separator ==
                          CsvImportParameters.CsvSeparator.Custom)
            {
                // Each character of the custom separator splits on its own. An empty custom
                // separator falls back to the automatic set.
                separators = string.IsNullOrEmpty(ImportParameters.CustomSeparator)
                    ? AutomaticSeparators
                    : ImportParameters.CustomSeparator.ToCharArray();
            }
            else
            {
                throw new System.Reflection.InvalidFilterCriteriaException();
            }
            try
            {
                Rows = File.ReadAllLines(filename) // Read all lines of the file.
                    .Select(r => r.Split(separators)) // Split them according to the selected separators.
                    .Skip(ImportParameters.FirstRowIsHeader ? 1 : 0) // Skip the header if it is there.
                    .ToArray();
            } catch (IOException)
            {
                throw new IOException("Couldn't open the data file. It may be opened by another process: " + filename);
            }
        }

        /// <summary>
        /// The Import parameters.
        /// </summary>
        /// <value>The import parameters.</value>
        public CsvImportParameters ImportParameters { get; private set; }

        /// <summary>
        /// All rows of the data array.
        /// </summary>
        /// <value>The rows of the file.</value>
        public IList Rows { get; private set; }

        /// <summary>
        /// Dispose this instance and close the file because in case on Excel files, SpreadSheet holds the file a way.
        /// </summary>
        public void Dispose()
        {
            if (excel != null)
                excel.Dispose();
        }

        /// <summary>
        /// Parses the Excel cell in the row in the given column position..
        /// </summary>
        /// <param name="row">Row. Its type is set to object because it handles both .csv and .xlsx file with different import methods.</param>
        /// <param name="col">Column position.</param>
        public static double GetCell(object row, int col)
        {
            try
            {
                // Cells are found by their column letters, not by position, because a row omits
                // empty cells. col is zero-based and cell references are one-based, hence col + 1.
                if (row is Row)
                {
                    return double.Parse(
                        (row as Row).Descendants<Cell>().First(c => GetColumnNumber(c.CellReference) == col + 1).CellValue.InnerXml, CultureInfo.InvariantCulture);
                }
                // Text fields are parsed with the current culture. Excel values are parsed with
                // the invariant culture.
                if (row is string[])
                {
                    return ConvertToDouble((row as string[])[col]);
                }
            }
            catch {}
            // Any failure returns 0.0, such as a missing cell, a column out of range or a
            // non-numeric value. A failure cannot be told apart from a real zero.
            return 0.0;
        }

        public static int GetColumnCount(object row) {
            try
            {
                if (row is Row)
                {
                    // The count is the column of the last cell, so empty cells before it still
                    // count. An empty row returns 0.
                    return GetColumnNumber(
                        ((row as Row).Descendants<Cell>().Last()).CellReference);
                }
                if (row is string[])
                {
                    return (row as string[]).Length;
                }
            }
            catch {}
            return 0;
        }

        private static double ConvertToDouble(string value)
        {
            double result;
            double.TryParse(value, out result);
            return result;
        }

        private static int GetColumnNumber(string cellRef)
        {
            Regex regex = new Regex("[A-Za-z]+");
            string match = regex.Match(cellRef).Value;
            // Lowercase letters, or no letters at all, throw here. GetCell and GetColumnCount
            // catch this and return 0.
            Regex uppercaseOnly = new Regex(@"^[A-Z]+$");
            if (!uppercaseOnly.IsMatch(match))
                throw new ArgumentException();
            char[] reversed = match.ToCharArray();
            Array.Reverse(reversed);
            int result = 0;
            for (int position = 0; position < reversed.Length; position++)
            {
                char digit = reversed[position];
                // 'A' maps to 1 and 'Z' to 26. The letters are read as base-26 digits, so "AB12"
                // gives 1*26 + 2 = 28.
                int digitValue = digit - '@';
                result += digitValue * (int)Math.Pow(26, position);
            }
            return result;
        }
    }
}

namespace Synevan.Data
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Holds all parameter that is owned by the CSV import. Now, it is all related to the CSV, except the filename, but later it can be extended to other filetypes (Excel).
    /// </summary>
    public class CsvImportParameters : ICloneable
    {
        /// <summary>
        /// Filenames are stored inside a comma-delimited string, so these characters are escaped
        /// before writing and restored after reading. Each becomes "|" plus two hex digits plus
        /// "|"; for example, ',' (0x2C) becomes |2C|.
        /// </summary>
        private static readonly char[] forbiddenChars = { '(', ')', ',', ';' };

        /// <summary>
        /// The separator used in the file.
        /// </summary>
        public enum CsvSeparator
        {
            /// <summary>
            /// Comma delimited file.
            /// </summary>
            Comma,
            /// <summary>
            /// Semicolon delimited file.
            /// </summary>
            Semicolon,
            /// <summary>
            /// Tabbed file.
            /// </summary>
            Tab,
            /// <summary>
            /// Custom delimited with specific separator characters.
            /// </summary>
            Custom
        }
        /// <summary>
        /// The represented column options.
        /// </summary>
        public enum CsvColumnOption
        {
            /// <summary>
            /// Only the first column is imported.
            /// </summary>
            First,
            /// <summary>
            /// All column in the file.
            /// </summary>
            All,
            /// <summary>
            /// Custom column ranges are specified.
            /// </summary>
            Custom
        };

        /// <summary>
        /// Gets or sets the name of the linked file.
        /// </summary>
        public string LinkedFilename { set; get; }

        /// <summary>
        /// Gets or sets separator type.
        /// </summary>
        public CsvSeparator Separator { set; get; }

        /// <summary>
        /// Gets or sets whether the separator should be automatic (ref construction) or the one that is speficied in the Separator field.
        /// </summary>
        public bool IsAutomatic { set; get; }

        /// <summary>
        /// Gets or sets a custom separator character.
        /// </summary>
        public string CustomSeparator { set; get; }

        /// <summary>
        /// Gets or sets a value indicating whether the first row is a header.
        /// </summary>
        public bool FirstRowIsHeader { set; get; }

        /// <summary>
        /// Gets or sets which column should be imported in the file.
        /// </summary>
        public CsvColumnOption ColumnOption { set; get; }

        /// <summary>
        /// Gets or sets where the import should start counting columns. Use with CsvColumnOption.Custom.
        /// </summary>
        public int ColumnFrom { set; get; }

        /// <summary>
        /// Gets or sets the last column (inclusive) to be imported. Use with CsvColumnOptio.Custom.
        /// </summary>
        public int ColumnTo { set; get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Synevan.Data.CsvImportParameters"/> class. The default auto sepaartor mode is intiaalized, The first row is not a header and the first column of the data is imported.
        /// </summary>
        public CsvImportParameters()
        {
            LinkedFilename = string.Empty;
            IsAutomatic = true;
            Separator = CsvSeparator.Comma;
            FirstRowIsHeader = false;
            CustomSeparator = string.Empty;
            ColumnOption = CsvColumnOption.First;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Synevan.Data.CsvImportParameters"/> class from the given string.
        /// </summary>
        /// <returns>A new instance of the <see cref="Synevan.Data.CsvImportParameters"/> class specified by the parameter string.</returns>
        /// <param name="str">Comma-delimited string containing the type, filename, separator options, custom separator character field, row option, column option.</param>
        public static CsvImportParameters Parse(string str)
        {
            // Field layout: 0 is a type tag that is not read, 1 is the filename, 2 is "Auto" or a
            // separator name, 3 is the custom separator code point, 4 is "1" for a header row, 5
            // is the column option, and 6 and 7 are the column range. Fewer than six fields gives
            // null. A bad enum name or number throws instead of returning null.
            var strValues = str.Split(',');
            if (strValues.Length < 6)
                return null;
            var param = new CsvImportParameters();
            // Commas in the filename were escaped by EncodeFilename, so the Split above does not
            // cut the name apart.
            param.LinkedFilename = DecodeFilename(strValues[1]);
            param.IsAutomatic = strValues[2] == "Auto";
            param.FirstRowIsHeader = strValues[4] == "1";
            param.ColumnOption = (CsvColumnOption)Enum.Parse(typeof(CsvColumnOption), strValues[5]);
            // In automatic mode the separator name is not read, and Separator keeps its default of
            // Comma.
            if (!param.IsAutomatic)
                param.Separator = (CsvSeparator)Enum.Parse(typeof(CsvSeparator), strValues[2]);
            // Field 3 is a numeric code point; for example, "59" gives ";".
            if (param.Separator == CsvSeparator.Custom)
                param.CustomSeparator = char.ConvertFromUtf32(int.Parse(strValues[3]));
            // Both range fields must be present; if either is missing, ColumnFrom and ColumnTo
            // stay 0.
            if (param.ColumnOption == CsvColumnOption.Custom && strValues.Length > 7)
            {
                param.ColumnFrom = int.Parse(strValues[6]);
                param.ColumnTo = int.Parse(strValues[7]);
            }
            return param;
        }

        /// <summary>
        /// Converts this instance to comma-delemited string to be stored in OPT files.
        /// </summary>
        /// <returns>Comma-delimited string containing the type, filename, separator, custom separator character field, row and column option.</returns>
        public override string ToString()
        {
            // Example: "Linked,data.csv,Auto,0,1,First". Only the first character of
            // CustomSeparator is kept, written as its number, and 0 means empty.
            var str = string.Format(
                "Linked,{0},{1},{2},{3},{4}",
                EncodeFilename(LinkedFilename),
                IsAutomatic ? "Auto" : Separator.ToString(),
                CustomSeparator.Length > 0 ? (int)CustomSeparator[0] : 0,
                FirstRowIsHeader ? "1" : "0",
                ColumnOption);
            // The range is written only for Custom, which matches the condition Parse uses to read
            // it.
            if (ColumnOption == CsvColumnOption.Custom)
            {
                str += string.Format(",{0},{1}", ColumnFrom, ColumnTo);
            }
            return str;
        }

        /// <summary>
        /// Clone this instance.
        /// </summary>
        /// <returns>The clone. A new instance that is identical to the current state of this one.</returns>
        public object Clone()
        {
            var cl = new CsvImportParameters();
            cl.LinkedFilename = LinkedFilename;
            cl.Separator = Separator;
            cl.IsAutomatic = IsAutomatic;
            cl.CustomSeparator = CustomSeparator;
            cl.FirstRowIsHeader = FirstRowIsHeader;
            cl.ColumnOption = ColumnOption;
            cl.ColumnFrom = ColumnFrom;
            cl.ColumnTo = ColumnTo;
            return cl;
        }

        private static string EncodeFilename(string filename)
        {
            // Replacements run in array order, once for each forbidden character.
            return forbiddenChars
                .Aggregate(filename, (current, ch) => current.Replace(ch.ToString(CultureInfo.InvariantCulture), string.Format(@"|{0:X2}|", (int)ch)));
        }

        private static string DecodeFilename(string filename)
        {
            // This reverses EncodeFilename by turning each |XX| code back into its character.
            return forbiddenChars
                .Aggregate(filename, (current, ch) => current.Replace(string.Format(@"|{0:X2}|", (int)ch), ch.ToString(CultureInfo.InvariantCulture)));
        }
    }
}

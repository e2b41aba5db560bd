/*
 * Reads text files of readings from other sources and turns them into records; fields are either
 * split on a delimiter or cut to a fixed width. Setup stores the layout options that
 * GetPreviewData and Import both read, so it should run before either. The preview shows the first
 * few lines as a string table, while Import parses every line through CreateRecord using the
 * caller's column assignments and culture. The preview reports problems in a one-cell table, and
 * Import collects them in Errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Cyviria.MostraLog.Model
{
    internal sealed class ExternalDataImporter
    {
        /// <summary>
        /// Upper bound on lines read for the preview: with 5 lines and a config row, at most four
        /// lines remain for names and data.
        /// </summary>
        private static readonly Int32 PreviewRowsCount = 5;

        private readonly TemperatureUnit targetUnits;

        /// <summary>
        /// The file name and its preview lines are cached together, so a new Setup re-parses the
        /// cached lines without rereading the file.
        /// </summary>
        private String currentFile;
        private List<String> currentPreview;
        private Boolean secondRowHasNames = true;
        private Boolean firstRowHasConfig = true;
        private Boolean isDelimited = true;
        private String delimiter = ",";
        private Int32 fieldWidth = 10;

        public ExternalDataImporter(TemperatureUnit targetUnits)
        {
            this.targetUnits = targetUnits;
        }

        /// <summary>
        /// Replaced at the end of every Import call, so it only describes the latest import.
        /// </summary>
        public IEnumerable<String> Errors { get; private set; }

        public void Setup(Boolean firstRowHasConfig, Boolean secondRowHasNames, Boolean isDelimited, String delimiter, Int32 fieldWidth)
        {
            this.firstRowHasConfig = firstRowHasConfig;
            this.secondRowHasNames = secondRowHasNames;
            this.isDelimited = isDelimited;
            this.delimiter = delimiter;
            this.fieldWidth = fieldWidth;
        }

        public DataTable GetPreviewData(String fileName)
        {
            var result = new DataTable();
            try
            {
                if (fileName != currentFile)
                {
                    currentPreview = GetLinesFromFile(fileName);
                    currentFile = fileName;
                }
                if (currentPreview != null && currentPreview.Any())
                {
                    String firstLine;
                    var skipRows = 0;
                    if (firstRowHasConfig)
                    {
                        skipRows++;
                        // With a config row, the names row is the second line; a file of just one
                        // line makes ElementAt throw and ends in the failure table.
                        firstLine = currentPreview.ElementAt(1);
                    }
                    else
                    {
                        firstLine = currentPreview.First();
                    }
                    var fields = ParseLine(firstLine);
                    if (secondRowHasNames)
                    {
                        skipRows++;
                        // Duplicate names in this row make the column collection throw, which also
                        // ends in the failure table.
                        result.Columns.AddRange(fields.Select(s => new DataColumn(s, typeof(String))).ToArray());
                    }
                    else
                    {
                        // Without a names row the columns are numbered DataField0, DataField1 and
                        // so on, and skipRows leaves the first line to be shown as data.
                        var dataFieldName = "DataField";
                        for (Int32 i = 0; i < fields.Length; i++)
                            result.Columns.Add(new DataColumn(dataFieldName + i.ToString(), typeof(String)));
                    }
                    for (var i = skipRows; i < currentPreview.Count; i++)
                    {
                        fields = ParseLine(currentPreview[i]);
                        // Lines whose field count differs from the column count are left out of
                        // the preview without notice.
                        if (fields.Length == result.Columns.Count)
                        {
                            DataRow row;
                            result.Rows.Add(row = result.NewRow());
                            row.ItemArray = fields;
                        }
                    }
                }
            }
            catch
            {
                // Any failure, a missing file included, replaces the partial table with one
                // unnamed column and one row holding the localized load error.
                result.Rows.Clear();
                result.Columns.Clear();
                result.Columns.Add(new DataColumn());
                DataRow row;
                result.Rows.Add(row = result.NewRow());
                row[0] = Localization.GetValue("stringFailedFileLoading");
            }
            return result;
        }

        public IEnumerable<ExternalDataRecord> Import(String fileName, ICollection<ExternalDataAssignment> fieldsAssignment, TemperatureUnit temperatureUnit, CultureInfo culture)
        {
            var sourceFile = Path.GetFileNameWithoutExtension(fileName);
            List<String> errors = new List<String>();
            var data = new List<ExternalDataRecord>();
            // Counts the physical lines read, so messages carry the file's 1-based line number:
            // with both header rows, the first data line is reported as 3.
            var lineIndex = 0;
            try
            {
                using (StreamReader reader = new StreamReader(fileName))
                {
                    if (firstRowHasConfig)
                    {
                        reader.ReadLine();
                        lineIndex++;
                    }
                    if (secondRowHasNames)
                    {
                        reader.ReadLine();
                        lineIndex++;
                    }
                    String line;
                    // Reading stops at end of file or at the first empty line; anything after a
                    // blank line is ignored.
                    while (!String.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        lineIndex++;
                        var lineData = ParseLine(line);
                        String errorMessage;
                        var record = CreateRecord(lineData, temperatureUnit, fieldsAssignment, culture, out errorMessage);
                        if (record != null)
                        {
                            data.Add(record);
                        }
                        else
                        {
                            errors.Add(String.Format(Localization.GetValue("stringLineSkipped"), lineIndex, errorMessage));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception such as an unreadable file discards every record parsed so far, so
                // the caller gets no records and Errors ends with the failure message.
                data.Clear();
                errors.Add(Localization.GetValue("stringFailedImportProcessing") + " " + ex.Message);
            }
            finally
            {
                Errors = errors;
            }
            return data;
        }

        /// <summary>
        /// Returns false with a localized message in value when the line has fewer fields than the
        /// assigned index needs.
        /// </summary>
        private static Boolean TryGetFieldValue(String[] data, ExternalDataAssignment assignment, out String value)
        {
            if (assignment.FieldIndex >= data.Length)
            {
                value = Localization.GetValue("stringWrongFieldCount");
                return false;
            }
            value = data[assignment.FieldIndex];
            return true;
        }

        /// <summary>
        /// Cuts input into consecutive pieces of maxChunkSize characters, with the last one
        /// shorter: 25 characters at width 10 give pieces of 10, 10 and 5.
        /// </summary>
        private static IEnumerable<String> ChunkString(String input, Int32 maxChunkSize)
        {
            int i = 0;
            while (i < input.Length)
            {
                yield return input.Substring(i, Math.Min(maxChunkSize, input.Length - i));
                i += maxChunkSize;
            }
        }

        /// <summary>
        /// Reads at most PreviewRowsCount lines, and stops earlier at end of file or at an empty
        /// line.
        /// </summary>
        private static List<String> GetLinesFromFile(String fileName)
        {
            var result = new List<String>();
            var i = 0;
            using (StreamReader reader = new StreamReader(fileName))
            {
                var line = String.Empty;
                while (i++ < PreviewRowsCount && !String.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    result.Add(line);
                }
            }
            return result;
        }

        /// <summary>
        /// Walks the assignments in order and returns null with errorMessage set at the first
        /// missing or unparsable field. Fields with no assignment keep their starting values of 0.0
        /// or DateTime.MinValue.
        /// </summary>
        private ExternalDataRecord CreateRecord(String[] data, TemperatureUnit temperatureUnit, IEnumerable<ExternalDataAssignment> assignments, CultureInfo culture, out String errorMessage)
        {
            errorMessage = null;
            var timestamp = DateTime.MinValue;
            var temperature = 0.0;
            var humidity = 0.0;
            String sValue;
            foreach (var a in assignments)
            {
                if (TryGetFieldValue(data, a, out sValue))
                {
                    switch (a.Property)
                    {
                        case RequiredDataType.Date:
                        {
                            DateTime res = DateTime.MinValue;
                            if (!DateTime.TryParse(sValue, culture, DateTimeStyles.AssumeLocal, out res))
                            {
                                errorMessage = Localization.GetValue("stringBadTimestamp");
                                return null;
                            }
                            // Takes only the date from this field and keeps whatever time of day a
                            // Timestamp field set, so a Date column and a Timestamp column combine
                            // in either order.
                            timestamp = new DateTime(res.Year, res.Month, res.Day) + timestamp.TimeOfDay;
                            break;
                        }
                        case RequiredDataType.Timestamp:
                        {
                            DateTime res = DateTime.MinValue;
                            if (!DateTime.TryParse(sValue, culture, DateTimeStyles.AssumeLocal, out res))
                            {
                                errorMessage = Localization.GetValue("stringBadTimestamp");
                                return null;
                            }
                            // Keeps the date already gathered and takes only the time of day; with
                            // no Date assignment, the date stays that of DateTime.MinValue.
                            timestamp = new DateTime(timestamp.Year, timestamp.Month, timestamp.Day) + res.TimeOfDay;
                            break;
                        }
                        case RequiredDataType.Temperature:
                        {
                            if (!Double.TryParse(sValue, NumberStyles.Float, culture, out temperature))
                            {
                                errorMessage = Localization.GetValue("stringBadTemperature");
                                return null;
                            }
                            break;
                        }
                        case RequiredDataType.Humidity:
                        {
                            if (!Double.TryParse(sValue, NumberStyles.Float, culture, out humidity))
                            {
                                errorMessage = Localization.GetValue("stringBadHumidity");
                                return null;
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // A line without the assigned field is reported with the text TryGetFieldValue gives.
                    errorMessage = sValue;
                    return null;
                }
            }
            return ExternalDataRecord.Create(timestamp, temperature, temperatureUnit, this.targetUnits, humidity);
        }

        private String[] ParseLine(String input)
        {
            if (isDelimited)
            {
                // StringSplitOptions.None keeps empty fields, so a blank value does not shift the
                // later column indexes: "a,,c" yields three fields.
                return input.Split(new String[] { this.delimiter }, StringSplitOptions.None);
            }
            else
            {
                return ChunkString(input, this.fieldWidth).ToArray();
            }
        }
    }
}

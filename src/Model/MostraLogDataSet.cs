/*
 * Handles the device's text data files: it copies them into a storage folder, archives them on the
 * device, lists them and loads one into a set of records. A file starts with a status line
 * (Device-ID, serial, tab, Device name, name), then a header line, then reading lines that may be
 * interleaved with more status lines. DownloadFile copies a file through a temporary file,
 * reporting progress and polling for cancellation, and names the copy after the last status line
 * it saw. LoadFromFileInternal reads the same layout back.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyviria.MostraLog.Model
{
    [ProtoContract(SkipConstructor = true)]
    internal sealed class MostraLogDataSet : DataSet
    {
        public const String DataFileExtension = ".txt";

        private const String StatusLinePrefix = "Device-ID";
        /// <summary>
        /// Group 1 captures the serial number and group 2 the device name up to the end of the
        /// line; both file naming and loading depend on this shape.
        /// </summary>
        private const String StatusLineTemplate = @"^Device-ID (.+)\tDevice name (.*)";
        private const String ArchiveFolderName = "Archive";

        private MostraLogDataSet(String sourceFile, TemperatureUnit units)
            : base(sourceFile, units)
        {

        }

        [ProtoMember(1)]
        public String DeviceSerialNumber { get; private set; }

        [ProtoMember(2)]
        public Double AlertTemperatureAbove { get; private set; }

        [ProtoMember(3)]
        public Double AlertTemperatureBelow { get; private set; }

        [ProtoMember(4)]
        public Double AlertHumidityAbove { get; private set; }

        [ProtoMember(5)]
        public Double AlertHumidityBelow { get; private set; }

        [ProtoMember(6)]
        public String DeviceName { get; private set; }

        public static MostraLogDataSet LoadFromFile(String fileName, TemperatureUnit temperatureUnit)
        {
            if (!File.Exists(fileName))
                return null;

            return LoadFromFileInternal(fileName, temperatureUnit);
        }

        /// <summary>
        /// Stops by throwing at the first file that fails; files copied before it stay in the
        /// storage folder.
        /// </summary>
        public static void DownloadFiles(IEnumerable<String> files, String storageFolder, Action<Double> progressReporter, Func<Boolean> cancellation)
        {
            foreach (var file in files)
            {
                if (DownloadFile(file, storageFolder, progressReporter, cancellation) == null)
                    throw new InvalidOperationException("Failed to download a file: " + file);
            }
        }

        public static String DownloadFile(String file, String storageFolder, Action<Double> progressReporter, Func<Boolean> cancellation)
        {
            var cancel = false;
            String tempFile = null;
            var statusLine = String.Empty;

            try
            {
                tempFile = Path.GetTempFileName();
                using (var sourceFile = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Progress is reported about once per hundredth of the file: a 250000-byte
                    // file gives a step of 2500 bytes, and a file under 100 bytes gives a step of
                    // 0, which reports after every line.
                    var reportDelta = sourceFile.Length / 100;
                    var reportTrigger = reportDelta;
                    // leaveOpen keeps the FileStream usable for Position, and the outer using
                    // closes it. Position counts bytes the reader has buffered, so progress runs
                    // ahead of the lines written.
                    using (var reader = new StreamReader(sourceFile, Encoding.ASCII, false, 4096, true))
                    using (var writer = new StreamWriter(tempFile, false, Encoding.ASCII))
                    {
                        while (!reader.EndOfStream)
                        {
                            var line = reader.ReadLine();
                            writer.WriteLine(line);
                            if (line.StartsWith(StatusLinePrefix))
                                statusLine = line;

                            if (sourceFile.Position >= reportTrigger)
                            {
                                reportTrigger += reportDelta;
                                progressReporter((Double)sourceFile.Position / sourceFile.Length);

                                // Cancellation is polled only when progress is reported.
                                if (cancel = cancellation())
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // A read or write failure is handled like a cancellation, and the temporary file
                // is discarded.
                cancel = true;
            }
            if (cancel && File.Exists(tempFile))
            {
                File.Delete(tempFile);
                return null;
            }

            // If no status line was found, the name leaves the storage folder or the move fails,
            // the temporary file is deleted and null is returned.
            try
            {
                var target = ConstructTargetFileName(storageFolder, statusLine);
                File.Move(tempFile, target);
                return target;
            }
            catch
            {
                try { File.Delete(tempFile); }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Moves the file into archiveFolder under its own name plus a UTC stamp, so data.txt
        /// becomes "data yyyy-MM-dd HH-mm-ss.txt" with the stamp filled in. Returns false when the
        /// folder cannot be created or the move fails.
        /// </summary>
        public static Boolean ArchiveFile(String dataFile, String archiveFolder)
        {
            if (EnsureStorageFolderAvailable(archiveFolder))
            {
                var archiveFile = Path.Combine(archiveFolder, Path.GetFileNameWithoutExtension(dataFile) + DateTime.UtcNow.ToString(" yyyy-MM-dd HH-mm-ss") + DataFileExtension);
                try
                {
                    File.Move(dataFile, archiveFile);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        public static IEnumerable<String> GetDataFiles(String folder)
        {
            if (Directory.Exists(folder))
            {
                try
                {
                    return Directory.GetFiles(folder, "*" + DataFileExtension);
                }
                catch
                {
                }
            }
            return Enumerable.Empty<String>();
        }

        public static String ConstructDeviceDataFileName(String driveLetter, String serialNumber)
        {
            // driveLetter is expected without a trailing separator: "E:" and serial "SN1" give
            // E:\SN1.txt.
            return Path.Combine(driveLetter + @"\", serialNumber + DataFileExtension);
        }

        public static String ConstructDeviceArchiveFolderName(String driveLetter)
        {
            return Path.Combine(driveLetter + @"\", ArchiveFolderName);
        }

        /// <summary>
        /// Reads this.TemperatureUnit as the source unit, so it gives right values only while that
        /// property still holds the old unit; humidity limits are left as they are.
        /// </summary>
        protected override void ConvertToUnitsEx(TemperatureUnit newUnit)
        {
            this.AlertTemperatureAbove = PhysicsUtilities.ConvertTemperature(this.AlertTemperatureAbove, this.TemperatureUnit, newUnit);
            this.AlertTemperatureBelow = PhysicsUtilities.ConvertTemperature(this.AlertTemperatureBelow, this.TemperatureUnit, newUnit);
        }

        private static Boolean EnsureStorageFolderAvailable(String storageFolder)
        {
            try
            {
                if (!Directory.Exists(storageFolder))
                    Directory.CreateDirectory(storageFolder);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds storageFolder\&lt;serial&gt; &lt;name&gt;\&lt;serial&gt; &lt;name&gt; &lt;local
        /// time&gt;.txt from the status line: serial SN1 and name Lab give the file "SN1 Lab
        /// yyyy-MM-dd HH-mm-ss.txt" in the folder "SN1 Lab".
        /// </summary>
        private static String ConstructTargetFileName(String storageFolder, String lastStatusLine)
        {
            var deviceFolder = String.Empty;
            var match = Regex.Match(lastStatusLine, StatusLineTemplate);
            if (match.Success)
            {
                deviceFolder = match.Groups[1].Value + " " + match.Groups[2].Value;
                deviceFolder = Path.Combine(deviceFolder, deviceFolder + " ");
            }
            else
            {
                throw new InvalidOperationException("The status line has wrong format");
            }

            deviceFolder = Path.Combine(storageFolder, deviceFolder + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + DataFileExtension);
            // Rejects status-line text that would resolve, through separators or ".." segments, to
            // a path outside storageFolder.
            if (!IsInsideFolder(deviceFolder, storageFolder))
                throw new InvalidOperationException("The status line has wrong format");
            EnsureStorageFolderAvailable(Path.GetDirectoryName(deviceFolder));

            // Two downloads within one second would give the same name, so the millisecond is
            // inserted before the extension: ...HH-mm-ss.txt becomes ...HH-mm-ss.123.txt.
            if (File.Exists(deviceFolder))
                deviceFolder = Path.ChangeExtension(deviceFolder, DateTime.Now.Millisecond.ToString("000") + DataFileExtension);
            return deviceFolder;
        }

        private static Boolean IsInsideFolder(String path, String folder)
        {
            // The appended separator stops a sibling such as C:\Data2 from counting as inside
            // C:\Data. An empty folder means the current directory, and the comparison ignores
            // case.
            var basePath = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private static MostraLogDataSet LoadFromFileInternal(String fileName, TemperatureUnit temperatureUnit)
        {
            try
            {
                using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (TextReader reader = new StreamReader(file, Encoding.ASCII, false, 4096, true))
                {
                    var line = reader.ReadLine();
                    // The first line must be a status line, or the file is rejected with null; an
                    // empty file throws on the null line and also gives null.
                    var result = new MostraLogDataSet(fileName, temperatureUnit);
                    if (!result.ParseConfigValues(line))
                        return null;
                    // Header line:
                    reader.ReadLine();
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith(StatusLinePrefix))
                        {
                            // Later status lines update the serial number and name, so the last
                            // one in the file wins.
                            result.ParseConfigValues(line);
                        }
                        else
                        {
                            var record = MostraLogDataRecord.Parse(line, result.TemperatureUnit);
                            // Lines that do not parse, blank ones among them, are skipped without
                            // notice.
                            if (record != null)
                                result.AddRecord(record);
                        }
                    }
                    return result;
                }
            }
            catch
            {
                return null;    // Unexpected file format.
            }
        }

        private static Double ParseHumidityAlertValue(String input)
        {
            return Double.Parse(input, CultureInfo.InvariantCulture);
        }

        private Double ParseTemperatureAlertValue(String input)
        {
            TemperatureUnit units;
            if (input.EndsWith("C"))
                units = TemperatureUnit.Celsius;
            else if (input.EndsWith("F"))
                units = TemperatureUnit.Fahrenheit;
            else
                throw new InvalidOperationException("No temperature units where expected");
            input = input.Remove(input.Length - 1);
            var temperature = Double.Parse(input, CultureInfo.InvariantCulture);
            return PhysicsUtilities.ConvertTemperature(temperature, units, this.TemperatureUnit);
        }

        /// <summary>
        /// Returns false and leaves both properties unchanged when the line does not match.
        /// </summary>
        private Boolean ParseConfigValues(String input)
        {
            var match = Regex.Match(input, StatusLineTemplate);
            if (match.Success)
            {
                this.DeviceSerialNumber = match.Groups[1].Value;
                this.DeviceName = match.Groups[2].Value;
                return true;
            }
            return false;
        }
    }
}

/*
 * Groups imported records into a data set named after its source, built on a thread-pool thread so
 * that the caller's thread is not blocked.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyviria.MostraLog.Model
{
    [ProtoContract(SkipConstructor = true)]
    internal sealed class ExternalDataSet : DataSet
    {
        private ExternalDataSet(String sourceFile, TemperatureUnit units)
            : base(sourceFile, units)
        {

        }

        public static async Task<ExternalDataSet> CreateWithRecordsAsync(String sourceFile, IEnumerable<ExternalDataRecord> records, TemperatureUnit units)
        {
            // ConfigureAwait(false) lets the result come back without returning to the caller's
            // context. Records are enumerated on the worker thread, so a lazy sequence runs there.
            ExternalDataSet dataSet = await Task.Run(() => CreateWithRecords(sourceFile, records, units)).ConfigureAwait(false);
            return dataSet;
        }

        private static ExternalDataSet CreateWithRecords(String sourceFile, IEnumerable<ExternalDataRecord> records, TemperatureUnit units)
        {
            var set = new ExternalDataSet(sourceFile, units);
            foreach (var record in records)
                set.AddRecord(record);
            return set;
        }
    }
}

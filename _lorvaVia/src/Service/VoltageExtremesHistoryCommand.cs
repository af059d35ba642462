/*
 * Reads the device's daily lowest and highest voltages. OnStart clears the stored history and
 * requests block 0, and each reply is parsed into _values. Once _blockNr reaches NR_OF_BLOCKS, the
 * collected days are reordered newest first and stored on BMS. ParseHistoryLine records a start
 * index from each reply and fills seven slots per block, and UpdateHistory uses that index to
 * rotate the ring. A failed update reports through OnFailure; otherwise the read time is stored
 * and the command succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    /// <summary>
    /// Reads daily lowest and highest voltages in blocks of seven days. With one block, a single
    /// reply completes the read.
    /// </summary>
    public class VoltageExtremesHistoryCommand : BMSServiceCommand
    {
        private SystemLog _log = new SystemLog(typeof(StateOfChargeHistoryCommand));
        private const string _historyAddress = "E{0:X}@";
        private int _startIndex = -1;
        private const int NR_OF_BLOCKS = 1;
        private const int DAYS_PER_BLOCK = 7;
        /// <summary>
        /// With one block of seven days, _values holds seven items and the ring wraps at index 7.
        /// </summary>
        private const int TOTAL_NR_OF_DAYS = NR_OF_BLOCKS * DAYS_PER_BLOCK;
        private VoltageExtremesHistoryItem[] _values = new VoltageExtremesHistoryItem[TOTAL_NR_OF_DAYS];
        private int _blockNr;
        /// <summary>
        /// _valueIndex keeps counting across replies, so each block fills the next seven slots.
        /// </summary>
        private int _valueIndex;

        public VoltageExtremesHistoryCommand(BMS bms, DeviceConnection connection, int timeOut)
            : base(bms, connection, BMSCommandEnum.ReadVoltageExtremesHistory, timeOut)
        {
        }
        
        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            BMS.ClearVoltageExtremesHistory();
            WriteCommand(string.Format(_historyAddress, _blockNr));
        }

        public override void OnCurrentDataChanged(string data)
        {
            _log.Trace("OnCurrentDataChanged: '" + data + "'");

            // A reply is complete with the index, the seven low/high pairs and the checksum; until
            // then it is ignored, and a reply that cannot be read leaves the command to its
            // timeout.
            if (!ParseHistoryLine(data))
                return;

            _blockNr++;
            if (_blockNr == NR_OF_BLOCKS)
            {
                if (!UpdateHistory())
                {
                    OnFailure("Failure update history");
                    return;
                }

                BMS.LastReadVoltageExtremesHistory = DateTime.Now;
                OnSuccess();
            }
            else
            {
                WriteCommand(string.Format(_historyAddress, NR_OF_BLOCKS));
            }
        }

        private bool ParseHistoryLine(string data)
        {
            try
            {
                string[] parts = data.Split('_');
                // A reply needs 16 parts: the index, seven low and high pairs in parts 1 to 14,
                // and one final part that is not read.
                if (parts.Length != 2 + DAYS_PER_BLOCK * 2)
                    return false;

                int nextDataIndex = Hex.ParseInt(parts[0]);
                // For example, index 2 gives start 3, and index 6 gives 7, which wraps to 0.
                _startIndex = nextDataIndex + 1;
                // The oldest day starts one place after the reported newest index, wrapping at
                // seven days.
                if (_startIndex == TOTAL_NR_OF_DAYS)
                {
                    _startIndex = 0;
                }

                for (int i = 0; i < DAYS_PER_BLOCK; i++)
                {
                    // Day i uses parts 1 + 2i and 2 + 2i, so day 0 reads parts 1 and 2 and day 6
                    // reads parts 13 and 14.
                    double lowest = Hex.ParseVoltageExtreme(parts[1 + i * 2]);
                    double highest = Hex.ParseVoltageExtreme(parts[1 + i * 2 + 1]);
                    _values[_valueIndex] = new VoltageExtremesHistoryItem(){ LowestVoltage = lowest, HighestVoltage = highest};

                    _valueIndex ++;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Warning("ParseHistoryLine error: " + data, ex);
                // A parse exception is logged, and like a wrong part count it returns false, so
                // the block number does not advance.
                return false;
            }
        }

        private bool UpdateHistory()
        {
            // A start index of -1 means no reply has set it.
            if (_startIndex == -1)
                return false;

            // With start 3, slots 3 to 6 come first and then slots 0 to 2. After reversing, slot
            // 2, the newest day, becomes DaysAgo 0.
            IEnumerable<VoltageExtremesHistoryItem> newest = _values.Take(_startIndex);
            IEnumerable<VoltageExtremesHistoryItem> oldest = _values.Skip(_startIndex);
            
            List<VoltageExtremesHistoryItem> collection = new List<VoltageExtremesHistoryItem>();
            collection.AddRange(oldest);
            collection.AddRange(newest);
            // Entries at or above 1200 are treated as empty and removed before DaysAgo is
            // numbered, newest first.
            collection = collection.Where(x => x.LowestVoltage < 1200.0  && x.HighestVoltage < 1200.0).Reverse().ToList();

            List<VoltageExtremesHistoryItem> items = new List<VoltageExtremesHistoryItem>();
            _log.Trace("Voltage extremes history:");
            for (int i = 0; i < collection.Count; i++)
            {
                // New items are built so that each carries its DaysAgo position after filtering.
                items.Add(new VoltageExtremesHistoryItem()
                {
                    DaysAgo = i, 
                    LowestVoltage = collection[i].LowestVoltage, 
                    HighestVoltage = collection[i].HighestVoltage});
                _log.Trace($"Days ago: {i} : lowest: {items[i].LowestVoltage}, highest: {items[i].HighestVoltage}");
            }
            
            BMS.UpdateVoltageExtremesHistory(items);
            BMS.NotifyVoltageExtremesHistoryChanged();
            
            return true;
        }
    }
}

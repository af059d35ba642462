using System;
using System.Collections.Generic;
using System.Linq;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class StateOfChargeHistoryCommand : BMSServiceCommand
    {
        private BMSSettings _bmsSettings;
        private SystemLog _log = new SystemLog(typeof(StateOfChargeHistoryCommand));
        private const string _historyAddress = "H{0:X}@";
        /// <summary>
        /// Stays -1 until a reply's index is parsed, and UpdateHistory fails if it is still -1.
        /// </summary>
        private int _startIndex = -1;
        private const int NUM_HOURS = 168;
        private int[] _values = new int[NUM_HOURS];
        private int _historyLineNr;
        private int _valueIndex;

        public StateOfChargeHistoryCommand(BMS bms, DeviceConnection connection, int timeOut)
            : base(bms, connection, BMSCommandEnum.ReadStateOfChargeHistory, timeOut)
        {
        }
        
        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            BMS.ClearStateOfChargeHistory();

            WriteCommand(string.Format(_historyAddress, _historyLineNr));
        }

        public override void OnCurrentDataChanged(string data)
        {
            _log.Trace("OnCurrentDataChanged: '" + data + "'");

            // A reply that does not split into exactly three underscore-separated parts is
            // ignored, and no further request is sent from here.
            if (!ParseHistoryLine(data))
                return;
            
            _historyLineNr++;
            if (_historyLineNr == 14)
            {
                if (!UpdateHistory())
                {
                    OnFailure("Failure update history");
                    return;
                }

                BMS.LastReadStateOfChargeHistory = DateTime.Now;
                
                OnSuccess();
                return;
            }
            
            WriteCommand(string.Format(_historyAddress, _historyLineNr));
        }

        private bool ParseHistoryLine(string data)
        {
            try
            {
                string[] parts = data.Split('_');
                if (parts.Length != 3)
                    return false;

                int nextDataIndex = Hex.ParseInt(parts[0]);
                // The oldest data starts one past the reported index, with 167 wrapping to 0.
                // Every line overwrites this value, so the index from the last parsed line is the
                // one used.
                _startIndex = nextDataIndex + 1;
                if (_startIndex == NUM_HOURS)
                {
                    _startIndex = 0;
                }

                string historyData = parts[1];
                for (int i = 0; i < 12; i++)
                {
                    _values[_valueIndex] = Hex.ParseInt(historyData.Substring(i * 2, 2), -1);

                    _valueIndex ++;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Warning("ParseHistoryLine error: " + data, ex);
                // After a parse exception the line still counts as handled, so the next line is
                // requested.
                return true;
            }
        }

        private bool UpdateHistory()
        {
            if (_startIndex == -1)
                return false;

            // With a start of 5, slots 5..167 followed by slots 0..4 run from oldest to newest.
            // After the reverse, slot 4 becomes HoursAgo 0.
            IEnumerable<int> newest = _values.Take(_startIndex);
            IEnumerable<int> oldest = _values.Skip(_startIndex);
            
            List<int> collection = new List<int>();
            collection.AddRange(oldest);
            collection.AddRange(newest);
            // Values of -1 and 255 are dropped, so the list can hold fewer than 168 items, and
            // HoursAgo counts only the kept entries.
            collection = collection.Where(x => x > -1 && x != 255).Reverse().ToList();

            List<StateOfChargeHistoryItem> items = new List<StateOfChargeHistoryItem>();
            _log.Trace("State of charge history:");
            for (int i = 0; i < collection.Count; i++)
            {
                items.Add(new StateOfChargeHistoryItem(){HoursAgo = i, StateOfChargePercentage = collection[i]});
                _log.Trace($"HoursAgo: {i} : {collection[i]}%");
            }
            
            BMS.UpdateStateOfChargeHistory(items);
            BMS.NotifyStateOfChargeHistoryChanged();
            
            return true;
        }
    }
}

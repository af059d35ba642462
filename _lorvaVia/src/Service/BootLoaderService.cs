/*
 * Uploads a firmware image to a device bootloader over the connection, one 128-byte page at a
 * time. Start splits the image into BootLoaderPage objects, queues them and sends the first
 * address command. From then on, bytes passed to OnDataReceivedEvent drive a state machine through
 * the address acknowledge, the page write with its returned CRC, and the final reboot. A repeating
 * timer bounds the whole upload. Finish ends every outcome by completing the task that Start
 * awaits, with null on success or an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class BootLoaderService
    {
        DeviceConnection _deviceConnection;
        BootLoaderStateEnum _state;
        int _receivedCrcByteCounter;
        readonly SystemLog _log = new SystemLog(typeof(BootLoaderService));
        Timer _timeOutTimer;
        ushort _receivedCrc;
        Queue<BootLoaderPage> _pages = new Queue<BootLoaderPage>();
        /// <summary>
        /// Completed once per upload by Finish, and replaced at the start of each Start call so
        /// that every upload gets a fresh task.
        /// </summary>
        TaskCompletionSource<Exception> _tcs = new TaskCompletionSource<Exception>();
        Action<int> _progressUpdate;
        const int PageSize = 128;
        /// <summary>
        /// Limit in milliseconds for the whole upload, measured from Start, not for a single page.
        /// </summary>
        const int TimeOutWriteData = 120000;
        DateTime _startTime;
        bool _finished;
        int _nrPages;
        BootLoaderPage _currentPage;
        int _progress;

        public BootLoaderService(DeviceConnection deviceConnection)
        {
            _deviceConnection = deviceConnection;
            // The timer is created stopped and only runs while an upload
            // is in progress.
            _timeOutTimer = new Timer(TimeOutWriteRom);
            _timeOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Returns null when the image was written and the device acknowledged the reboot,
        /// otherwise the exception that ended the upload. Empty input or no connected device
        /// completes at once without starting the timer.
        /// </summary>
        public async Task<Exception> Start(byte[] binData, Action<int> progress)
        {
            _tcs = new TaskCompletionSource<Exception>();
            _progressUpdate = progress;
            if (binData == null || binData.Length == 0)
            {
                Finish(new Exception("Empty ROM"));
                return await _tcs.Task;
            }

            if (_deviceConnection.ConnectedDevice == null)
            {
                Finish(new Exception("No connected device"));
                return await _tcs.Task;
            }

            Progress = 0;
            _finished = false;
            _startTime = DateTime.Now;
            // Ticks every 250 ms to check the overall timeout.
            _timeOutTimer.Change(250, 250);
            _pages = new Queue<BootLoaderPage>();
            // Ceiling division: e.g. 300 bytes gives (299 / 128) + 1 = 3 pages, while exactly 256
            // bytes gives 2.
            _nrPages = ((binData.Length - 1) / PageSize) + 1;
            for (var i = 0; i < _nrPages; i++)
            {
                var pageData = GetPageData(binData, i);
                // Address is half the byte offset, e.g. page 2 starts at byte 256 and gets address
                // 128. Update must run after Data and Address are set, because it derives the CRC
                // and both commands from them.
                var page = new BootLoaderPage
                {
                    Index = i,
                    IsAddressSet = false,
                    Data = pageData,
                    Address = (i * PageSize) / 2
                };
                page.Update();
                _pages.Enqueue(page);
            }

            WriteNextPage();
            return await _tcs.Task;
        }

        /// <summary>
        /// Resets the state to Idle before choosing the next step, so bytes that arrive between
        /// commands are ignored; with the queue empty the upload moves on to the reboot.
        /// </summary>
        void WriteNextPage()
        {
            _state = BootLoaderStateEnum.Idle;

            if (_pages.Count == 0)
            {
                Reboot();
                return;
            }
            _currentPage = _pages.Dequeue();
            _log.Trace($"WriteNextPage index {_currentPage.Index}");
            // Reports the page being sent, e.g. with 3 pages progress goes 33, 66, 100.
            Progress = ((_currentPage.Index + 1) * 100) / _nrPages;
            WriteAddress();
        }

        void Reboot()
        {
            _log.Trace("Reboot");
            _state = BootLoaderStateEnum.Rebooting;
            _deviceConnection.Write("X\r");
        }

        /// <summary>
        /// TrySetResult lets only the first call set the task's result; later calls only stop the
        /// timer and report 100 again.
        /// </summary>
        void Finish(Exception e = null)
        {
            _timeOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _finished = true;
            Progress = 100;
            _tcs.TrySetResult(e);
        }

        /// <summary>
        /// Full pages are copied directly. The last partial page is first filled with 0xff and then
        /// receives the remaining bytes, e.g. with 300 bytes page 2 holds 300 % 128 = 44 data bytes
        /// followed by 84 bytes of 0xff. An image whose length is a multiple of 128 never reaches
        /// the padding branch.
        /// </summary>
        static byte[] GetPageData(byte[] binData, int page)
        {
            var pageData = new byte[PageSize];
            if ((page + 1) * PageSize <= binData.Length)
            {
                Array.Copy(binData, page * PageSize, pageData, 0, PageSize);
            }
            else
            {
                for (var i = 0; i < PageSize; i++)
                {
                    pageData[i] = 0xff;
                }

                Array.Copy(binData, page * PageSize, pageData, 0, binData.Length % PageSize);
            }
            return pageData;
        }

        void WriteAddress()
        {
            // Counts attempts per page; a CRC mismatch restarts from the address command, which
            // increments this again and waits for the address to be acknowledged anew.
            _currentPage.NrWriteAttempts++;
            // Cleared so that the next ACK in the WriteAddress state is taken as the
            // acknowledgement for this address.
            _currentPage.IsAddressSet = false;
            var pageCommand = _currentPage.AddressCommand;
            _log.Trace($"WriteAddress: '{BitConverter.ToString(pageCommand)}'");
            _state = BootLoaderStateEnum.WriteAddress;
            _deviceConnection.Write(pageCommand);
        }

        void WritePage()
        {
            var pageCommand = _currentPage.PageCommand;
            _log.Trace($"WritePage: '{BitConverter.ToString(pageCommand)}'");
            _state = BootLoaderStateEnum.WritePage;
            // The device's reply begins with two CRC bytes, so the counter is reset before the
            // command goes out.
            _receivedCrcByteCounter = 0;
            _deviceConnection.Write(pageCommand);
        }

        /// <summary>
        /// Runs on a timer thread every 250 ms. It stops the timer once the upload has finished,
        /// and otherwise fails the upload when more than 120 s have passed since Start.
        /// </summary>
        void TimeOutWriteRom(object state)
        {
            if (_finished)
            {
                _timeOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }

            if ((DateTime.Now - _startTime).TotalMilliseconds > TimeOutWriteData)
            {
                Finish(new Exception("Timeout writing ROM"));
            }
        }

        public int Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                _progress = value;
                _progressUpdate?.Invoke(value);
            }
        }

        /// <summary>
        /// Each byte is handled under the state in force at that moment, so a transition caused by
        /// one byte, such as the address ACK sending the page, changes how the rest of the same
        /// buffer is read. Bytes received in the Idle state, and bytes the current state does not
        /// expect, are dropped.
        /// </summary>
        public void OnDataReceivedEvent(byte[] data)
        {
            _log.Trace($"OnDataReceivedEvent: '{BitConverter.ToString(data)}'");
            for (var i = 0; i < data.Length; i++)
            {
                var datum = data[i];
                switch (_state)
                {
                    case BootLoaderStateEnum.WriteAddress:
                        if (datum != AsciiTable.ACK)
                        {
                            continue;
                        }
                        if (_currentPage == null)
                        {
                            continue;
                        }
                        // Ignores repeated ACKs for an address that was already acknowledged, so
                        // the page is written only once.
                        if (_currentPage.IsAddressSet)
                        {
                            continue;
                        }
                        _currentPage.IsAddressSet = true;
                        WritePage();
                        break;
                    case BootLoaderStateEnum.WritePage:
                        if (_receivedCrcByteCounter == 0)
                        {
                            // The CRC arrives high byte first, e.g. 0x1A followed by 0x2B gives
                            // 0x1A2B.
                            _receivedCrc = (ushort)(datum << 8);
                            _log.Trace($"First CRC byte: '{datum}'");
                            _receivedCrcByteCounter++;
                            continue;
                        }

                        if (_receivedCrcByteCounter == 1)
                        {
                            _receivedCrc |= datum;
                            _log.Trace($"Second CRC byte: '{datum}' CRC: {_receivedCrc}");
                            _receivedCrcByteCounter++;
                            continue;
                        }

                        // After both CRC bytes, only an ACK completes the page, and any other byte
                        // is skipped.
                        if (datum != AsciiTable.ACK)
                        {
                            continue;
                        }
                        if (_currentPage == null)
                        {
                            continue;
                        }

                        if (_receivedCrc == _currentPage.Crc)
                        {
                            _log.Trace($"ACK write page OK {_currentPage.Crc} received {_receivedCrc}");
                            WriteNextPage();
                            break;
                        }
                        _log.Trace($"ACK write page CRC fail {_currentPage.Crc} received {_receivedCrc}");
                        // The first attempt already counts as 1, so retries happen at counts 1, 2
                        // and 3, and a page gets at most four writes before the upload fails.
                        if (_currentPage.NrWriteAttempts <= 3)
                        {
                            WriteAddress();
                            break;
                        }
                        Finish(new Exception("Failure writing page with correct CRC"));
                        break;
                    case BootLoaderStateEnum.Rebooting:
                        if (datum != AsciiTable.ACK)
                        {
                            continue;
                        }
                        _log.Trace("Reboot OK. Finish.");
                        // Finish runs one second after the reboot ACK; any further ACK schedules
                        // another Finish, and only the first TrySetResult takes effect.
                        Task.Delay(1000).ContinueWith(t => Finish());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// One page of the image, holding its precomputed CRC, the two command frames sent for it, and
    /// per-page retry bookkeeping.
    /// </summary>
    public class BootLoaderPage
    {
        public int Index { get; set; }
        public byte[] Data { get; set; }
        public bool IsAddressSet { get; set; }
        public int Address { get; set; }
        public byte[] AddressCommand { get; set; }
        public byte[] PageCommand { get; set; }
        public ushort Crc { get; set; }
        public int NrWriteAttempts { get; set; }

        public void Update()
        {
            Crc = GetCrc();
            AddressCommand = GetAddressCommand();
            PageCommand = GetPageCommand();
        }

        /// <summary>
        /// CRC-16 seeded with 0xFFFF and fed every data byte, including any 0xff padding, so the
        /// padding is part of the value the device's returned CRC is compared against.
        /// </summary>
        ushort GetCrc()
        {
            ushort crc = ushort.MaxValue;
            for (var i = 0; i < Data.Length; i++)
            {
                crc = Crc16Ccitt.Update(crc, Data[i]);
            }
            return crc;
        }

        /// <summary>
        /// Four bytes: 'A', the address high byte, the address low byte, then '\r' written over the
        /// trailing placeholder; e.g. address 128 gives 41-00-80-0D.
        /// </summary>
        byte[] GetAddressCommand()
        {
            var addressCommand = new byte[] { Convert.ToByte('A'), (byte)(Address >> 8), (byte)(Address & 0xff), 0 };
            addressCommand[addressCommand.Length - 1] = Convert.ToByte('\r');
            return addressCommand;
        }

        /// <summary>
        /// 'W', the data length as two bytes with the high byte first, a zero byte, the data, then
        /// '\r'; a 128-byte page gives 133 bytes starting 57-00-80-00.
        /// </summary>
        byte[] GetPageCommand()
        {
            var pageCommand = new byte[4 + Data.Length + 1];
            pageCommand[0] = Convert.ToByte('W');
            pageCommand[1] = (byte)(Data.Length >> 8);
            pageCommand[2] = (byte)(Data.Length & 0xff);
            pageCommand[3] = Convert.ToByte('\0');
            Array.Copy(Data, 0, pageCommand, 4, Data.Length);
            pageCommand[pageCommand.Length - 1] = Convert.ToByte('\r');
            return pageCommand;
        }
    }
}

/*
 * Reads firmware update files made of chained headers followed by data blocks, and sends them to a
 * device over one of two paths. Each header is a big-endian ID word, a length word, a run of
 * tagged items and a CRC. Update runs a BackgroundWorker that enables update mode with a FWUPDATE
 * command, uploads the file by TFTP, triggers programming with a second upload and polls a status
 * file. UdpUpdate instead validates the first header with GetFirmware and streams the header and
 * hex-encoded firmware as Device commands, each acknowledged through
 * UpdFirmwareUpdateResponseCallback. Both paths share static fields and report an FWU_STATE as the
 * progress user state, and callbacks hand results to the worker through AutoResetEvents plus flags
 * set before each event is signalled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.IO;
using Tftp.Net;
using System.Windows;

namespace Garlelio
{
    public static class FirmwareUpdate
    {
        /// <summary>
        /// Compared with the first four bytes of each header read big-endian; any other value stops
        /// parsing and the read fails.
        /// </summary>
        private const int FWU_DAL_Number = 0x44616C48;      // The magic identifier
        /// <summary>
        /// With the one-byte length that follows, every item prefix is four bytes, which keeps
        /// items on four-byte boundaries.
        /// </summary>
        private const int FWU_IDENTIFIER_LENGTH = 3;        // Each item is identified by a 3 character ASCII string
        /// <summary>
        /// Items whose case in ParseHeaderData is an empty break (arl, dc3, dcd, hsg, rle, rlz,
        /// scd, ucd) are accepted but their data is skipped; identifiers not listed here set
        /// Header.UnknownItemPresent.
        /// </summary>
        private const string ID_ARM_RLE = "arl";            // ARM RLE encoded data present
        private const string ID_CODE = "cod";
        private const string ID_DATA_CRC = "crc";
        private const string ID_DATA_DICE_III = "dc3";      // Dice III image data present
        private const string ID_DATA_LM_DANTE_CONFIG = "dcd";
        private const string ID_PRODUCT_ID = "dpi";
        private const string ID_DATA_LM_GLOBAL_CONFIG = "gcd";
        private const string ID_DATA_HASHING_SIG = "hsg";
        private const string ID_DATA_LENGTH = "len";
        private const string ID_DATA_PROGAMMABLE_LOGIC = "lgc";
        private const string ID_DATA_LM = "mxd";            // Location mixer data present
        private const string ID_DATA_RLE = "rle";           // RLE encoded data present
        private const string ID_DATA_ZERO_RLE = "rlz";      // Zero RLE encoded data present
        private const string ID_DATA_SCRAMBLED = "scd";     // Scrambled data present
        private const string ID_PRODUCT_NAME = "str";
        private const string ID_SUBASSEMBLY = "sub";
        private const string ID_TIMESTAMP = "tim";
        private const string ID_DATA_UNCOMPRESSED = "ucd";  // Uncompressed data present
        private const string ID_USB_VID_PID = "uvp";
        private const string ID_VERSION = "ver";
        private const string ID_DANTE = "dnt";              // Data is Dante hardware image

        /// <summary>
        /// Used in this order by FirmwareUpdateThreadDoWork; the SEQUENCER upload is attempted only
        /// after the MAINCPU upload finished without error.
        /// </summary>
        private const string DESTINATION_UPDATE_FILENAME = "MAINCPU";               // Firmware filename
        private const string START_UPDATE_FILENAME = "SEQUENCER";                   // File to be uploaded to start update
        private const string STATUS_UPDATE_FILENAME = "UPDSTATUS";                  // Firmware update status

        public const uint CDT100MK3_M7_FW_SUB_ID = 0;
        public const uint CDT100MK3_M4_FW_SUB_ID = 1;
        public const uint CDT100MK3_M7_BOOT_SUB_ID = 2;
        public const uint CDT100MK3_M4_BOOT_SUB_ID = 3;
        

        /// <summary>
        /// Status downloads of any other length are ignored by TFTPOnFinishedRead, so UpdateStatus
        /// keeps its previous bytes.
        /// </summary>
        private const int FWU_STATUS_FILE_SIZE = 6;                 // Size of firmware status file write
        private const byte FWU_STATUS_INDEX = 0;                    // Index of status byte in update file
        private const byte FWU_PROGRESS_INDEX = 1;                  // Index of progress byte in update file

        /// <summary>
        /// FirmwareUpdateThreadDoWork tests only for IN_PROGRESS and SUCCESS; every other value,
        /// such as FAILED or BAD_FWU_FILE, ends the update with ERROR.
        /// </summary>
        private const byte FWU_STATUS_IN_PROGRESS = 0;              // Status byte value for in progress
        private const byte FWU_STATUS_SUCCESS = 1;                  // Status byte value for success
        private const byte FWU_STATUS_FAILED = 2;                   // Status byte value for failed
        private const byte FWU_STATUS_BAD_FWU_FILE = 3;             // Status byte value for bad firmware update file

        /// <summary>
        /// Upper bound for each TFTP upload wait. StatusFileTransferTimeoutMS is not a limit on the
        /// status download: it is the pause before each status poll in the TFTP path, and the delay
        /// before the first status query after FWUPDATE in the UDP path.
        /// </summary>
        private const int UpdateFileTransferTimeoutMS = 60000;
        private const int StatusFileTransferTimeoutMS = 1000;

        /// <summary>
        /// Signalled by whichever TFTP callback ends the current transfer; being auto-reset, each
        /// WaitOne consumes one signal, and the worker reads TransferFinished only after its wait
        /// returns.
        /// </summary>
        private static AutoResetEvent TransferFinishedEvent = new AutoResetEvent(false);

        private static AutoResetEvent FirmwareUpdateMsgEvent = new AutoResetEvent(false);
        /// <summary>
        /// Passed as the UserState of every ReportProgress call. The TFTP path reports ENABLING,
        /// SENDING_FILE, PROGRAMMING, then COMPLETE or ERROR; the UDP path starts at SENDING_FILE.
        /// IDLE is not reported by this class.
        /// </summary>
        public enum FWU_STATE
        {
            IDLE = 0,
            ENABLING,
            SENDING_FILE,
            PROGRAMMING,
            COMPLETE,
            ERROR
        };
        /// <summary>
        /// Each call to Update or UdpUpdate assigns a new worker here;
        /// FirmwareUpdateThreadCompleted sets it back to null.
        /// </summary>
        private static BackgroundWorker FirmwareUpdateThread = null;
        private static object FirmwareUpdateLock = new object();

        /// <summary>
        /// Set by Update or UdpUpdate before the worker starts and read from the worker, so they
        /// have to be assigned before RunWorkerAsync.
        /// </summary>
        private static string UpdateIPAddress;                  // IP Address of Device being updated
        private static string UpdateFilename;                   // Filename of update file to get from device
        /// <summary>
        /// Written by the TFTP callbacks: true from a finished transfer, false from an error. The
        /// worker clears it before each Start so that a value left from the previous transfer
        /// cannot count as success.
        /// </summary>
        private static bool TransferFinished;                   // Signals transfer is finished
        /// <summary>
        /// Replaced with a fresh MemoryStream before every status download; TFTPOnFinishedRead
        /// reads the downloaded bytes from this same instance.
        /// </summary>
        private static Stream StatusFileStream = new MemoryStream();

        /// <summary>
        /// Walks every header in the file and returns true only if all of them parse and pass their
        /// CRC; HdrList keeps the headers accepted before a failure. Each header holds an ID word
        /// and a total header length, then HeaderLength - 12 item bytes, then a stored CRC over the
        /// preceding HeaderLength - 4 bytes. The next header starts HeaderLength + DataLength bytes
        /// later: a 48-byte header at offset 0 with DataLength 1000 puts the next at 1048. Any
        /// exception while reading also yields false.
        /// </summary>
        public static bool GetFileHeaders(string FileName, out List<Header> HdrList)
        {
            bool Status = true;
            Header NewHdr;
            BinaryReader Reader = null;

            HdrList = new List<Header>();
            try
            {
                // Opened read-only; the reader is closed after the catch, on both the success and
                // failure paths.
                Reader = new BinaryReader(File.Open(FileName, FileMode.Open, FileAccess.Read));
                long FileLen = Reader.BaseStream.Length;
                long Position = 0;
                while (Position < FileLen)
                {
                    Reader.BaseStream.Position = Position;
                    byte[] Buffer = Reader.ReadBytes(8);
                    int FileID = ByteArrayToInt32(Buffer, 0, true);
                    int HeaderLength = ByteArrayToInt32(Buffer, 4, true);
                    if (FileID == FWU_DAL_Number)
                    {
                        byte[] HeaderData = Reader.ReadBytes(HeaderLength - 12);
                        uint StoredCRC = ((uint)ByteArrayToInt32(Reader.ReadBytes(4), 0, true));
                        // Rewinds to the header start so the CRC covers the ID and length words as
                        // well as the items, but not the stored CRC itself.
                        Reader.BaseStream.Position = Position;
                        uint CalculatedCRC = CalculateCRC(Reader.ReadBytes(HeaderLength - 4));
                        if (CalculatedCRC == StoredCRC)
                        {
                            if (ParseHeaderData(HeaderData, out NewHdr) == true)
                            {
                                HdrList.Add(NewHdr);
                                // DataLength comes from the len item and is 0 when that item is
                                // absent, in which case the next header follows directly; the loop
                                // ends once Position reaches or passes the file length.
                                Position = Position + (uint)HeaderLength; Position = Position + NewHdr.DataLength;
                            }
                            else
                            {
                                Status = false;
                                break;
                            }
                        }
                        else
                        {
                            Status = false;
                            break;
                        }
                    }
                    else
                    {
                        Status = false;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                Status = false;
            }
            if (Reader != null)
            {
                Reader.Close();
            }
            return (Status);
        }

        /// <summary>
        /// Decodes the tagged items of one header into Hdr. Each item is a 3-byte ASCII identifier,
        /// a length byte and that many data bytes. The whole block and every non-zero length must
        /// be multiples of 4, or the method returns false, with Hdr keeping the items parsed so
        /// far. A later item with the same identifier overwrites an earlier one.
        /// </summary>
        private static bool ParseHeaderData(byte[] HeaderData, out Header Hdr)
        {
            bool Status = true;

            Hdr = new Header();

            if ((HeaderData.Length % 4) == 0)
            {
                int HeaderDataIndex = 0;;
                while (HeaderDataIndex < HeaderData.Length)
                {
                    string Identifier = Encoding.ASCII.GetString(HeaderData, HeaderDataIndex, FWU_IDENTIFIER_LENGTH); ;
                    HeaderDataIndex = HeaderDataIndex + FWU_IDENTIFIER_LENGTH;


                    // Length counts only the data bytes after the 4-byte prefix; a crc item with
                    // Length 4 occupies 8 bytes, so the next item still starts on a multiple of 4.
                    byte Length = HeaderData[HeaderDataIndex++];
                    byte[] Data;
                    if (Length != 0)
                    {
                        if ((Length % 4) == 0)
                        {
                            Data = new byte[Length];
                            Array.Copy(HeaderData, HeaderDataIndex, Data, 0, Length);
                            HeaderDataIndex = HeaderDataIndex + Length;
                        }
                        else
                        {
                            Status = false;     // Data is incorrect.  Padding is not a multiple of 4
                            break;
                        }
                    }
                    else
                    {
                        // Zero-length items are valid; the cases that only set a flag never read
                        // Data.
                        Data = new byte[0];
                    }

                    // Rebuilt for every item; only the dpi and ver cases use it.
                    StringBuilder VerStr = new StringBuilder();

                    switch (Identifier)
                    {
                        case ID_ARM_RLE: 
                            break;
                        case ID_CODE:
                            Hdr.DataIsProgramCodeImage = true;
                            break;
                        case ID_DATA_CRC:
                            Hdr.DataCRCPresent = true;
                            // Read as a big-endian 32-bit value; GetFirmware compares it with the
                            // CRC of the data block.
                            Hdr.DataCRC = (uint)ByteArrayToInt32(Data, 0, true);
                            break;
                        case ID_DATA_DICE_III:
                            break;
                        case ID_PRODUCT_ID:
                            Hdr.ProductIDPresent = true;
                            VerStr.Clear();
                            // Two big-endian 16-bit halves, each padded to two digits: bytes 00 03
                            // 00 11 give "03-17".
                            VerStr.Append(ByteArrayToInt16(Data, 0, true).ToString("D2"));
                            VerStr.Append("-");
                            VerStr.Append(ByteArrayToInt16(Data, 2, true).ToString("D2"));
                            Hdr.ProductID = VerStr.ToString();
                            break;
                        case ID_DATA_LM_GLOBAL_CONFIG:
                            Hdr.DataIsGlobalConfig = true;
                            break;
                        case ID_DATA_HASHING_SIG:
                            break;
                        case ID_DATA_LENGTH:
                            // Size of the data block that follows this header; GetFileHeaders uses
                            // it to skip to the next header and GetFirmware to read the image.
                            Hdr.DataLength = (uint)ByteArrayToInt32(Data, 0, true);
                            break;
                        case ID_DATA_LM_DANTE_CONFIG:
                            break;
                        case ID_DATA_PROGAMMABLE_LOGIC:
                            Hdr.DataIsLogicImage = true;
                            break;
                        case ID_DATA_LM:
                            Hdr.DataIsMix = true;
                            break;
                        case ID_DATA_RLE:
                            break;
                        case ID_DATA_ZERO_RLE:
                            break;
                        case ID_DATA_SCRAMBLED:
                            break;
                        case ID_PRODUCT_NAME:
                            Hdr.ProductNamePresent = true;
                            // Trim removes NUL padding from both ends of the ASCII text.
                            Hdr.ProductName = Encoding.ASCII.GetString(Data).Trim('\0');
                            break;
                        case ID_SUBASSEMBLY:
                            Hdr.SubassemblyIDPresent = true;
                            Hdr.SubassemblyID = (uint)ByteArrayToInt32(Data, 0, true);
                            break;
                        case ID_TIMESTAMP:
                            Hdr.TimestampPresent = true;
                            // Seconds counted from the base DateTime on the next line; that value
                            // has unspecified kind, which ToLocalTime treats as UTC before
                            // converting.
                            int Stamp = ByteArrayToInt32(Data, 0, true);
                            DateTime Date = new DateTime(1970, 1, 1, 0, 0, 0);
                            Hdr.Timestamp = Date.AddSeconds(Stamp).ToLocalTime();
                            break;
                        case ID_DATA_UNCOMPRESSED:
                            break;
                        case ID_USB_VID_PID:
                            Hdr.USB_ID_Present = true;
                            // Vendor ID in the first two bytes and product ID in the next two,
                            // both big-endian.
                            Hdr.USB_VID = (ushort)ByteArrayToInt16(Data, 0, true);
                            Hdr.USB_PID = (ushort)ByteArrayToInt16(Data, 2, true);
                            break;
                        case ID_VERSION:
                            Hdr.VersionPresent = true;
                            VerStr.Clear();
                            // The format depends on whether a cod item came earlier in the same
                            // header: bytes 01 05 00 0A give "1.05" for a code image, otherwise
                            // "1.5.10". If cod comes after ver, the three-part form is used.
                            if (Hdr.DataIsProgramCodeImage == true)
                            {
                                VerStr.Append(Data[0].ToString());
                                VerStr.Append(".");
                                VerStr.Append(Data[1].ToString("D2"));
                            }
                            else
                            {
                                VerStr.Append(Data[0].ToString());
                                VerStr.Append(".");
                                VerStr.Append(Data[1].ToString());
                                VerStr.Append(".");
                                VerStr.Append(ByteArrayToInt16(Data, 2, true).ToString());
                            }
                            Hdr.Version = VerStr.ToString();
                            break;
                        case ID_DANTE:
                            Hdr.DataIsDanteCodeImage = true;
                            break;
                        default:
                            // Unknown identifiers do not fail parsing; their data has already been
                            // stepped over using the length byte.
                            Hdr.UnknownItemPresent = true;
                            break;
                    }


                }
            }
            else
            {
                Status = false;
            }


            return (Status);
        }

        /// <summary>
        /// Reads only the first header of the file, checks its CRC, parses it and reads DataLength
        /// bytes of image. It then checks the image CRC against the header's DataCRC, which is 0 if
        /// the header had no crc item. On success Header holds the raw header bytes, including the
        /// stored CRC, and Firmware holds the image. Header stays empty on any failure, while
        /// Firmware already holds the read bytes if only the image CRC failed.
        /// </summary>
        public static bool GetFirmware(string FileName, out byte[] Header, out byte[] Firmware)
        {
            bool Status = true;
            Firmware = new byte[0];
            Header = new byte[0];
            Header Hdr;
            BinaryReader Reader = null;

            try
            {
                Reader = new BinaryReader(File.Open(FileName, FileMode.Open, FileAccess.Read));
                long FileLen = Reader.BaseStream.Length;
                long Position = 0;

                Reader.BaseStream.Position = Position;
                byte[] Buffer = Reader.ReadBytes(8);
                int FileID = ByteArrayToInt32(Buffer, 0, true);
                int HeaderLength = ByteArrayToInt32(Buffer, 4, true);
                if (FileID == FWU_DAL_Number)
                {
                    byte[] HeaderData = Reader.ReadBytes(HeaderLength - 12);

                    byte[] Buffer3 = Reader.ReadBytes(4);
                    uint StoredCRC = ((uint)ByteArrayToInt32(Buffer3, 0, true));
                    // The ID and length words plus the items: the same bytes GetFileHeaders
                    // checksums after rewinding.
                    byte[] Data = Buffer.Concat(HeaderData).ToArray();
                    uint CalculatedCRC = CalculateCRC(Data);
                    if (CalculatedCRC == StoredCRC)
                    {
                        if (ParseHeaderData(HeaderData, out Hdr) == true)
                        {
                            Firmware = Reader.ReadBytes((int)Hdr.DataLength);
                            if (CalculateCRC(Firmware) == Hdr.DataCRC)
                            {
                                // Reassembled raw header, which UdpFirmwareUpdateThreadDoWork
                                // sends unchanged as the FWHEAD payload.
                                Header = Data.Concat(Buffer3).ToArray();
                            }
                            else
                            {
                                Status = false;
                            }
                        }
                        else
                        {
                            Status = false;
                        }
                    }
                    else
                    {
                        Status = false;
                    }
                }
                else
                {
                    Status = false;
                }
            }
            catch (Exception)
            {
                Status = false;
            }
            if (Reader != null)
            {
                Reader.Close();
            }
            return (Status);
        }

        /// <summary>
        /// Starts the TFTP update on a background worker and returns at once; progress and the
        /// final state arrive through ProgressChangedCallback, with an FWU_STATE as UserState. The
        /// file is uploaded as it is, without a GetFirmware check.
        /// </summary>
        public static void Update (string IPAddress, string Filename, ProgressChangedEventHandler ProgressChangedCallback)
        {
            UpdateIPAddress = IPAddress;
            UpdateFilename = Filename;

            FirmwareUpdateThread = new BackgroundWorker();
            FirmwareUpdateThread.WorkerReportsProgress = (ProgressChangedCallback != null ? true : false);
            FirmwareUpdateThread.WorkerSupportsCancellation = true;
            FirmwareUpdateThread.DoWork += new DoWorkEventHandler(FirmwareUpdateThreadDoWork);
            FirmwareUpdateThread.ProgressChanged += ProgressChangedCallback;
            FirmwareUpdateThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FirmwareUpdateThreadCompleted);
            FirmwareUpdateThread.RunWorkerAsync();
        }
        private static byte[] UpdateStatus = new byte[FWU_STATUS_FILE_SIZE];
        /// <summary>
        /// Runs the TFTP sequence: enable, upload the image, start programming, poll status.
        /// e.Result starts true and each failed step sets it false, which skips the later steps and
        /// ends with a single ERROR report at 0 percent.
        /// </summary>
        private static void FirmwareUpdateThreadDoWork(object sender, DoWorkEventArgs e)
        {
            int PercentComplete = 0;
            FWU_STATE State;


            e.Result = true;

            // No reply to FWUPDATE is checked; the 100 ms pause before Disconnect and the 4 s
            // pause after reporting ENABLING are the only wait before the first TFTP upload.
            Device.Connect(UpdateIPAddress, AppParameters.Instance.Port, null);
            Device.Send(new DeviceCommand {Command = "FWUPDATE" });
            Thread.Sleep(100);
            Device.Disconnect();




            State = FWU_STATE.ENABLING;
            (sender as BackgroundWorker).ReportProgress(PercentComplete, State);
            Thread.Sleep(4000);
            TftpClient Client = new TftpClient(UpdateIPAddress);
            ITftpTransfer Transfer;

            State = FWU_STATE.SENDING_FILE;
            (sender as BackgroundWorker).ReportProgress(PercentComplete, State);

            // RetryCount 12 is set on this image upload only; the SEQUENCER and status transfers
            // keep the library default.
            Transfer = Client.Upload(DESTINATION_UPDATE_FILENAME);
            Transfer.RetryCount = 12;
            Transfer.TransferMode = TftpTransferMode.octet;
            Transfer.OnFinished += new TftpEventHandler(TFTPOnFinishedWrite);
            Transfer.OnError += new TftpErrorHandler(TFTPOnError);
            // The whole file is read into memory and sent in octet mode.
            MemoryStream Stream = new MemoryStream(File.ReadAllBytes(UpdateFilename));
            TransferFinished = false;
            Transfer.Start(Stream);
            // A timeout and an error both fail the step: TFTPOnError also signals the event, so
            // TransferFinished decides the outcome.
            if (TransferFinishedEvent.WaitOne(UpdateFileTransferTimeoutMS))
            {
                if (TransferFinished == false)
                {
                    e.Result = false;
                }
            }
            else
            {
                e.Result = false;
            }
            Stream?.Dispose();
            Transfer?.Dispose();

            if ((bool)e.Result == true)
            {
                State = FWU_STATE.PROGRAMMING;
                (sender as BackgroundWorker).ReportProgress(PercentComplete, State);


                Transfer = Client.Upload(START_UPDATE_FILENAME);
                Transfer.TransferMode = TftpTransferMode.octet;
                Transfer.OnFinished += new TftpEventHandler(TFTPOnFinishedWrite);
                Transfer.OnError += new TftpErrorHandler(TFTPOnError);

                // A single 0x01 byte written to SEQUENCER starts programming on the device.
                Stream = new MemoryStream(new byte[] { 0x01 });
                TransferFinished = false;
                Transfer.Start(Stream);
                if (TransferFinishedEvent.WaitOne(UpdateFileTransferTimeoutMS))
                {
                    if (TransferFinished == false)
                    {
                        e.Result = false;
                    }
                }
                else
                {
                    e.Result = false;
                }
                Stream?.Dispose();
                Transfer?.Dispose();
            }

            if ((bool)e.Result == true)
            {
                // Polls every StatusFileTransferTimeoutMS until the status byte is success, which
                // gives COMPLETE at 100 percent, or anything other than in-progress, which gives
                // ERROR.
                do
                {
                    Thread.Sleep(StatusFileTransferTimeoutMS);
                    Transfer = Client.Download(STATUS_UPDATE_FILENAME);
                    Transfer.TransferMode = TftpTransferMode.octet;
                    Transfer.OnFinished += new TftpEventHandler(TFTPOnFinishedRead);
                    Transfer.OnError += new TftpErrorHandler(TFTPOnError);
                    StatusFileStream = new MemoryStream();

                    TransferFinished = false;
                    Transfer.Start(StatusFileStream);

                    if (TransferFinishedEvent.WaitOne() && (TransferFinished == true))
                    {
                        if (UpdateStatus[FWU_STATUS_INDEX] == FWU_STATUS_IN_PROGRESS)
                        {
                            // The device's progress byte is reported directly as the percentage,
                            // e.g. a status file starting 00 2A reports 42 percent.
                            PercentComplete = UpdateStatus[FWU_PROGRESS_INDEX];
                            State = FWU_STATE.PROGRAMMING;
                            (sender as BackgroundWorker).ReportProgress(PercentComplete, State);
                            // A new TftpClient is made before the next poll.
                            Client = new TftpClient(UpdateIPAddress);
                        }
                        else if (UpdateStatus[FWU_STATUS_INDEX] == FWU_STATUS_SUCCESS)
                        {
                            State = FWU_STATE.COMPLETE;
                            PercentComplete = 100;
                            (sender as BackgroundWorker).ReportProgress(PercentComplete, State);
                            break;
                        }
                        else
                        {
                            e.Result = false;
                            break;
                        }
                    }
                    else
                    {
                        // A status download that fails after its own retries ends with ERROR.
                        e.Result = false;
                        break;
                    }
                    StatusFileStream?.Dispose();
                    Transfer?.Dispose();

                } while (true);
                // Disposes the stream and transfer still open when the loop exits by break.
                StatusFileStream?.Dispose();
                Transfer?.Dispose();
            }

            if ((bool)e.Result == false)
            {
                State = FWU_STATE.ERROR;
                PercentComplete = 0;
                (sender as BackgroundWorker).ReportProgress(PercentComplete, State);
            }
        }

        /// <summary>
        /// Clears the shared worker reference after either update path finishes.
        /// </summary>
        private static void FirmwareUpdateThreadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FirmwareUpdateThread = null;
        }
        /// <summary>
        /// Marks success before signalling, so the waiting worker sees TransferFinished true when
        /// WaitOne returns.
        /// </summary>
        private static void TFTPOnFinishedWrite(ITftpTransfer Transfer)
        {
            TransferFinished = true;
            TransferFinishedEvent.Set();
        }

        /// <summary>
        /// Copies the status bytes into UpdateStatus only when exactly FWU_STATUS_FILE_SIZE bytes
        /// arrived; a shorter or longer download leaves the previous status in place but still
        /// counts as a finished transfer.
        /// </summary>
        private static void TFTPOnFinishedRead(ITftpTransfer Transfer)
        {
            if (StatusFileStream.CanRead == true)
            {
                if (StatusFileStream?.Length == FWU_STATUS_FILE_SIZE)
                {
                    StatusFileStream.Position = 0;
                    StatusFileStream.Read(UpdateStatus, 0, FWU_STATUS_FILE_SIZE);
                }
            }
            TransferFinished = true;
            TransferFinishedEvent.Set();
        }

        /// <summary>
        /// Reports failure through the same event as success, with TransferFinished false.
        /// </summary>
        private static void TFTPOnError(ITftpTransfer Transfer, TftpTransferError Error)
        {
            TransferFinished = false;
            TransferFinishedEvent.Set();
        }

        // Update firmware using DAL/UDP firmware updates

        public static void UdpUpdate(string IPAddress, string Filename, ProgressChangedEventHandler ProgressChangedCallback)
        {
            // Same worker setup as Update except for the DoWork handler; the completion handler is
            // shared.
            UpdateIPAddress = IPAddress;
            UpdateFilename = Filename;

            FirmwareUpdateThread = new BackgroundWorker();
            FirmwareUpdateThread.WorkerReportsProgress = (ProgressChangedCallback != null ? true : false);
            FirmwareUpdateThread.WorkerSupportsCancellation = true;
            FirmwareUpdateThread.DoWork += new DoWorkEventHandler(UdpFirmwareUpdateThreadDoWork);
            FirmwareUpdateThread.ProgressChanged += ProgressChangedCallback;
            FirmwareUpdateThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FirmwareUpdateThreadCompleted);
            FirmwareUpdateThread.RunWorkerAsync();
        }
        /// <summary>
        /// Firmware bytes per FWDATA or WRFI command; hex encoding makes each chunk string up to
        /// 256 characters.
        /// </summary>
        private const int FWU_UDP_DATA_MAX = 128;

        /// <summary>
        /// Set by UpdFirmwareUpdateResponseCallback after it stores the reply; reset before each
        /// send so that an earlier reply cannot satisfy the wait.
        /// </summary>
        private static AutoResetEvent RxResponseEvent = new AutoResetEvent(false);

        /// <summary>
        /// Result of the latest reply: true for ACK, false otherwise. UdpStatusStep and
        /// UdpStatusState hold the two fields of the latest GFWUS reply, and only UdpStatusState is
        /// tested.
        /// </summary>
        private static bool FirmwareUpdateResponseAck = false;
        /// <summary>
        /// How long each command and each status query waits for its reply.
        /// </summary>
        private static int FirmwareUpdateResponseTimeoutMS = 2000;
        private static uint UdpStatusStep = 0;
        private static uint UdpStatusState = 0;

        /// <summary>
        /// Runs the UDP sequence: validate the file, then FWUPDATE, ERFW, FWHEAD, numbered FWDATA
        /// chunks ending with WRFI, and REBOOT. If GetFirmware fails, the worker ends without any
        /// progress report or connection.
        /// </summary>
        private static void UdpFirmwareUpdateThreadDoWork(object sender, DoWorkEventArgs e)
        {
            byte[] Header, Firmware;
            DeviceCommand Cmd;

            e.Result = GetFirmware(UpdateFilename, out Header, out Firmware);
            if ((bool)e.Result == true)
            {
                FWU_STATE State = FWU_STATE.SENDING_FILE;
                int PercentComplete = 0;
                (sender as BackgroundWorker).ReportProgress(PercentComplete, State);

                Device.Connect(UpdateIPAddress, AppParameters.Instance.Port, null);

                Cmd = new DeviceCommand { Command = "FWUPDATE", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(UpdFirmwareUpdateResponseCallback) };

                // FWUPDATE waits a full second before its first status query; the other checked
                // commands wait 250 ms.
                e.Result = UdpFirmwareUpdateSendCommand(Cmd, true, StatusFileTransferTimeoutMS);


                if ((bool)e.Result == true)
                {
                    Cmd = new DeviceCommand { Command = "ERFW", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(UpdFirmwareUpdateResponseCallback) };
                    e.Result = UdpFirmwareUpdateSendCommand(Cmd, true, 250);
                }
                if ((bool)e.Result == true)
                {
                    // Upload header
                    StringBuilder HexData = new StringBuilder(FWU_UDP_DATA_MAX);
                    // The whole raw header goes in one FWHEAD command as uppercase hex, two
                    // characters per byte; the StringBuilder capacity is only an initial size.
                    for (int i = 0; i < Header.Length; i++)
                    {
                        HexData.AppendFormat("{0:X2}", Header[i]);
                    }
                    List<string> Data = new List<string>();
                    Data.Add(HexData.ToString());
                    Cmd = new DeviceCommand { Command = "FWHEAD", Data = Data, ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(UpdFirmwareUpdateResponseCallback) };
                    e.Result = UdpFirmwareUpdateSendCommand(Cmd, true, 250);
                }


                // PROGRAMMING is reported even if an earlier command failed; in that case the
                // chunk loop does not run because e.Result is false.
                State = FWU_STATE.PROGRAMMING;
                (sender as BackgroundWorker).ReportProgress(PercentComplete, State);




                int RemainingLen;
                int SizeOfChunk;
                int SourceDataOffset;
                StringBuilder TxMsg;
                int Index;

                RemainingLen = Firmware.Length;
                SizeOfChunk = 0;
                SourceDataOffset = 0;
                TxMsg = new StringBuilder(FWU_UDP_DATA_MAX);
                Index = 0;

                // Each pass sends up to 128 bytes. For a 300-byte image: chunks of 128, 128 and 44
                // with indices 0, 1 and 2; the first two go as FWDATA and the last as WRFI,
                // reporting 43, 85 and 100 percent.
                while ((RemainingLen > 0) && ((bool)e.Result == true))
                {
                    if (RemainingLen > FWU_UDP_DATA_MAX)
                    {
                        SizeOfChunk = FWU_UDP_DATA_MAX;
                    }
                    else
                    {
                        SizeOfChunk = RemainingLen;
                    }

                    TxMsg.Clear();
                    for (int i = 0; i < SizeOfChunk; i++)
                    {
                        TxMsg.AppendFormat("{0:X2}", Firmware[i + SourceDataOffset]);
                    }
                    SourceDataOffset = SourceDataOffset + SizeOfChunk;


                    List<string> Data = new List<string>();
                    // Data carries the zero-based chunk index ahead of the hex text.
                    Data.Add(Index.ToString());
                    Data.Add(TxMsg.ToString());
                    Index++;


                    RemainingLen = RemainingLen - SizeOfChunk;

                    // RemainingLen is already reduced at this point, so the command for the final
                    // chunk is WRFI.
                    if (RemainingLen > 0)
                    {
                        Cmd = new DeviceCommand { Command = "FWDATA", Data = Data, ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(UpdFirmwareUpdateResponseCallback) };
                    }
                    else
                    {
                        Cmd = new DeviceCommand { Command = "WRFI", Data = Data, ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(UpdFirmwareUpdateResponseCallback) };
                    }

                    e.Result = UdpFirmwareUpdateSendCommand(Cmd, true, 250);

                    if ((bool)e.Result == true)
                    {
                        // Rounded to the nearest whole percent by adding 0.5 before truncation.
                        PercentComplete = (int)(((double)(Firmware.Length - RemainingLen) / (double)Firmware.Length) * (double)100 + (double)0.5);
                        (sender as BackgroundWorker).ReportProgress(PercentComplete, State);
                    }
                }
                if ((bool)e.Result == true)
                {
                    Cmd = new DeviceCommand { Command = "REBOOT", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(UpdFirmwareUpdateResponseCallback) };
                    // REBOOT still waits for an ACK but skips GFWUS status polling.
                    e.Result = UdpFirmwareUpdateSendCommand(Cmd, false, 0);
                }

                if ((bool)e.Result == true)
                {
                    State = FWU_STATE.COMPLETE;
                    PercentComplete = 100;
                }
                else
                {
                    State = FWU_STATE.ERROR;
                    PercentComplete = 0;
                }

                (sender as BackgroundWorker).ReportProgress(PercentComplete, State);
                // Disconnects after the final report, on both the success and the error path.
                Device.Disconnect();
            }
        }

        /// <summary>
        /// Sends Cmd and waits up to FirmwareUpdateResponseTimeoutMS for an ACK. With CheckStatus
        /// set, it then polls GFWUS after Delay ms each time: state 1 passes, state 2 fails, and
        /// state 0 repeats the poll until more than 3 s have passed, which then fails. A missing or
        /// non-ACK reply to the command or to any poll returns false.
        /// </summary>
        private static bool UdpFirmwareUpdateSendCommand(DeviceCommand Cmd, bool CheckStatus, int Delay)
        {
            bool Pass = true;

            RxResponseEvent.Reset();
            Device.Send(Cmd);
            if (RxResponseEvent.WaitOne(FirmwareUpdateResponseTimeoutMS))
            {
                if (FirmwareUpdateResponseAck == false)
                {
                    Pass = false;
                }
            }
            else
            {
                Pass = false;
            }


            // StartTime is taken after the first reply wait, so the 3 s limit counts only the
            // polling.
            DateTime StartTime = DateTime.Now;
            do
            {
                if ((Pass == true) && (CheckStatus == true))
                {
                    Thread.Sleep(Delay);
                    Cmd = new DeviceCommand { Command = "GFWUS", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(UpdFirmwareUpdateResponseCallback) };
                    RxResponseEvent.Reset();
                    Device.Send(Cmd);
                    if (RxResponseEvent.WaitOne(FirmwareUpdateResponseTimeoutMS))
                    {
                        if (FirmwareUpdateResponseAck == true)
                        {
                            if (UdpStatusState == 0)
                            {
                                if ((DateTime.Now - StartTime).TotalMilliseconds > 3000)
                                {
                                    Pass = false;
                                    break;
                                }
                                else
                                {
                                    // continue jumps to the loop condition, which is still true,
                                    // so another poll follows after Delay.
                                    continue;
                                }
                            }
                            else if (UdpStatusState == 1)
                            {
                                break;
                            }
                            else if (UdpStatusState == 2)
                            {
                                Pass = false;
                                break;
                            }
                        }
                        else
                        {
                            Pass = false;
                        }
                    }
                    else
                    {
                        Pass = false;
                    }
                }
            } while ((Pass == true) && (CheckStatus == true));
            return (Pass);
        }


        /// <summary>
        /// Called with the reply to each command sent here. Any ACK sets FirmwareUpdateResponseAck;
        /// a GFWUS ACK also stores its two data fields as step and state, and a GFWUS ACK with
        /// another field count resets both to 0, which the sender treats as still in progress. The
        /// event is set last, so the waiting thread sees the updated fields.
        /// </summary>
        public static void UpdFirmwareUpdateResponseCallback(DeviceResponse Rsp)
        {
            if (Rsp.Response == "ACK")
            {
                FirmwareUpdateResponseAck = true;
                if (Rsp.Command == "GFWUS")
                {
                    if (Rsp.Data.Count == 2)
                    {
                        UdpStatusStep = Convert.ToUInt32(Rsp.Data[0]);
                        UdpStatusState = Convert.ToUInt32(Rsp.Data[1]);
                    }
                    else
                    {
                        UdpStatusStep = 0;
                        UdpStatusState = 0;
                    }
                }
            }
            else
            {
                FirmwareUpdateResponseAck = false;
            }


            RxResponseEvent.Set();
        }


        /// <summary>
        /// Copies two bytes and reverses them for big-endian input because BitConverter uses the
        /// host's byte order; on a little-endian host, big-endian bytes 01 2C give 300.
        /// </summary>
        private static Int16 ByteArrayToInt16(byte[] Data, int Index, bool BigEndian)
        {
            byte[] intBytes = new byte[2];
            Array.Copy(Data, Index, intBytes, 0, 2);

            if (BigEndian)
            {
                Array.Reverse(intBytes);
            }

            return BitConverter.ToInt16(intBytes, 0);
        }

        /// <summary>
        /// Same steps as ByteArrayToInt16 for four bytes: big-endian 00 00 01 2C gives 300. Fewer
        /// than Index + 4 bytes makes Array.Copy throw, which the file readers catch and turn into
        /// a false result.
        /// </summary>
        private static Int32 ByteArrayToInt32(byte[] Data, int Index, bool BigEndian)
        {
            byte[] intBytes = new byte[4];
            Array.Copy(Data, Index, intBytes, 0, 4);
            if (BigEndian)
            {
                Array.Reverse(intBytes);
            }

            return BitConverter.ToInt32(intBytes, 0);
        }

        /// <summary>
        /// Table-driven CRC computed four bits at a time: each byte is XORed into the low bits of
        /// the register, then two 16-entry table steps shift it through. The register starts at all
        /// ones and is inverted at the end, so an empty buffer gives 0. Header and image checks
        /// both use this function.
        /// </summary>
        private static UInt32 CalculateCRC(byte[] Buffer)
        {

            UInt32 crc;
            UInt32[] crc32Table =
            {
    0x00000000, 0x1DB71064, 0x3B6E20C8, 0x26D930AC, 0x76DC4190, 0x6B6B51F4, 0x4DB26158, 0x5005713C,
    0xEDB88320, 0xF00F9344, 0xD6D6A3E8, 0xCB61B38C, 0x9B64C2B0, 0x86D3D2D4, 0xA00AE278, 0xBDBDF21C
};
            int len = Buffer.Length;

            crc = 0xffffffff;
            for (int i = 0; i < len; ++i)
            {
                crc ^= Buffer[i];
                crc = (crc >> 4) ^ crc32Table[crc & 0x0f];
                crc = (crc >> 4) ^ crc32Table[crc & 0x0f];
            }

            return crc ^ 0xffffffff;
        }
    }
}

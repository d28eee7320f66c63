// Stand-in for the Tftp.Net package, which no registry here serves: a TFTP client after RFC 1350
// (read and write requests, 512-byte blocks, acknowledgements, the server's own transfer port,
// timeouts with retries and error packets), with only the members the program calls.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public enum TftpTransferMode { netascii, octet, mail }

    public delegate void TftpEventHandler(ITftpTransfer Transfer);
    public delegate void TftpErrorHandler(ITftpTransfer Transfer, TftpTransferError Error);

    public class TftpTransferError
    {
        public TftpTransferError(string Message)
        {
            this.Message = Message;
        }

        public string Message { get; }

        public override string ToString()
        {
            return Message;
        }
    }

    public interface ITftpTransfer : IDisposable
    {
        event TftpEventHandler OnFinished;
        event TftpErrorHandler OnError;
        int RetryCount { get; set; }
        TftpTransferMode TransferMode { get; set; }
        /// <summary>
        /// Returns at once; the transfer runs on a worker thread and ends with OnFinished or OnError.
        /// </summary>
        void Start(Stream Data);
    }

    public class TftpClient
    {
        private readonly IPEndPoint Server;

        public TftpClient(string Host)
        {
            Server = new IPEndPoint(Dns.GetHostAddresses(Host)[0], 69);
        }

        public ITftpTransfer Upload(string Filename)
        {
            return new TftpTransfer(Server, Filename, true);
        }

        public ITftpTransfer Download(string Filename)
        {
            return new TftpTransfer(Server, Filename, false);
        }
    }

    internal class TftpTransfer : ITftpTransfer
    {
        private const int BlockSize = 512;
        private const int TimeoutMS = 1000;
        private const int RRQ = 1, WRQ = 2, DATA = 3, ACK = 4, ERROR = 5;

        private readonly IPEndPoint Server;
        private readonly string Filename;
        private readonly bool IsUpload;
        private readonly UdpClient Socket;
        /// <summary>
        /// The server answers a request from a port of its own; the rest of the transfer goes there.
        /// </summary>
        private IPEndPoint Remote;

        public event TftpEventHandler OnFinished;
        public event TftpErrorHandler OnError;
        public int RetryCount { get; set; } = 5;
        public TftpTransferMode TransferMode { get; set; } = TftpTransferMode.octet;

        internal TftpTransfer(IPEndPoint Server, string Filename, bool IsUpload)
        {
            this.Server = Server;
            this.Filename = Filename;
            this.IsUpload = IsUpload;
            Socket = new UdpClient(Server.AddressFamily);
            Socket.Client.ReceiveTimeout = TimeoutMS;
        }

        public void Start(Stream Data)
        {
            new Thread(() => Run(Data)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Socket.Close();
        }

        private void Run(Stream Data)
        {
            try
            {
                if (IsUpload)
                {
                    Write(Data);
                }
                else
                {
                    Read(Data);
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new TftpTransferError(ex.Message));
                return;
            }
            OnFinished?.Invoke(this);
        }

        private void Write(Stream Data)
        {
            byte[] Packet = Request(WRQ);
            byte[] Block = new byte[BlockSize];
            // ACK 0 answers the request; ACK n answers DATA n. A block shorter than 512 bytes ends
            // the transfer, so a multiple of 512 bytes ends with an empty block.
            for (ushort Number = 0; ; Number++)
            {
                Exchange(Packet, Reply => Opcode(Reply) == ACK && BlockNumber(Reply) == Number);
                if (Number > 0 && Packet.Length - 4 < BlockSize)
                {
                    return;
                }
                int Length = Data.ReadAtLeast(Block, BlockSize, false);
                Packet = Build(DATA, (ushort)(Number + 1), Block, Length);
            }
        }

        private void Read(Stream Data)
        {
            byte[] Packet = Request(RRQ);
            for (ushort Number = 1; ; Number++)
            {
                byte[] Reply = Exchange(Packet, R => Opcode(R) == DATA && BlockNumber(R) == Number);
                Data.Write(Reply, 4, Reply.Length - 4);
                Packet = Build(ACK, Number, null, 0);
                if (Reply.Length - 4 < BlockSize)
                {
                    Socket.Send(Packet, Packet.Length, Remote);
                    return;
                }
            }
        }

        /// <summary>
        /// Sends the packet and waits for the answer it expects, sending it again after each
        /// timeout, RetryCount times at most. An ERROR packet ends the transfer.
        /// </summary>
        private byte[] Exchange(byte[] Packet, Func<byte[], bool> Expected)
        {
            for (int Attempt = 0; Attempt <= RetryCount; Attempt++)
            {
                Socket.Send(Packet, Packet.Length, Remote ?? Server);
                DateTime Deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMS);
                while (DateTime.UtcNow < Deadline)
                {
                    IPEndPoint From = null;
                    byte[] Reply;
                    try
                    {
                        Reply = Socket.Receive(ref From);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        break;
                    }
                    if (Remote == null && From.Address.Equals(Server.Address))
                    {
                        Remote = From;
                    }
                    if (!From.Equals(Remote))
                    {
                        continue;
                    }
                    if (Opcode(Reply) == ERROR)
                    {
                        throw new IOException(string.Format("TFTP error {0}: {1}", BlockNumber(Reply), Encoding.ASCII.GetString(Reply, 4, Reply.Length - 4).TrimEnd('\0')));
                    }
                    if (Expected(Reply))
                    {
                        return Reply;
                    }
                }
            }
            throw new TimeoutException(string.Format("No answer from {0}", Remote ?? Server));
        }

        private byte[] Request(int Code)
        {
            byte[] Text = Encoding.ASCII.GetBytes(Filename + "\0" + TransferMode + "\0");
            return Build(Code, null, Text, Text.Length);
        }

        private static byte[] Build(int Code, ushort? Number, byte[] Data, int Length)
        {
            using (var Packet = new MemoryStream())
            {
                Packet.WriteByte(0);
                Packet.WriteByte((byte)Code);
                if (Number.HasValue)
                {
                    Packet.WriteByte((byte)(Number.Value >> 8));
                    Packet.WriteByte((byte)Number.Value);
                }
                Packet.Write(Data ?? new byte[0], 0, Length);
                return Packet.ToArray();
            }
        }

        private static int Opcode(byte[] Packet)
        {
            return Packet.Length < 4 ? 0 : (Packet[0] << 8) | Packet[1];
        }

        private static int BlockNumber(byte[] Packet)
        {
            return (Packet[2] << 8) | Packet[3];
        }
    }
}

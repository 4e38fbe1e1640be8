/*
 * Builds and parses length-prefixed frames. Each frame is a 4-byte total length, then command,
 * data type, sender length and data length as Int32 values, then the UTF-8 sender and the payload.
 * StateObject collects received socket bytes in allBytes through appendBytes. It hands out whole
 * frames through getDataBytes once enough bytes have arrived. The parsing constructor of Packet
 * takes a full frame, leading length included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace VeldaNor
{
    class Packet
    {
        public DataType dataType;
        public string sender;
        public string data;
        public Command cmdCommand;
        public byte[] fileBytes;
        public Packet()
        {
            cmdCommand = Command.Null;
            dataType = DataType.Null;
            sender = null;
            data = null;
        }

        public Packet(byte[] receiveBytes)
        {
            // Fields are read from offset 4 because bytes 0 to 3 hold the total length that ToByte
            // writes first.
            cmdCommand = (Command)BitConverter.ToInt32(receiveBytes, 4);
            dataType = (DataType)BitConverter.ToInt32(receiveBytes, 8);
            int senderLength = BitConverter.ToInt32(receiveBytes, 12);
            int dataLength = BitConverter.ToInt32(receiveBytes, 16);
            // 20 is the header size, five Int32 values. For example, a 30-byte frame whose sender
            // length is 4 leaves at most 6 bytes for data.
            if (senderLength < 0 || senderLength > receiveBytes.Length - 20)
                throw new ArgumentOutOfRangeException("receiveBytes", "Sender length exceeds the packet size.");
            if (dataLength > receiveBytes.Length - 20 - senderLength)
                throw new ArgumentOutOfRangeException("receiveBytes", "Data length exceeds the packet size.");
            if (senderLength > 0) sender = Encoding.UTF8.GetString(receiveBytes, 20, senderLength); else sender = null;
            // Pdf payloads are kept as raw bytes in fileBytes, and every other type is decoded as
            // UTF-8 text into data.
            if (dataType == DataType.Pdf)
            {
                if (dataLength > 0)
                {
                    fileBytes = new byte[dataLength];
                    Buffer.BlockCopy(receiveBytes, 20 + senderLength, fileBytes, 0, dataLength);
                }
                else fileBytes = null;
            }
            else
            {
                if (dataLength > 0)
                {
                    data = Encoding.UTF8.GetString(receiveBytes, 20 + senderLength, dataLength);
                }
                else data = null;
            }

        }
        public byte[]  ToByte()
        {
            List<byte> allBytes = new List<byte>();

            allBytes.AddRange(BitConverter.GetBytes((Int32)cmdCommand));
            allBytes.AddRange(BitConverter.GetBytes((Int32)dataType));
            // Lengths are UTF-8 byte counts rather than character counts, so multi-byte characters
            // in sender and data are measured correctly.
            if(sender!=null)allBytes.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(sender))); else allBytes.AddRange(BitConverter.GetBytes(0));
            byte[] dataBytes=new byte[0];
            if (data != null)
            {
                dataBytes = Encoding.UTF8.GetBytes(data);
                allBytes.AddRange(BitConverter.GetBytes(dataBytes.Length));
            }
            else allBytes.AddRange(BitConverter.GetBytes(0));           
            if (sender != null) allBytes.AddRange(Encoding.UTF8.GetBytes(sender));
            if (data != null) allBytes.AddRange(dataBytes);

            List<byte> allDataBytes = new List<byte>();
            // The prefix counts its own 4 bytes. A packet with no sender and no data has a 16-byte
            // header, so the prefix is 20.
            allDataBytes.AddRange(BitConverter.GetBytes(allBytes.Count+4));
            allDataBytes.AddRange(allBytes);

            return allDataBytes.ToArray();
        }
    }

    public class StateObject
    {
        public Socket workSocket = null;
        public const int BufferSize = 921600;
        public byte[] buffer = new byte[BufferSize];
        public bool isDirect = false;
        public byte[] allBytes = new byte[0];
        public int packetSize = 0;
        public List<byte> receivedBytes = new List<byte>();

        /// <summary>
        /// Copies length bytes from buffer, starting at offset, onto the end of allBytes. If an
        /// exception is thrown during the copy, allBytes keeps its old value.
        /// </summary>
        public void appendBytes(int length, int offset = 0)
        {
            try
            {
                List<byte> lst = allBytes.ToList();
                byte[] toAdd = new byte[length];
                Buffer.BlockCopy(buffer, offset, toAdd, 0, length);
                lst.AddRange(toAdd);
                allBytes = lst.ToArray();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the first length bytes and drops them from allBytes, or null while fewer are
        /// buffered. packetSize goes back to 0 only when the buffer is used up exactly.
        /// </summary>
        public byte[] getDataBytes(int length)
        {
            byte[] sendBytes = null;
            try
            {
                if (allBytes.Length < length) return null;
                if (allBytes.Length == length) packetSize = 0;

                sendBytes = allBytes.Take(length).ToArray();
                allBytes = allBytes.Skip(length).ToArray();
            }
            catch (Exception)
            {
            }
            return sendBytes;
        }

    }
}

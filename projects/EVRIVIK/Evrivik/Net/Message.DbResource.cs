/*
 * Carries a named binary resource over an SctpClient connection. Send writes the DbResource type,
 * the name and the byte length, flushes that header, then sends the data in chunks of at most
 * _packetSize bytes and raises DataSent after each chunk. Receive is called from the SctpClient
 * constructor after the type has been read. It reads the name and length, reassembles the chunks
 * into ResourceData and raises DataReceived with running totals.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using Evrivik;

namespace Evrivik.Net
{
   public class MessageDbResource : IMessage
   {
      private string _resName;
      private byte[] _resData;
      private int _packetSize = 16384; // 16K is currently the maximum supported by PPP (Windows)
      private int _size;

      public event BinaryDataReceivedEventHandler DataReceived;
      public event BinaryDataSentEventHandler DataSent;

      public string ResourceName
      {
         get { return _resName; }
         set { _resName = value; }
      }

      public byte[] ResourceData
      {
         get { return _resData; }
         set { _resData = value; }
      }

      public int Size
      {
         get { return _size; }
         set { _size = value; }
      }

      internal MessageDbResource()
      {
      }

      internal MessageDbResource(string resName, byte[] resData)
      {
         this._resName = resName;
         this._resData = resData;
      }

      internal MessageDbResource(SctpClient client)
      {
         Receive(client);
      }

      public MessageType MessageType
      {
         get { return Evrivik.Net.MessageType.DbResource; }
      }

      public void Receive(SctpClient client)
      {
         _resName = client.Client.ReadString();

         // A negative length is rejected. A length of zero skips the loop and leaves ResourceData
         // as an empty array.
         int size = client.Client.ReadInt32();
         if (size < 0)
            throw new Exception("Invalid resource size.");

         // Initial capacity is capped at one packet; the stream grows as later chunks are written.
         MemoryStream buffer = new MemoryStream(Math.Min(size, _packetSize));
         Console.WriteLine("Package Size: {0}", _packetSize);
         int start = 0;
         while (start < size)
         {
            // Full packets are read while more than one packet remains. For example, 40000 bytes
            // arrive as 16384, 16384, then 7232, and DataReceived reports 16384, 32768 and 40000
            // of 40000.
            if (size - start > _packetSize)
            {
               buffer.Write(client.Client.ReadBytes(_packetSize), 0, _packetSize);
               start += _packetSize;
               OnDataReceived(start, size);
            }
            else // remaining size <= packet size
            {
               byte[] packet = client.Client.ReadBytes(size - start);
               buffer.Write(packet, 0, packet.Length);
               start += packet.Length; // = size
               OnDataReceived(start, size);
            }
         }
         _resData = buffer.ToArray();
      }

      public void Send(SctpClient client)
      {
         client.Client.Write(Evrivik.Net.MessageType.DbResource);
         client.Client.Write(_resName);
         // The length goes out before any data so the receiver's Receive knows how many bytes to
         // expect, and the header is flushed on its own with Send.
         client.Client.Write(_resData.Length);
         client.Client.Send();

         int start = 0;
         int size = _resData.Length;
         while (start < size)
         {
            // Same chunking as Receive, with each chunk flushed separately. A resource of exactly
            // 16384 bytes goes out as one final chunk, because start + 16384 is not less than
            // 16384.
            if (start + _packetSize < size)
            {
               client.Client.Write(_resData, start, _packetSize);
               client.Client.Send();
               start += _packetSize;
               OnDataSent(start, size);
            }
            else // remaining size <= packet size
            {
               client.Client.Write(_resData, start, size - start);
               client.Client.Send();
               start += size - start; // = size
               OnDataSent(start, size);
            }
         }
      }

      private void OnDataReceived(int bytes, int total)
      {
          if (DataReceived != null)
              DataReceived(this, bytes, total);
      }

      private void OnDataSent(int bytes, int total)
      {
          if (DataSent != null)
              DataSent(this, bytes, total);
      }
   }
}

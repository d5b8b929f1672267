using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Evrivik.Net;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class SctpTests
    {
        // The tuner tool connects with its version, asks for a file and gets it in chunks with progress;
        // the server side answers through SctpListener and SctpClient's Accept and Send* calls.
        [Fact]
        public void Client_connects_and_receives_a_requested_file_from_a_listener_over_loopback()
        {
            var listener = new SctpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndPoint).Port;
                byte[] data = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
                var created = new DateTime(2020, 1, 2, 3, 4, 5);
                var modified = created.AddDays(1);

                Task<IMessage> server = Task.Run(() =>
                {
                    SctpClient peer = listener.AcceptSctpClient();
                    var connect = (MessageConnect)peer.WaitForMessage(5000);
                    if (connect.Version == 7) peer.Accept(); else peer.Deny();
                    var request = (MessageRequestFile)peer.WaitForMessage(5000);
                    peer.SendFile(request.File, created, modified, data);
                    return peer.WaitForMessage(5000);
                });

                var client = new SctpClient { Timeout = 5000 };
                int lastBytes = 0, lastTotal = 0;
                client.BinaryDataReceived += (s, bytes, total) => { lastBytes = bytes; lastTotal = total; };
                Assert.True(client.Connect(IPAddress.Loopback, port, 7));

                MessageFile file = client.RequestFile("strategy.bin");
                Assert.Equal("strategy.bin", file.File);
                Assert.Equal(created, file.Created);
                Assert.Equal(modified, file.Modified);
                Assert.Equal(data, file.Data);
                Assert.Equal(40000, lastBytes);
                Assert.Equal(40000, lastTotal);

                // With nothing sent, the wait ends after its timeout with no message.
                Task<IMessage> idle = Task.Run(() => client.WaitForMessage(100));
                Assert.True(idle.Wait(5000));
                Assert.Null(idle.Result);

                client.Close();
                Assert.True(server.Wait(5000));
                Assert.Equal(MessageType.Disconnect, server.Result.MessageType);
            }
            finally { listener.Stop(); }
        }
    }
}

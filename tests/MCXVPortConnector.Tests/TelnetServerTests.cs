/*
 * Tests a Telnet server by starting it on a free port, writing raw bytes from a TCP client and
 * checking which bytes reach OnReceivedData as data and which it consumes as Telnet commands.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using TelnetServer;
using Xunit;

namespace MCXVPortConnector.Tests
{
    public class TelnetServerTests
    {
        private List<byte> Exchange(TTelnetServer server, byte[] sent, int expected)
        {
            List<byte> received = new List<byte>();
            server.ServerPort = BridgeTests.FreePort();
            server.OnReceivedData += data => { lock (received) received.AddRange(data); };
            server.StartListening();
            try
            {
                using (TcpClient client = BridgeTests.ConnectTelnet(server.ServerPort))
                {
                    client.GetStream().Write(sent, 0, sent.Length);
                    // Waiting until the expected count has arrived before disposing the client
                    // keeps the exchange from being cut short.
                    BridgeTests.WaitFor(() => { lock (received) return received.Count >= expected; });
                }
            }
            finally
            {
                server.StopListening();
            }
            return received;
        }

        [Fact]
        public void ComPortOptionsAreReadAndTakenOutOfTheData()
        {
            TTelnetServer server = new TTelnetServer();
            // 255 250 44 1 … 255 240 sets the baud rate to 0x2580 = 9600, and 44 3 3 sets parity
            // code 3, which the server reports as 2. The pair 255 255 yields one data byte 255.
            List<byte> received = Exchange(server, new byte[] {
                0x61, 255, 250, 44, 1, 0, 0, 0x25, 0x80, 255, 240,
                0x62, 255, 250, 44, 3, 3, 255, 240, 255, 255, 0x63 }, 4);
            Assert.Equal(new byte[] { 0x61, 0x62, 255, 0x63 }, received);
            Assert.Equal(9600, server.Baudrate);
            Assert.Equal(2, server.Parity);
        }

        [Fact]
        public void OptionNegotiationIsTakenOutWithItsOptionByte()
        {
            // 255 251 44 and 255 253 1 are three-byte negotiations that are removed from the data.
            List<byte> received = Exchange(new TTelnetServer(), new byte[] { 0x68, 0x69, 255, 251, 44, 255, 253, 1, 0x58 }, 3);
            Assert.Equal(new byte[] { 0x68, 0x69, 0x58 }, received);
        }
    }
}

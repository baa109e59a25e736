/*
 * Runs xunit tests of RS232Bus against an echo-device stub, which starts once for the test class
 * and is shared through IClassFixture. Each test gets a bus from GetInstance with a
 * "port,baud,frame" string and counts users through Connect, DisConnect and Reconnect.
 * SendAndCollect subscribes a temporary handler, sends, polls until the echoed bytes arrive or
 * time runs out, then unsubscribes. The tests cover instance selection, user counting,
 * reconnecting, sends after the port closes, and byte2str formatting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DeviceBus
{
    /// <summary>
    /// Starts stubs/echo-device on a path of the tests' own and stops it by its process id.
    /// </summary>
    public class EchoDevice : IDisposable
    {
        /// <summary>
        /// The test process id in the path keeps concurrent test runs on one machine on distinct
        /// device paths.
        /// </summary>
        public readonly string PortName = "/tmp/DeviceBusTests-" + Environment.ProcessId;
        private readonly Process process;

        public EchoDevice()
        {
            // Walks up from the build output directory to the folder that holds stubs.
            string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/echo-device"));
            ProcessStartInfo info = new ProcessStartInfo(script, PortName);
            // Output is redirected so the constructor can block on the stub's ready line.
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            // The device prints one line once its link is in place.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // The system kill command sends the stub's id the default signal, and the fixture
            // waits for both kill and the stub to exit.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }
    }

    // Buses are kept per port, baud and frame for the whole process, so each test has its own baud.
    public class RS232BusTests : IClassFixture<EchoDevice>
    {
        /// <summary>
        /// Includes 0x00 and 0xFF, so the echo check covers zero and high-bit values.
        /// </summary>
        private static readonly byte[] bytes = { 0x0A, 0xFF, 0x01, 0x00, 0x7E };
        private readonly EchoDevice device;

        public RS232BusTests(EchoDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Sends data and collects what finishHandler delivers until as many bytes have arrived.
        /// </summary>
        private static List<byte> SendAndCollect(RS232Bus bus, byte[] data, RS232CmdState state)
        {
            List<byte> received = new List<byte>();
            // Only deliveries with the expected state count. The lock is there because the handler
            // may run on a thread other than the test's while the loop below reads Count.
            OnRS232BusFinished handler = (d, s) =>
            {
                lock (received)
                {
                    if (s == state)
                        received.AddRange(d);
                }
            };
            bus.finishHandler += handler;
            bus.Send(data);
            // Polls every 100 ms for at most 50 rounds, about 5 seconds, and stops early once
            // data.Length bytes have arrived, possibly over several deliveries.
            for (int i = 0; i < 50 && received.Count < data.Length; i++)
                Thread.Sleep(100);
            // Unsubscribes so later sends on this shared bus don't add to the list.
            bus.finishHandler -= handler;
            lock (received)
            {
                // A copy taken under the lock, so a delivery still in progress can't change the
                // returned list.
                return new List<byte>(received);
            }
        }

        [Fact]
        public void GetInstanceKeepsOneBusPerPortBaudAndFrame()
        {
            RS232Bus bus = RS232Bus.GetInstance("/tmp/DeviceBusKey,1200,8N1");
            // Only the first three comma fields pick the instance: an extra fourth field gives the
            // same bus, a different baud gives another.
            Assert.Same(bus, RS232Bus.GetInstance("/tmp/DeviceBusKey,1200,8N1,other"));
            Assert.NotSame(bus, RS232Bus.GetInstance("/tmp/DeviceBusKey,2400,8N1"));
        }

        [Fact]
        public void ConnectSendsAndReceivesTheEcho()
        {
            RS232Bus bus = RS232Bus.GetInstance(device.PortName + ",9600,8N1");
            Assert.True(bus.Connect());
            Assert.True(bus.isConnected());
            Assert.Equal(bytes, SendAndCollect(bus, bytes, RS232CmdState.Received));
            Assert.True(bus.DisConnect());
        }

        [Fact]
        public void LastDisConnectClosesThePort()
        {
            RS232Bus bus = RS232Bus.GetInstance(device.PortName + ",19200,8N1");
            Assert.True(bus.Connect());
            Assert.True(bus.Connect());
            // One of two users leaves, so the port stays open and still echoes.
            Assert.True(bus.DisConnect());
            Assert.True(bus.isConnected());
            Assert.Equal(bytes, SendAndCollect(bus, bytes, RS232CmdState.Received));
            Assert.True(bus.DisConnect());
            Assert.False(bus.isConnected());
            // Once the port is closed, Send reports its bytes back with SendFailed, so the
            // collector still gets all five.
            Assert.Equal(bytes, SendAndCollect(bus, bytes, RS232CmdState.SendFailed));
        }

        [Fact]
        public void FailedConnectStillCountsTheUser()
        {
            // A missing path and a non-numeric baud both make Connect fail.
            foreach (string connectstr in new[] { "/tmp/DeviceBusNoSuchPort,9600,8N1", device.PortName + ",abc,8N1" })
            {
                RS232Bus bus = RS232Bus.GetInstance(connectstr);
                Assert.False(bus.Connect());
                // The failed Connect still counted a user, so isConnected is true until one
                // DisConnect removes it.
                Assert.True(bus.isConnected());
                bus.DisConnect();
                Assert.False(bus.isConnected());
            }
        }

        [Fact]
        public void ReconnectCyclesThePortOnceEveryUserAsked()
        {
            RS232Bus bus = RS232Bus.GetInstance(device.PortName + ",38400,8N1");
            Assert.True(bus.Connect());
            Assert.True(bus.Reconnect());
            Assert.True(bus.Reconnect());
            Assert.Equal(bytes, SendAndCollect(bus, bytes, RS232CmdState.Received));
            Assert.True(bus.DisConnect());

            // A user is counted while its port is closed: Reconnect must open it without adding a user.
            string link = device.PortName + "-late";
            bus = RS232Bus.GetInstance(link + ",38400,8N1");
            // Fails because the link doesn't exist yet, but a user is still counted.
            Assert.False(bus.Connect());
            File.CreateSymbolicLink(link, device.PortName);
            try
            {
                Assert.True(bus.Reconnect());
                Assert.True(bus.Reconnect());
                Assert.Equal(bytes, SendAndCollect(bus, bytes, RS232CmdState.Received));
                // A single DisConnect ends the bus, showing the two Reconnects added no users.
                Assert.True(bus.DisConnect());
                Assert.False(bus.isConnected());
            }
            finally
            {
                // Removes the link even when an assert fails.
                File.Delete(link);
            }
        }

        [Fact]
        public void Byte2strGivesTwoUppercaseHexDigitsPerByte()
        {
            Assert.Equal("0AFF", RS232Bus.byte2str(new byte[] { 0x0A, 0xFF }));
            Assert.Equal("", RS232Bus.byte2str(new byte[0]));
        }
    }
}

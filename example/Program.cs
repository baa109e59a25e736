/*
 * Opens the bus named by the first argument, prints each finished command's state and hex data,
 * sends the second argument's bytes, then disconnects.
 */
using System;
using System.Threading;

namespace DeviceBus
{
    public class Program
    {
        // Usage: Example PORT,BAUD,FRAME HEX, e.g. /tmp/ttyBus,9600,8N1 0AFF01
        public static void Main(string[] args)
        {
            RS232Bus bus = RS232Bus.GetInstance(args[0]);
            bus.finishHandler += (data, state) => Console.WriteLine(state + " " + RS232Bus.byte2str(data));
            Console.WriteLine("Connect: " + bus.Connect() + ", isConnected: " + bus.isConnected());
            bus.Send(Convert.FromHexString(args[1]));
            // The pause gives finishHandler time to print replies before DisConnect.
            Thread.Sleep(500);
            bus.DisConnect();
        }
    }
}

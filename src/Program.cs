using static GlobalVariables;
using Server.Events;
using System;
using System.Threading;

namespace Server
{
    /// <summary>
    /// Starts the server: the robot device, the client subscriber that writes every event to the console, and the robot search
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Manager.Add_new_device(DeviceType.Robot, ConnectionType.Serial_port);
            Publisher.Instance.Event_published += published_event => Console.WriteLine(published_event.ToString().Replace(Environment.NewLine, " | "));
            Manager.Client_up();
            Manager.Find_robot(true, args.Length > 0 ? args[0] : "Auto");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

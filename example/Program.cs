using System;
using Bluetooth;

// Opens a port with SPComm, sends each line read from standard input and prints what the device
// has sent. Arguments: port, baud rate, data bits, parity, stop bits (e.g. COM3 9600 8 NONE 1).
class Program
{
    static int Main(string[] args)
    {
        var comm = new SPComm();
        Console.WriteLine("Ports found: " + comm.AvailableSerialPortNumber);
        for (int i = 0; i < comm.AvailableSerialPortNumber; i++)
            Console.WriteLine("  " + comm.GetAvailableSerialPortName(i));
        string message = comm.SetupSerialPort(args[0], int.Parse(args[1]), int.Parse(args[2]), args[3], args[4]);
        if (message != null)
        {
            Console.WriteLine(message);
            return 1;
        }
        Console.WriteLine(comm.PortName + " " + comm.BaudRate + " " + comm.DataBits + " " + comm.Parity + " "
            + comm.StopBits + ": " + comm.Status);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            comm.SendMessage(line);
            // Mono raises no DataReceived, so what has arrived is taken in here.
            comm.add();
            for (int b = comm.Get(); b != -1; b = comm.Get())
                Console.Write((char)b);
        }
        comm.SetupSerialPort(args[0], false);
        Console.WriteLine(comm.Status);
        return 0;
    }
}

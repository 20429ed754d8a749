/*
 * Checks SPComm against a device on the other end of a null-modem pair: port listing, opening and
 * closing, setup errors, sending, and receiving through its 4096-slot ring. Each test opens COM3
 * through SPComm and talks to it from the test's own COM4 port. Received bytes enter the ring only
 * when the test calls add(), and Get() returns them until it gives -1. Dispose closes COM3 after
 * every test, so the next test can open it again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bluetooth;
using Xunit;

// COM3 and COM4 are the two ends of stubs/nullmodem's cable; SPComm uses COM3 and the test is
// the device on COM4.
public class SPCommTests : IDisposable
{
    /// <summary>
    /// The 5000 ms timeout makes a read with no data fail the test instead of hanging it.
    /// </summary>
    readonly SerialPort device = new SerialPort("COM4") { ReadTimeout = 5000 };
    readonly SPComm comm = new SPComm();

    public SPCommTests()
    {
        device.Open();
        // Drops bytes left over from an earlier test, so each test reads only what it caused.
        device.DiscardInBuffer();
    }

    public void Dispose()
    {
        comm.SetupSerialPort("COM3", false);
        device.Close();
    }

    // Mono raises no DataReceived, so add() is called until count bytes are in the ring.
    void Receive(int count)
    {
        // Counts the bytes held in the ring, with wrap: in=2, out=4094 gives (2-4094+4096)%4096 =
        // 4. At most 500 tries of 10 ms means it gives up after about five seconds.
        for (int i = 0; i < 500 && (comm.rcv_inpointer - comm.rcv_outpointer + 4096) % 4096 < count; i++)
        {
            comm.add();
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void FindsThePortsThatOpen()
    {
        Assert.Equal(2, comm.AvailableSerialPortNumber);
        Assert.Equal("COM3", comm.GetAvailableSerialPortName(0));
        Assert.Equal("COM4", comm.GetAvailableSerialPortName(1));
    }

    [Fact]
    public void OpensAndClosesByNameAndReadsTheSettingsBack()
    {
        comm.SetupSerialPort("COM3", true);
        Assert.Equal(new[] { "Opened", "COM3", "9600", "8", "NONE", "1" },
            new[] { comm.Status, comm.PortName, comm.BaudRate, comm.DataBits, comm.Parity, comm.StopBits });
        Assert.True(comm.bOnOff);
        comm.SetupSerialPort("COM3", false);
        Assert.Equal("Closed", comm.Status);
        Assert.False(comm.bOnOff);
        // A failed open shows the class's error dialog; the timer closes it as a user would.
        comm.SetupSerialPort("COM3", true);
        // The timer's Tick runs while the dialog is open, so it can close the dialog and let
        // SetupSerialPort return.
        using (var click = new System.Windows.Forms.Timer { Interval = 100, Enabled = true })
        {
            click.Tick += (s, e) => { if (Application.OpenForms.Count > 0) Application.OpenForms[0].Close(); };
            comm.SetupSerialPort("COM9", true);
        }
        // A failed open leaves the class closed, even though COM3 was open before it.
        Assert.Equal("Closed", comm.Status);
        Assert.False(comm.bOnOff);
    }

    [Fact]
    public void SetsUpAndOpens()
    {
        Assert.Null(comm.SetupSerialPort("COM3", 19200, 7, "EVEN", "2"));
        Assert.Equal("Opened", comm.Status);
        Assert.True(comm.bOnOff);
    }

    [Theory]
    [InlineData("COM3", "none", "1", "参数Parity错误")]
    [InlineData("COM3", "ODD", "1.5", "参数StopBits错误")]
    [InlineData("COM9", "ODD", "1", "无法设置串口COM9")]
    public void SetupNamesWhatFailedAndStaysClosed(string port, string parity, string stopbits, string message)
    {
        comm.SetupSerialPort("COM3", true);
        // Each expected message names the parameter or port that was rejected.
        Assert.Equal(message, comm.SetupSerialPort(port, 9600, 8, parity, stopbits));
        Assert.Equal("Closed", comm.Status);
        Assert.False(comm.bOnOff);
    }

    [Fact]
    public void SendsATextLine()
    {
        comm.SetupSerialPort("COM3", true);
        comm.SendMessage("hello");
        Assert.Equal("hello", device.ReadLine());
    }

    [Fact]
    public void SendsTheGivenLengthOfBytes()
    {
        comm.SetupSerialPort("COM3", true);
        // Only the first three bytes go out, so the 4 never reaches the device.
        Assert.True(comm.SendData(new byte[] { 1, 2, 3, 4 }, 3));
        comm.SendData(new byte[] { 5 }, 1);
        var data = new byte[4];
        // Read may return fewer bytes than asked for, so it is called until all four have arrived.
        for (int n = 0; n < 4; ) n += device.Read(data, n, 4 - n);
        Assert.Equal(new byte[] { 1, 2, 3, 5 }, data);
    }

    [Fact]
    public void ReceivesBytesInOrderThenMinusOne()
    {
        comm.SetupSerialPort("COM3", true);
        // With nothing waiting, add() takes nothing in and returns at once.
        Assert.True(Task.Run(() => comm.add()).Wait(2000));
        Assert.Equal(-1, comm.Get());
        device.Write("ok\n");
        Receive(3);
        Assert.Equal(new[] { 'o', 'k', '\n' }, new[] { (char)comm.Get(), (char)comm.Get(), (char)comm.Get() });
        Assert.Equal(-1, comm.Get());
    }

    [Fact]
    public void RingGivesBytesBackInOrderAcrossItsWrap()
    {
        comm.SetupSerialPort("COM3", true);
        // If the pointers start at zero, the 4094 bytes leave them near the ring's end, so the
        // next four bytes cross the wrap.
        device.Write(new byte[4094], 0, 4094);
        Receive(4094);
        while (comm.Get() != -1) { }
        device.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
        Receive(4);
        Assert.Equal(new[] { 1, 2, 3, 4, -1 }, new[] { comm.Get(), comm.Get(), comm.Get(), comm.Get(), comm.Get() });
    }

    [Fact]
    public void RingKeepsWhatArrivesWhileItIsFullForTheNextAdd()
    {
        comm.SetupSerialPort("COM3", true);
        var sent = new byte[5000];
        for (int i = 0; i < sent.Length; i++) sent[i] = (byte)(i % 251);
        device.Write(sent, 0, sent.Length);
        var got = new List<byte>();
        // The test expects the ring to take in 4095 of the 5000 bytes at once, and the other 905
        // only after it has been emptied.
        foreach (int count in new[] { 4095, 905 })
        {
            Receive(count);
            // add() goes on while the ring is full: what it has no room for waits for a later call.
            for (int i = 0; i < 20; i++) { comm.add(); Thread.Sleep(10); }
            for (int b = comm.Get(); b != -1; b = comm.Get()) got.Add((byte)b);
        }
        Assert.Equal(sent, got);
    }
}

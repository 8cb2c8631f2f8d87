using System;
using System.Threading;
using System.Windows.Forms;
using ValdaLor.Classes;

namespace ValdaLor
{
    static class Program
    {
        /// <summary>
        /// Arguments: DeviceID MethodID ConType IP Com. Each amount typed on standard input is sent
        /// on the message-loop thread; an empty line or the end of input ends the program.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            Pos pos = new Pos();
            int.TryParse(args[0], out pos.DeviceID);
            int.TryParse(args[1], out pos.MethodID);
            int.TryParse(args[2], out pos.ConType);
            pos.IP = args[3];
            pos.Com = args[4];
            pos.ResultReceived += res => Console.WriteLine(res);
            SynchronizationContext ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            new Thread(() =>
            {
                string line;
                while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                {
                    double price = double.Parse(line);
                    ui.Post(_ => pos.PosSend(price), null);
                }
                ui.Post(_ => Application.Exit(), null);
            }) { IsBackground = true }.Start();
            Application.Run();
        }
    }
}

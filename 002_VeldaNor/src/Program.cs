/*
 * Runs a TCP command server that lets clients choose a printer, submit one print job and track it.
 * Each connection's bytes are gathered in a StateObject, split into length-prefixed frames and
 * decoded into Packets, and each decoded frame gets one reply; failures come back as "Error: "
 * text. The printer choice, the current job and its state are static and shared by all
 * connections, so only one job is open at a time. Initiate and finished prints are also reported
 * to a WCF usage service.
 */
using System;
using System.Configuration;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Windows.Forms;
using Newtonsoft.Json;
using VeldaNor.UserInformationService;

namespace VeldaNor
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Server.Start(int.Parse(ConfigurationManager.AppSettings["port"]));
            // Application.Run keeps the process alive with a message loop while sockets are served
            // on callback threads.
            Application.Run();
        }
    }

    static class Server
    {
        /// <summary>
        /// Starts as the machine's default printer.
        /// </summary>
        static string printerName = new PrinterSettings().PrinterName;
        static Packet job;
        static string jobState = "None";
        /// <summary>
        /// "*" picks the usage service endpoint from the application's configuration.
        /// </summary>
        static ChannelFactory<Iusageservice> usage = new ChannelFactory<Iusageservice>("*");

        public static void Start(int port)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Any, port));
            listener.Listen(100);
            listener.BeginAccept(AcceptCallback, listener);
        }

        static void AcceptCallback(IAsyncResult ar)
        {
            Socket listener = (Socket)ar.AsyncState;
            StateObject state = new StateObject();
            state.workSocket = listener.EndAccept(ar);
            // Accepting again before receiving lets other clients connect while this one is
            // served.
            listener.BeginAccept(AcceptCallback, listener);
            state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, ReadCallback, state);
        }

        static void ReadCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            int read = state.workSocket.EndReceive(ar);
            // Zero bytes means the peer closed the connection, so no further receive is posted.
            if (read == 0) { state.workSocket.Close(); return; }
            state.appendBytes(read);
            // The first four bytes of a frame hold its full length, prefix included. getDataBytes
            // returns null until that many bytes have arrived; the loop then waits for more. Two
            // frames in one read get two replies.
            while (state.allBytes.Length >= 4)
            {
                state.packetSize = BitConverter.ToInt32(state.allBytes, 0);
                byte[] frame = state.getDataBytes(state.packetSize);
                if (frame == null) break;
                Packet reply = new Packet { sender = Environment.MachineName, dataType = DataType.RawText };
                try
                {
                    Packet request = new Packet(frame);
                    reply.cmdCommand = request.cmdCommand;
                    reply.data = Handle(request);
                }
                catch (Exception ex)
                {
                    // Any failure, such as a bad frame or an unknown printer, becomes the reply
                    // text so the connection stays usable.
                    reply.data = "Error: " + ex.Message;
                }
                state.workSocket.Send(reply.ToByte());
            }
            state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, ReadCallback, state);
        }

        static string Handle(Packet p)
        {
            switch (p.cmdCommand)
            {
                case Command.Initiate:
                    // Records who connected, then answers with the printer now in use.
                    usage.CreateChannel().saveAppUserInfo(Json(new { p.sender, machine = Environment.MachineName, user = Environment.UserName }));
                    return printerName;
                case Command.PrintersList:
                    return JsonConvert.SerializeObject(PrinterSettings.InstalledPrinters);
                case Command.GetPrinterInfo:
                    // Empty data asks about the current printer.
                    PrinterSettings s = Find(string.IsNullOrEmpty(p.data) ? printerName : p.data);
                    return JsonConvert.SerializeObject(new { s.PrinterName, s.IsDefaultPrinter, s.IsValid, s.CanDuplex, PaperSizes = s.PaperSizes.Cast<PaperSize>().Select(z => z.PaperName) });
                case Command.SetPrinter:
                    return printerName = Find(p.data).PrinterName;
                case Command.BeginPrint:
                    // A later BeginPrint replaces the stored job, whether or not it was printed.
                    job = p;
                    return jobState = "Begun";
                case Command.EndPrint:
                    Open();
                    // The state is set to "Failed" first, so if printing throws, the error goes
                    // back to the client and TrackPrint reports "Failed".
                    jobState = "Failed";
                    Printing.Print(job, printerName);
                    jobState = "Printed";
                    // The usage record is sent only after the state is "Printed". If that call
                    // throws, the client gets an error while the job stays printed.
                    usage.CreateChannel().saveUsageInfo(Json(new { job.sender, printer = printerName, job.dataType, state = jobState }));
                    return jobState;
                case Command.CancelPrint:
                    Open();
                    return jobState = "Cancelled";
                case Command.TrackPrint:
                    return jobState;
            }
            throw new ArgumentException("Unknown command.");
        }

        static PrinterSettings Find(string name)
        {
            // The name must match an installed printer exactly. Otherwise the reply reads, for
            // example, "Error: Unknown printer nope.".
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(name)) throw new ArgumentException("Unknown printer " + name + ".");
            return new PrinterSettings { PrinterName = name };
        }

        static void Open()
        {
            // Only a "Begun" job can be ended or cancelled. After "Printed" or "Cancelled", both
            // commands fail until the next BeginPrint.
            if (jobState != "Begun") throw new InvalidOperationException("No open print job.");
        }

        static JSONData Json(object record)
        {
            // The anonymous object's property names become the JSON keys.
            return new JSONData { json = JsonConvert.SerializeObject(record) };
        }
    }
}

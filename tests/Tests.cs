/*
 * xUnit tests that start the server in-process on port 5151 and talk to it over TCP. A usage
 * service process appends each record to a temp file that the tests read back. Other tests check
 * Packet framing, StateObject reassembly, MessageLoopWorker and a separate Uninstall program. The
 * print tests expect a single printer named "PDF", set as default, that writes its output into
 * ~/PDF, and they use lpstat and pdftotext.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VeldaNor.Tests
{
    public class Tests
    {
        static string here = AppDomain.CurrentDomain.BaseDirectory + "/", pdfs = Environment.GetEnvironmentVariable("HOME") + "/PDF";
        static string records = Path.GetTempFileName();
        static Process usage = Run("mono", here + "UsageService.exe " + records);
        static Tests()
        {
            // Waits for the service's first output line so no test calls it before its host is
            // open.
            usage.StandardOutput.ReadLine();
            // Server is static, so one listener serves every test connection.
            Server.Start(5151);
            AppDomain.CurrentDomain.DomainUnload += (s, e) => usage.Kill();
        }
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own connection. The timeout
        /// makes a missing reply fail the test instead of hanging it.
        /// </summary>
        TcpClient client = new TcpClient("localhost", 5151) { ReceiveTimeout = 20000 };

        static Process Run(string file, string args) => Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });

        /// <summary>
        /// Runs with a data folder under the data root and with none, and expects no folders to be
        /// left under root either way.
        /// </summary>
        [Theory, InlineData("/GNG Print Server"), InlineData("")]
        public void UninstallRemovesDataAndItsOwnFolder(string data)
        {
            // GetTempFileName creates a file, so the "d" suffix gives an unused folder name.
            string root = Path.GetTempFileName() + "d", app = root + "/app/";
            Directory.CreateDirectory(root + data);
            Directory.CreateDirectory(app);
            File.Copy(here + "Uninstall.exe", app + "Uninstall.exe");
            // Points the program's per-user data location at root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            Process uninstall = Run("mono", app + "Uninstall.exe");
            // Polls for up to 30 seconds (300 × 100 ms) for the folders to disappear.
            for (int i = 0; i < 300 && Directory.GetDirectories(root).Any(); i++) Thread.Sleep(100);
            uninstall.Kill();
            Assert.Empty(Directory.GetDirectories(root));
        }

        [Fact]
        public void PacketRoundTripsAndChecksLengths()
        {
            byte[] bytes = new Packet { cmdCommand = Command.SetPrinter, dataType = DataType.RawHtml, sender = "ab", data = "xyz" }.ToByte();
            Assert.Equal(bytes, new Packet(bytes).ToByte());
            // 25 is the whole frame length, counting the header and the five characters of "ab"
            // and "xyz".
            Assert.Equal(25, BitConverter.ToInt32(bytes, 0));
            Packet packet = new Packet(PdfFrame(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, packet.fileBytes);
            Assert.Null(packet.data);
            // Raising the values at offsets 16 and then 12 above what the frame holds must make
            // decoding throw.
            bytes[16] = 4;
            Assert.Throws<ArgumentOutOfRangeException>(() => new Packet(bytes));
            bytes[12] = 6;
            Assert.Throws<ArgumentOutOfRangeException>(() => new Packet(bytes));
        }

        static byte[] PdfFrame(byte[] pdf)
        {
            // An 'x' string of the same length sizes the frame, and the PDF bytes then overwrite
            // its tail, so the frame's lengths match without text encoding.
            byte[] frame = new Packet { cmdCommand = Command.BeginPrint, dataType = DataType.Pdf, data = new string('x', pdf.Length) }.ToByte();
            pdf.CopyTo(frame, frame.Length - pdf.Length);
            return frame;
        }

        [Fact]
        public void StateObjectJoinsAFrameReceivedInPieces()
        {
            byte[] frame = new Packet { sender = "ab" }.ToByte();
            StateObject state = new StateObject();
            frame.CopyTo(state.buffer, 0);
            // Only 5 bytes have arrived, so no frame is returned; the rest is appended at offset
            // 5.
            state.appendBytes(5);
            Assert.Null(state.getDataBytes(frame.Length));
            state.appendBytes(frame.Length - 5, 5);
            Assert.Equal(frame, state.getDataBytes(frame.Length));
        }

        [Fact]
        public void MessageLoopWorkerReturnsToACallerWithoutContext()
        {
            // Task.Run calls from a thread with no synchronization context, and the call must
            // finish within 10 seconds.
            Task<object> run = Task.Run(() => MessageLoopWorker.Run(args => Task.FromResult(args[0]), "done"));
            Assert.True(run.Wait(10000));
            Assert.Equal("done", run.Result);
        }

        string Ask(Command command, string data = null)
        {
            return Send(new Packet { cmdCommand = command, dataType = DataType.RawText, sender = "tester", data = data }.ToByte());
        }

        string Send(byte[] frame)
        {
            client.GetStream().Write(frame, 0, frame.Length);
            return Read();
        }

        string Read()
        {
            BinaryReader reader = new BinaryReader(client.GetStream());
            int length = reader.ReadInt32();
            // Packet decodes whole frames, so the length prefix already read is put back in front.
            return new Packet(BitConverter.GetBytes(length).Concat(reader.ReadBytes(length - 4)).ToArray()).data;
        }

        string EndPrint()
        {
            int before = Directory.Exists(pdfs) ? Directory.GetFiles(pdfs).Length : 0;
            Assert.Equal("Printed", Ask(Command.EndPrint));
            Assert.Equal("Printed", Ask(Command.TrackPrint));
            // Waits until the print queue is empty, then expects exactly one new output file and
            // returns the newest.
            do Thread.Sleep(500); while (Run("lpstat", "-o").StandardOutput.ReadToEnd() != "");
            FileInfo[] files = new DirectoryInfo(pdfs).GetFiles();
            Assert.Equal(before + 1, files.Length);
            return files.OrderBy(f => f.LastWriteTime).Last().FullName;
        }

        [Fact]
        public void TextAndPdfJobsArePrintedAndReported()
        {
            Assert.Equal("PDF", Ask(Command.Initiate));
            string[] lines = Enumerable.Range(0, 120).Select(i => "line" + i).ToArray();
            Assert.Equal("Begun", Ask(Command.BeginPrint, string.Join("\n", lines)));
            string pdf = EndPrint();
            // pdftotext output split on whitespace must give back all 120 lines in order, so page
            // breaks lose and repeat nothing.
            Assert.Equal(lines, Run("pdftotext", pdf + " -").StandardOutput.ReadToEnd().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            // Two records mention the sender: the one from Initiate and the one from the finished
            // print.
            Assert.Equal(2, File.ReadAllLines(records).Count(l => l.Contains("tester")));
            // The printed PDF is sent back as a PDF job, which is then printed again.
            Assert.Equal("Begun", Send(PdfFrame(File.ReadAllBytes(pdf))));
            EndPrint();
        }

        [Fact]
        public void PrintersAreListedDescribedAndChosen()
        {
            Assert.Equal("[\"PDF\"]", Ask(Command.PrintersList));
            Assert.Contains("\"PDF\",\"IsDefaultPrinter\":true", Ask(Command.GetPrinterInfo, ""));
            Assert.Equal("PDF", Ask(Command.SetPrinter, "PDF"));
            Assert.Equal("Error: Unknown printer nope.", Ask(Command.SetPrinter, "nope"));
        }

        [Fact]
        public void CancelPrintDropsOnlyAnOpenJob()
        {
            Ask(Command.BeginPrint, "text");
            Assert.Equal("Cancelled", Ask(Command.CancelPrint));
            Assert.Equal("Cancelled", Ask(Command.TrackPrint));
            // The job is no longer "Begun", so cancelling or ending it again fails.
            Assert.Equal("Error: No open print job.", Ask(Command.CancelPrint));
            Assert.Equal("Error: No open print job.", Ask(Command.EndPrint));
        }

        [Fact]
        public void TwoFramesInOneWriteGetTwoAnswers()
        {
            byte[] frame = new Packet { cmdCommand = Command.TrackPrint }.ToByte();
            // Both frames go out in one write. Send reads the first reply and Read the second, and
            // they must match.
            Assert.Equal(Send(frame.Concat(frame).ToArray()), Read());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using evrelia.Logic.Intercom2N;
using Stubs.Intercom;
using Stubs.LogicHost;
using Xunit;

namespace Intercom2N.Tests
{
    // Ein Node im Host-Stand-in, verbunden mit dem Intercom-Stand-in auf einem freien Loopback-Port
    public sealed class Aufbau : IDisposable
    {
        public readonly int Port = Freier_Port();
        public readonly string PersistenzDatei = Path.GetTempFileName();
        private readonly StringWriter _protokoll = new StringWriter();
        public Geraet Geraet;
        public readonly Host Host;

        public Aufbau(DateTime? ersterStart = null)
        {
            // Written before the Host is built, so the file already holds this start time, in
            // round-trip "o" format, when the Host gets the path.
            if (ersterStart.HasValue) File.WriteAllText(PersistenzDatei, "ErsterStart=" + ersterStart.Value.ToString("o"));
            Geraet_Starten();
            Host = new Host(PersistenzDatei);
            Anwenden("IPAdresse=127.0.0.1", "Port=" + Port);
        }

        public Node Node => Host.Node;

        // Die Anfragen, die das Gerät bedient hat, und seine Display-Zeilen
        public string[] Anfragen => _protokoll.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);

        public void Geraet_Starten()
        {
            Geraet = new Geraet(Port, TextWriter.Synchronized(_protokoll));
        }

        public void Anwenden(params string[] zeilen)
        {
            // Each line must be accepted: Eingabe_Anwenden gives null on success, and anything
            // else fails the test at that line.
            foreach (string zeile in zeilen) Assert.Null(Host.Eingabe_Anwenden(zeile));
        }

        public void Schritt()
        {
            Host.Planer.Ausstehende_Ausfuehren();
        }

        // Ereignisse am Gerät eintippen und mit dem nächsten Pull abholen
        public void Event(params string[] zeilen)
        {
            foreach (string zeile in zeilen) Geraet.Zeile_Verarbeiten(zeile);
            Schritt();
        }

        public static int Freier_Port()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Geraet.Stoppen();
            File.Delete(PersistenzDatei);
        }
    }
}

// Stand-in für die IP-Türsprechstelle (ein Gerät, das hier nicht zu haben ist): ihre HTTP-API, soweit src/Node.cs sie aufruft.
// Start: dotnet run --project stubs/Intercom -- PORT ; jede Zeile "EventName {Parameter als JSON}" auf der Standardeingabe
// wird als Ereignis in jede Subscription protokolliert, die es abonniert hat.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Stubs.Intercom
{
    public class Geraet
    {
        // Alle Ereignisse, die Node.Event_Filter anfragen kann
        private static readonly string[] Ereignisse =
        {
            "DeviceState", "KeyPressed", "SwitchStateChanged", "CallStateChanged", "CodeEntered", "CardEntered",
            "UserAuthenticated", "UserRejected", "MobKeyEntered", "FingerEntered", "MotionDetected", "TamperSwitchActivated",
            "DoorStateChanged", "DoorOpenTooLong", "UnauthorizedDoorOpen", "InputChanged", "OutputChanged"
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _protokoll;
        private readonly Dictionary<int, Subscription> _subscriptions = new Dictionary<int, Subscription>();
        private int _naechsteSubscriptionId = 1;
        private int _naechsteEventId = 1;

        private class Subscription
        {
            public HashSet<string> Filter;
            public List<string> Events = new List<string>();
        }

        public Geraet(int port, TextWriter protokoll)
        {
            _protokoll = protokoll;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Schleife) { IsBackground = true }.Start();
        }

        public void Stoppen()
        {
            _listener.Close();
        }

        #region Ereignisse

        // Eine getippte Zeile "EventName {Parameter als JSON}" als Ereignis protokollieren
        public void Zeile_Verarbeiten(string zeile)
        {
            string[] teile = zeile.Trim().Split(' ', 2);
            if (teile[0].Length == 0) return;
            Event_Melden(teile[0], teile.Length > 1 ? teile[1].Trim() : "{}");
        }

        private void Event_Melden(string name, string parameter)
        {
            lock (_subscriptions)
            {
                string eventJson = $"{{ \"id\" : {_naechsteEventId++}, \"utcTime\" : {DateTimeOffset.UtcNow.ToUnixTimeSeconds()}, \"event\" : \"{name}\", \"params\" : {parameter} }}";
                foreach (Subscription subscription in _subscriptions.Values.Where(s => s.Filter.Contains(name)))
                    subscription.Events.Add(eventJson);
            }
        }

        #endregion

        #region HTTP-API

        private void Schleife()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext anfrage;
                try { anfrage = _listener.GetContext(); }
                catch { break; }

                _protokoll.WriteLine(anfrage.Request.RawUrl);
                byte[] antwort = Encoding.UTF8.GetBytes(Beantworten(anfrage.Request.Url.AbsolutePath, anfrage.Request.QueryString));
                anfrage.Response.ContentType = "application/json";
                anfrage.Response.OutputStream.Write(antwort, 0, antwort.Length);
                anfrage.Response.Close();
            }
        }

        private string Beantworten(string pfad, NameValueCollection query)
        {
            string zustand = query["action"] == "on" ? "true" : "false";
            switch (pfad)
            {
                case "/api/system/info":
                    return Erfolg("{ \"variant\" : \"Intercom-Stand-in\" }");
                case "/api/log/caps":
                    return Erfolg("{ \"events\" : " + JsonSerializer.Serialize(Ereignisse) + " }");
                case "/api/log/subscribe":
                    lock (_subscriptions)
                    {
                        int id = _naechsteSubscriptionId++;
                        _subscriptions[id] = new Subscription { Filter = new HashSet<string>((query["filter"] ?? "").Split(',')) };
                        return Erfolg("{ \"id\" : " + id + " }");
                    }
                case "/api/log/pull":
                    lock (_subscriptions)
                    {
                        Subscription subscription;
                        if (!int.TryParse(query["id"], out int pullId) || !_subscriptions.TryGetValue(pullId, out subscription))
                            return "{ \"success\" : false }";
                        string events = string.Join(", ", subscription.Events);
                        subscription.Events.Clear();
                        return Erfolg("{ \"events\" : [ " + events + " ] }");
                    }
                case "/api/switch/ctrl":
                    Event_Melden("SwitchStateChanged", $"{{ \"switch\" : {JsonSerializer.Serialize(query["switch"])}, \"state\" : {zustand} }}");
                    return Erfolg("{ }");
                case "/api/io/ctrl":
                    Event_Melden("OutputChanged", $"{{ \"port\" : {JsonSerializer.Serialize(query["port"])}, \"state\" : {zustand} }}");
                    return Erfolg("{ }");
                case "/api/display/text":
                    _protokoll.WriteLine("Display: " + query["text"]);
                    return Erfolg("{ }");
                default:
                    return "{ \"success\" : false }";
            }
        }

        private static string Erfolg(string ergebnis)
        {
            return "{ \"success\" : true, \"result\" : " + ergebnis + " }";
        }

        #endregion

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Geraet geraet = new Geraet(port, Console.Out);
            Console.WriteLine($"Intercom-Stand-in hört auf http://127.0.0.1:{port}/ ; Ereignisse eintippen: EventName {{Parameter als JSON}}");
            string zeile;
            while ((zeile = Console.ReadLine()) != null)
                geraet.Zeile_Verarbeiten(zeile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

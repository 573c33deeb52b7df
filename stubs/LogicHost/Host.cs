// Stand-in für die Logik-Engine (das Host-Programm, das hier nicht zu haben ist): lädt den Node, setzt seine
// Parameter und Eingänge wie die Engine und führt Execute und die geplanten Aktionen auf einem Thread aus.
// Start: dotnet run --project stubs/LogicHost -- [--lang de|en] Name=Wert ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using evrelia.Logic.Intercom2N;
using LogicModule.ObjectModel;

namespace Stubs.LogicHost
{
    public class Host
    {
        public readonly Planer Planer = new Planer();
        public readonly Node Node;
        private readonly Dictionary<string, string> _letzteAusgaben = new Dictionary<string, string>();

        public Host(string persistenzDatei)
        {
            Node = new Node(new Kontext(new TypDienst(), new Persistenz(persistenzDatei), Planer));
        }

        #region Eingaben

        // Setzt einen Parameter oder Eingang wie die Engine: Wert setzen (löst ValueSet aus), WasSet, Execute, WasSet zurück.
        // Gibt eine Meldung zurück, wenn die Zeile nicht angewendet werden kann, sonst null.
        public string Eingabe_Anwenden(string zeile)
        {
            int gleich = zeile.IndexOf('=');
            if (gleich <= 0) return "Erwartet Name=Wert: " + zeile;
            string name = zeile.Substring(0, gleich).Trim();
            PropertyInfo eigenschaft = typeof(Node).GetProperty(name);
            object port = eigenschaft != null && (eigenschaft.IsDefined(typeof(ParameterAttribute)) || eigenschaft.IsDefined(typeof(InputAttribute)))
                ? eigenschaft.GetValue(Node) : null;
            if (port == null) return name + " ist gerade kein Parameter oder Eingang des Nodes";

            PropertyInfo wertEigenschaft = port.GetType().GetProperty("Value");
            PropertyInfo wasSet = port.GetType().GetProperty("WasSet");
            object wert;
            try { wert = Convert.ChangeType(zeile.Substring(gleich + 1), wertEigenschaft.PropertyType, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return "Ungültiger Wert für " + name + ": " + ex.Message;
            }
            wertEigenschaft.SetValue(port, wert);
            wasSet.SetValue(port, true);
            try { Node.Execute(); }
            finally { wasSet.SetValue(port, false); }
            return null;
        }

        #endregion

        #region Ausgaben

        private static IEnumerable<PropertyInfo> Ports(Type attribut)
        {
            return typeof(Node).GetProperties().Where(p => p.IsDefined(attribut));
        }

        private string Wert_Lesen(PropertyInfo eigenschaft)
        {
            object port = eigenschaft.GetValue(Node);
            return port == null ? null : Convert.ToString(port.GetType().GetProperty("Value").GetValue(port), CultureInfo.InvariantCulture);
        }

        // Gibt jede Ausgabe aus, deren Wert sich seit dem letzten Aufruf geändert hat
        private void Ausgaben_Melden()
        {
            foreach (PropertyInfo ausgang in Ports(typeof(OutputAttribute)))
            {
                string wert = Wert_Lesen(ausgang);
                _letzteAusgaben.TryGetValue(ausgang.Name, out string vorher);
                if (wert != null && wert != vorher) Console.WriteLine(ausgang.Name + " = " + wert);
                _letzteAusgaben[ausgang.Name] = wert;
            }
        }

        #endregion

        public static void Main(string[] args)
        {
            string sprache = "de";
            List<string> eingaben = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--lang" && i + 1 < args.Length) sprache = args[++i];
                else eingaben.Add(args[i]);
            }

            Host host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "LogicHost.persistenz"));
            foreach (PropertyInfo parameter in Ports(typeof(ParameterAttribute)))
                Console.WriteLine(host.Node.Localize(sprache, parameter.Name) + " (" + parameter.Name + "): " + host.Wert_Lesen(parameter));
            host.Ausgaben_Melden();

            // Argumente und Zeilen der Standardeingabe laufen als Aktionen auf dem einen Thread des Hosts
            Action<string> anwenden = zeile => host.Planer.InvokeIn(TimeSpan.Zero, delegate
            {
                string meldung = host.Eingabe_Anwenden(zeile);
                if (meldung != null) Console.WriteLine(meldung);
            });
            eingaben.ForEach(anwenden);
            new Thread(() =>
            {
                string zeile;
                while ((zeile = Console.ReadLine()) != null)
                    if (zeile.Trim().Length > 0) anwenden(zeile.Trim());
            }) { IsBackground = true }.Start();

            while (true)
            {
                host.Planer.Naechste_Abwarten()();
                host.Ausgaben_Melden();
            }
        }
    }
}

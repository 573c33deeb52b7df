// Stand-in für die Logik-Engine (das Host-Programm, das hier nicht zu haben ist): Kontext und Dienste,
// die sie einem Node übergibt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace Stubs.LogicHost
{
    public class Kontext : INodeContext
    {
        private readonly object[] _dienste;

        public Kontext(params object[] dienste)
        {
            _dienste = dienste;
        }

        public T GetService<T>()
        {
            return _dienste.OfType<T>().First();
        }
    }

    public class TypDienst : ITypeService
    {
        public StringValueObject CreateString(string typeName, string name, string defaultValue)
        {
            return new StringValueObject(defaultValue);
        }

        public IntValueObject CreateInt(string typeName, string name, int defaultValue)
        {
            return new IntValueObject(defaultValue);
        }

        public BoolValueObject CreateBool(string typeName, string name, bool defaultValue)
        {
            return new BoolValueObject(defaultValue);
        }
    }

    // Hält die Werte in einer Datei, Zeile für Zeile "Schluessel=Wert", damit ein Neustart sie behält
    public class Persistenz : IPersistenceService
    {
        private readonly string _datei;
        private readonly Dictionary<string, string> _werte = new Dictionary<string, string>();

        public Persistenz(string datei)
        {
            _datei = datei;
            if (!File.Exists(datei)) return;
            foreach (string zeile in File.ReadAllLines(datei))
            {
                int gleich = zeile.IndexOf('=');
                if (gleich > 0) _werte[zeile.Substring(0, gleich)] = zeile.Substring(gleich + 1);
            }
        }

        public string GetValue(LogicNodeBase node, string key)
        {
            return _werte.TryGetValue(key, out string wert) ? wert : null;
        }

        public void SetValue(LogicNodeBase node, string key, string value)
        {
            _werte[key] = value;
            File.WriteAllLines(_datei, _werte.Select(w => w.Key + "=" + w.Value));
        }
    }

    // Sammelt die Aktionen mit ihrer Fälligkeit; ausgeführt werden sie von dem einen Thread des Hosts
    public class Planer : ISchedulerService
    {
        private readonly List<KeyValuePair<DateTime, Action>> _aufgaben = new List<KeyValuePair<DateTime, Action>>();

        public void InvokeIn(TimeSpan delay, Action action)
        {
            lock (_aufgaben)
            {
                _aufgaben.Add(new KeyValuePair<DateTime, Action>(DateTime.Now + delay, action));
                Monitor.PulseAll(_aufgaben);
            }
        }

        // Wartet, bis die nächste Aktion fällig ist, und nimmt sie aus der Liste
        public Action Naechste_Abwarten()
        {
            lock (_aufgaben)
            {
                while (true)
                {
                    if (_aufgaben.Count == 0)
                    {
                        Monitor.Wait(_aufgaben);
                        continue;
                    }
                    KeyValuePair<DateTime, Action> naechste = _aufgaben.OrderBy(a => a.Key).First();
                    TimeSpan rest = naechste.Key - DateTime.Now;
                    if (rest <= TimeSpan.Zero)
                    {
                        _aufgaben.Remove(naechste);
                        return naechste.Value;
                    }
                    Monitor.Wait(_aufgaben, rest);
                }
            }
        }

        // Führt alle jetzt ausstehenden Aktionen sofort aus, ohne ihre Zeit abzuwarten (für Tests);
        // was sie selbst neu planen, bleibt für den nächsten Aufruf
        public void Ausstehende_Ausfuehren()
        {
            List<KeyValuePair<DateTime, Action>> jetzt;
            lock (_aufgaben)
            {
                jetzt = _aufgaben.OrderBy(a => a.Key).ToList();
                _aufgaben.Clear();
            }
            foreach (KeyValuePair<DateTime, Action> aufgabe in jetzt) aufgabe.Value();
        }
    }
}

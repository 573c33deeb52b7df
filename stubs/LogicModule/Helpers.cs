// Stand-in für das SDK der Logik-Engine, die den Node lädt: nur die Teile, die src/Node.cs verwendet.
using System;
using LogicModule.ObjectModel;

namespace LogicModule.Nodes.Helpers
{
    /// <summary>Speichert Werte eines Nodes über einen Neustart hinaus.</summary>
    public interface IPersistenceService
    {
        string GetValue(LogicNodeBase node, string key);
        void SetValue(LogicNodeBase node, string key, string value);
    }

    /// <summary>Führt eine Aktion nach einer Verzögerung aus.</summary>
    public interface ISchedulerService
    {
        void InvokeIn(TimeSpan delay, Action action);
    }
}

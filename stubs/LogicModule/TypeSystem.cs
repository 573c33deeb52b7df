// Stand-in für das SDK der Logik-Engine, die den Node lädt: nur die Teile, die src/Node.cs verwendet.
using System;

namespace LogicModule.ObjectModel.TypeSystem
{
    /// <summary>Erzeugt die Wertobjekte der Ports eines Nodes.</summary>
    public interface ITypeService
    {
        StringValueObject CreateString(string typeName, string name, string defaultValue);
        IntValueObject CreateInt(string typeName, string name, int defaultValue);
        BoolValueObject CreateBool(string typeName, string name, bool defaultValue);
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(object newValue)
        {
            NewValue = newValue;
        }

        /// <summary>Der soeben gesetzte Wert.</summary>
        public object NewValue { get; }
    }

    /// <summary>Wert eines Ports: jedes Setzen von Value löst ValueSet aus.</summary>
    public abstract class WertObjekt<T>
    {
        private T _wert;

        protected WertObjekt(T standardwert)
        {
            _wert = standardwert;
            HasValue = true;
        }

        public T Value
        {
            get { return _wert; }
            set
            {
                _wert = value;
                HasValue = true;
                ValueSet?.Invoke(this, new ValueChangedEventArgs(value));
            }
        }

        public bool HasValue { get; private set; }

        /// <summary>Von der Engine gesetzt, solange Execute nach dem Setzen dieses Ports läuft.</summary>
        public bool WasSet { get; set; }

        public event EventHandler<ValueChangedEventArgs> ValueSet;
    }

    public class StringValueObject : WertObjekt<string>
    {
        public StringValueObject(string standardwert) : base(standardwert)
        {
        }
    }

    public class IntValueObject : WertObjekt<int>
    {
        public IntValueObject(int standardwert) : base(standardwert)
        {
        }
    }

    public class BoolValueObject : WertObjekt<bool>
    {
        public BoolValueObject(bool standardwert) : base(standardwert)
        {
        }
    }
}

// Stand-in für das SDK der Logik-Engine, die den Node lädt: nur die Teile, die src/Node.cs verwendet.
using System;

namespace LogicModule.ObjectModel
{
    /// <summary>Basisklasse eines Logik-Nodes; die Engine erzeugt ihn mit ihrem Kontext.</summary>
    public abstract class LogicNodeBase
    {
        protected LogicNodeBase(INodeContext context)
        {
        }

        /// <summary>Wird von der Engine aufgerufen, nachdem Parameter oder Eingänge gesetzt wurden.</summary>
        public abstract void Execute();

        /// <summary>Beschriftung eines Ports in der gewünschten Sprache.</summary>
        public virtual string Localize(string language, string key)
        {
            return key;
        }
    }

    /// <summary>Kontext, über den die Engine dem Node ihre Dienste übergibt.</summary>
    public interface INodeContext
    {
        T GetService<T>();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsInput { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }
}

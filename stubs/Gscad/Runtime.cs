// Stand-in for the CAD host's API (Gssoft.Gscad.Runtime): plug-in entry points, command attributes,
// runtime classes and overrule registration; only what the plug-ins call.
using System;
using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;

namespace Gssoft.Gscad.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Runtime class of a host type: its .NET type and DXF name.</summary>
    public sealed class RXClass
    {
        internal RXClass(Type t) { Type = t; }
        public Type Type { get; }
        public string Name => Type.Name;
        public string DxfName =>
            Type == typeof(Line) ? "LINE" : Type == typeof(Arc) ? "ARC" : Type == typeof(Polyline) ? "LWPOLYLINE"
            : Type == typeof(BlockReference) ? "INSERT" : Type == typeof(LayerTableRecord) ? "LAYER"
            : Type == typeof(BlockTableRecord) ? "BLOCK_RECORD" : Type.Name.ToUpperInvariant();
    }

    public class RXObject
    {
        private static readonly Dictionary<Type, RXClass> _klasy = new Dictionary<Type, RXClass>();

        public static RXClass GetClass(Type t)
        {
            lock (_klasy)
            {
                if (!_klasy.TryGetValue(t, out RXClass k)) _klasy[t] = k = new RXClass(t);
                return k;
            }
        }
    }
}

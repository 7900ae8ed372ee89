// Stand-in for the CAD host's API (Gssoft.Gscad.ApplicationServices, Gssoft.Gscad.EditorInput):
// the application, its documents and their command events, system variables and the editor's
// selection event. The host program (or a test) drives them through the public members here.
using System;
using System.Collections;
using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;

namespace Gssoft.Gscad.ApplicationServices
{
    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class Document
    {
        public Document(string name) { Name = name; Database = new Database(); Editor = new EditorInput.Editor(this); }

        public string Name { get; }
        public Database Database { get; }
        public EditorInput.Editor Editor { get; }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        /// <summary>Text queued for the host's command processor (SendStringToExecute).</summary>
        public static event Action<Document, string> TextSent;

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            TextSent?.Invoke(this, command);

        /// <summary>Runs one command with its events: CommandWillStart, then CommandEnded, or CommandFailed and the error again.</summary>
        public void RunCommand(string globalName, Action body)
        {
            var a = new CommandEventArgs(globalName);
            CommandWillStart?.Invoke(this, a);
            try { body(); }
            catch { CommandFailed?.Invoke(this, a); throw; }
            CommandEnded?.Invoke(this, a);
        }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _l = new List<Document>();

        public Document MdiActiveDocument { get; private set; }
        public IEnumerator GetEnumerator() => _l.ToArray().GetEnumerator();

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        /// <summary>Opens a drawing: it becomes the active one (DocumentCreated, DocumentActivated).</summary>
        public Document Open(string name)
        {
            var d = new Document(name);
            _l.Add(d);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
            MdiActiveDocument = d;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(d));
            return d;
        }
    }

    /// <summary>The same application under its short name.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    namespace Core
    {
        public static class Application
        {
            private static readonly Dictionary<string, object> _zmienne = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
            public static Version Version { get; set; } = new Version(27, 0);

            public static event EventHandler Idle;

            /// <summary>Raised by the host each time it idles.</summary>
            public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

            public static object GetSystemVariable(string name)
            {
                lock (_zmienne)
                    if (_zmienne.TryGetValue(name, out object v)) return v;
                throw new ArgumentException("eInvalidInput: " + name);
            }

            public static void SetSystemVariable(string name, object value) { lock (_zmienne) _zmienne[name] = value; }
        }
    }
}

namespace Gssoft.Gscad.EditorInput
{
    public class SelectionSet
    {
        internal readonly List<ObjectId> Ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { Ids = new List<ObjectId>(ids); }
        public int Count => Ids.Count;
        public ObjectId[] GetObjectIds() => Ids.ToArray();
    }

    public class SelectionAddedEventArgs : EventArgs
    {
        internal SelectionAddedEventArgs(ObjectId[] ids) { AddedObjects = new SelectionSet(ids); }
        public SelectionSet AddedObjects { get; }
        /// <summary>Drops the added object at this index from the selection; later ones move down.</summary>
        public void Remove(int index) => AddedObjects.Ids.RemoveAt(index);
    }

    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);

    public class Editor
    {
        internal Editor(ApplicationServices.Document d) { Document = d; }
        public ApplicationServices.Document Document { get; }

        public event SelectionAddedEventHandler SelectionAdded;

        /// <summary>The user picks objects: SelectionAdded may drop some; what stays selected is returned.</summary>
        public ObjectId[] SelectObjects(params ObjectId[] ids)
        {
            var a = new SelectionAddedEventArgs(ids);
            SelectionAdded?.Invoke(this, a);
            return a.AddedObjects.GetObjectIds();
        }
    }
}

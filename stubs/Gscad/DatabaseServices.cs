// Stand-in for the CAD host's API (Gssoft.Gscad.DatabaseServices): a plain in-memory drawing
// database (model space, blocks, layers, xdata, transactions) and the entities the plug-ins read.
using System;
using System.Collections;
using System.Collections.Generic;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public struct Handle
    {
        public Handle(long v) { Value = v; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _db;
        private readonly long _n;

        internal ObjectId(Database db, long n) { _db = db; _n = n; }

        public static ObjectId Null => default;
        public bool IsNull => _db == null;
        public Database Database => _db;
        public Handle Handle => new Handle(_n);
        public bool IsErased => _db != null && _db.Obiekt(this) is DBObject o && o.IsErased;
        public RXClass ObjectClass => _db?.Obiekt(this) is DBObject o ? RXObject.GetClass(o.GetType()) : null;

        public bool Equals(ObjectId o) => ReferenceEquals(_db, o._db) && _n == o._n;
        public override bool Equals(object o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => _n.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + _n + ")";
    }

    public class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _l = new List<ObjectId>();
        public int Count => _l.Count;
        public ObjectId this[int i] => _l[i];
        public int Add(ObjectId id) { _l.Add(id); return _l.Count - 1; }
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _l;
        public ResultBuffer(params TypedValue[] values) { _l = new List<TypedValue>(values); }
        public TypedValue[] AsArray() => _l.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(_l);
        IEnumerator IEnumerable.GetEnumerator() => _l.GetEnumerator();
        public void Dispose() { }
    }

    public sealed class ResultBufferEnumerator
    {
        private readonly List<TypedValue> _l;
        private int _i = -1;
        internal ResultBufferEnumerator(List<TypedValue> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public TypedValue Current => _l[_i];
    }

    public class DBObjectCollection : IEnumerable
    {
        private readonly List<DBObject> _l = new List<DBObject>();
        public int Count => _l.Count;
        public DBObject this[int i] => _l[i];
        public int Add(DBObject o) { _l.Add(o); return _l.Count - 1; }
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    /// <summary>The drawing: every object by id, the layer "0" and model space from the start.</summary>
    public class Database
    {
        private readonly Dictionary<ObjectId, DBObject> _obiekty = new Dictionary<ObjectId, DBObject>();
        private readonly Dictionary<string, ObjectId> _warstwy = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private long _nast = 0x10;

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            AddLayer(new LayerTableRecord { Name = "0" });
            CurrentSpaceId = AddBlock(new BlockTableRecord { Name = "*Model_Space", IsLayout = true });
        }

        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager { get; }

        public ObjectId AddLayer(LayerTableRecord l) => _warstwy[l.Name] = Dodaj(l, ObjectId.Null);
        public ObjectId AddBlock(BlockTableRecord b) => Dodaj(b, ObjectId.Null);

        internal ObjectId Dodaj(DBObject o, ObjectId owner)
        {
            var id = new ObjectId(this, _nast++);
            o.Przypisz(id, owner);
            _obiekty[id] = o;
            return id;
        }

        internal DBObject Obiekt(ObjectId id) => _obiekty.TryGetValue(id, out DBObject o) ? o : null;
        internal ObjectId Warstwa(string nazwa) => nazwa != null && _warstwy.TryGetValue(nazwa, out ObjectId id) ? id : ObjectId.Null;
        internal IEnumerable<DBObject> Obiekty => _obiekty.Values;
    }

    public class TransactionManager
    {
        private readonly Database _db;
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() => new Transaction(_db);
        public Transaction StartOpenCloseTransaction() => new OpenCloseTransaction(_db);
    }

    public class Transaction : IDisposable
    {
        private readonly Database _db;
        internal Transaction(Database db) { _db = db; }

        /// <summary>
        /// The open mode is ignored and the live object is returned, so an object opened ForRead
        /// can be changed here, unlike the host API, which throws when an object not opened for
        /// write is modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            DBObject o = id.Database == _db ? _db.Obiekt(id) : null;
            if (o == null) throw new ArgumentException("eNullObjectId / eWrongDatabase: " + id);
            return o;
        }

        /// <summary>
        /// Commit and Dispose do nothing in this stub: changes made to objects from GetObject stay
        /// whether or not the transaction commits, unlike the host API, where disposing without
        /// Commit rolls the changes back.
        /// </summary>
        public void Commit() { }
        public void Dispose() { }
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database db) : base(db) { }
    }

    public abstract class DBObject : RXObject, IDisposable
    {
        public ObjectId ObjectId { get; private set; }
        public ObjectId OwnerId { get; private set; }
        public Database Database => ObjectId.Database;
        public Handle Handle => ObjectId.Handle;
        /// <summary>
        /// There is no setter and no Erase, so IsErased is false for every object in this stub, and
        /// the erased filters in ObjectId, GetBlockReferenceIds and the block enumerator drop
        /// nothing.
        /// </summary>
        public bool IsErased { get; }

        /// <summary>Extended data of every application, each run starting with its 1001 name.</summary>
        public ResultBuffer XData { get; set; }

        internal virtual void Przypisz(ObjectId id, ObjectId owner) { ObjectId = id; OwnerId = owner; }

        public ResultBuffer GetXDataForApplication(string app)
        {
            if (XData == null) return null;
            var wynik = new List<TypedValue>();
            bool nasza = false;
            foreach (TypedValue v in XData.AsArray())
            {
                if (v.TypeCode == 1001) nasza = string.Equals((string)v.Value, app, StringComparison.OrdinalIgnoreCase);
                if (nasza) wynik.Add(v);
            }
            return wynik.Count == 0 ? null : new ResultBuffer(wynik.ToArray());
        }

        public void Dispose() { }

        /// <summary>A copy outside the database (Explode).</summary>
        internal DBObject Kopia()
        {
            var k = (DBObject)MemberwiseClone();
            k.ObjectId = ObjectId.Null;
            k.OwnerId = ObjectId.Null;
            return k;
        }
    }

    public class LayerTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public class BlockTableRecord : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _l = new List<ObjectId>();
        public string Name { get; set; }
        public bool IsLayout { get; set; }

        public ObjectId AppendEntity(Entity e) { var id = Database.Dodaj(e, ObjectId); _l.Add(id); return id; }

        /// <summary>
        /// Both arguments are ignored in this stub; it scans every object in the database for
        /// references to this block.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var c = new ObjectIdCollection();
            foreach (DBObject o in Database.Obiekty)
                if (o is BlockReference br && br.BlockTableRecord == ObjectId && !br.IsErased) c.Add(br.ObjectId);
            return c;
        }

        public IEnumerator GetEnumerator() => _l.FindAll(id => !id.IsErased).GetEnumerator();
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; set; } = new HostApplicationServices();
        public string UserRegistryProductRootKey { get; set; }
    }
}

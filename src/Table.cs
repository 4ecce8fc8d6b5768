/*
 * Mutable base tables and the row type shared by all relations. A Table keeps a set of RTuple rows
 * against a named, typed schema built from a TableDesc, and each Insert, Update or Delete pushes a
 * RelationChange of added and removed rows to its listeners. RTuple holds a name-to-value map read
 * from any object's public properties and fields. Its value equality lets the row set drop
 * duplicates, and its columns can be read as dynamic members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Relational2.Implementation;
using System.Reflection;
using System.Dynamic;

namespace Relational2
{

	/// <summary>
	/// Fluent schema builder; columns are kept in the order they are added.
	/// </summary>
	public class TableDesc
	{
		List<Column> columns = new List<Column>();
		public IEnumerable<Column> Columns { get { return columns; } }
		public TableDesc() { }

		public TableDesc AddColumn<T>(string name)
		{
			columns.Add(new Column(typeof(T), name));
			return this;
		}

		public TableDesc AddColumn(string name, Type type)
		{
			columns.Add(new Column(type, name));
			return this;
		}
	}

	public class Table : Relation
	{
		readonly Dictionary<string, Column> columns;
		readonly HashSet<RTuple> tuples = new HashSet<RTuple>();
		readonly List<RelationChangeListener> listeners = new List<RelationChangeListener>();

		public Table ConstructCompatible()
		{
			var desc = new TableDesc();
			Columns.ToList().ForEach(
				column => desc.AddColumn(column.Name, column.Type)
			);
			return new Table(desc);
		}

		/// <summary>
		/// Columns are keyed by name, so two columns with the same name make ToDictionary throw.
		/// </summary>
		public Table(TableDesc desc) 
			{ columns = desc.Columns.ToDictionary(x => x.Name, x => x); }

		public static Table Constant(object tuple)
		{
			var rTuple = tuple is RTuple ? (RTuple)tuple : new RTuple(tuple);
			var desc = new TableDesc();
			foreach (var x in rTuple.Values) {
				// A member whose value is null gets no column, since its type cannot be read from
				// the value.
				if (x.Value != null) {
					desc.AddColumn(x.Key, x.Value.GetType());
				}
			}
			var table = new Table(desc);
			table.Insert(new RTuple(rTuple.Values.Where(x => x.Value != null)));
			return table;
		}

		/// <summary>
		/// A row fits only when it has exactly as many values as the table has columns, each name
		/// is a column and each value is not null and its runtime type is assignable to that
		/// column's type.
		/// </summary>
		bool CanInsert(IEnumerable<KeyValuePair<string, object>> tupleValues)
		{ 
			if (tupleValues.Count() != columns.Count()) return false;
			foreach (var x in tupleValues) {
				if (!columns.ContainsKey(x.Key)) return false;
				if (x.Value == null || !columns[x.Key].Type.IsAssignableFrom(x.Value.GetType())) return false;
			}
			return true;
		}

		public void Insert(object tuple) 
		{
			var rtuple = tuple is RTuple ? (RTuple)tuple : new RTuple(tuple);
			// Rows that do not fit, or equal a row already held, are dropped without an error or a
			// notification.
			if (CanInsert(rtuple.Values) && tuples.Add(rtuple)) {
				NotifyListeners(RelationChange.AddedChange(new [] { rtuple }));
			}
		}

		/// <summary>
		/// The condition receives each RTuple as object. Matching rows are replaced by copies with
		/// the assignments' members overwritten, and listeners get the copies as added and the
		/// originals as removed.
		/// </summary>
		public void Update(Func<object, bool> condition, object assignments) 
		{
			// ToList fixes the matches before the set is modified, since changing a HashSet while
			// enumerating it would throw.
			var tuplesToMutate = tuples.Where(condition).Cast<RTuple>().ToList();
			var tuplesMutated = tuplesToMutate.Select(x => new RTuple(x, assignments)).ToList();
			// Assignments that would give rows not fitting the schema are dropped, as in Insert.
			if (!tuplesMutated.All(x => CanInsert(x.Values))) return;
			tuplesToMutate.ForEach(x => tuples.Remove(x));
			tuplesMutated.ForEach(x => tuples.Add(x));
			NotifyListeners(new RelationChange(tuplesMutated, tuplesToMutate));
		}

		public void Delete(Func<object, bool> condition) 
		{
			var tuplesToRemove = tuples.Where(condition).Cast<RTuple>().ToList();
			tuplesToRemove.ForEach(x => tuples.Remove(x));
			// Listeners are notified even when nothing matched, with an empty removal.
			NotifyListeners(RelationChange.RemovedChange(tuplesToRemove.ToArray()));
		}

		public IEnumerable<Column> Columns
			{ get { return columns.Values; } }

		public IEnumerable<RTuple> Tuples
			{ get { return tuples; } }

		void NotifyListeners(RelationChange change)
		{
			// Iterates a copy so a listener may unsubscribe during notification without breaking
			// the loop.
			foreach (var listener in listeners.ToList()) {
				listener.OnChange(change);
			}
		}

		public IDisposable Subscribe(RelationChangeListener listener)
		{
			listeners.Add(listener);
			// A new subscriber first receives every current row as added, so it builds its state
			// from the same change stream it keeps following.
			listener.OnChange(new RelationChange(Tuples, Enumerable.Empty<RTuple>()));
			return new AnonymousDisposable(() => listeners.Remove(listener));
		}
	}


	public class RTuple : DynamicObject
	{
		int? cachedHashCode = null;
		Dictionary<string, object> values = new Dictionary<string, object>();
		public RTuple(object obj) 
		{
			foreach (var x in PublicPropertiesAndFields(obj))
			{
				values.Add(x.Item1, x.Item2);
			}
		}

		/// <summary>
		/// Copies the old values and overlays each member of newValues, adding any names the old
		/// tuple lacked.
		/// </summary>
		public RTuple(RTuple old, object newValues)
		{
			values = old.values.ToDictionary(x => x.Key, x => x.Value);
			foreach (var x in PublicPropertiesAndFields(newValues))
			{
				values[x.Item1] = x.Item2;
			}
		}
		
		public RTuple(IEnumerable<KeyValuePair<string, object>> newValues)
		{
			values = newValues.ToDictionary(x => x.Key, x => x.Value);
		}

		public static RTuple MakeSingle(string columnName, object value)
			{ return new RTuple(new [] { new KeyValuePair<string, object>(columnName, value) }); }

		/// <summary>
		/// Lets dynamic code read a column as row.name; an unknown name falls back to
		/// DynamicObject, which fails the binding.
		/// </summary>
		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			if (values.ContainsKey(binder.Name)) {
				result = values[binder.Name];
				return true;
			}
			return base.TryGetMember(binder, out result);
		}

		public object Get(string key) { return values[key]; }
		public IEnumerable<KeyValuePair<string, object>> Values { get { return values.Select(x => new KeyValuePair<string, object>(x.Key, x.Value)); } }

		/// <summary>
		/// Example: values a=1 and b=2 render as "{ a=1, b=2 }".
		/// </summary>
		public override string ToString()
		{
			var result = new System.Text.StringBuilder();
			result.Append("{ ");
			if (values.Count > 0) {
				result.Append(values.First().Key)
					.Append("=")
					.Append(values.First().Value);
				foreach (var x in values.Skip(1)) {
					result.Append(", ").Append(x.Key).Append("=").Append(x.Value);
				}
			}
			result.Append(" }");
			return result.ToString();
		}

		/// <summary>
		/// Two tuples are equal when each key of this tuple exists in the other with a value that
		/// Equals it.
		/// </summary>
		public override bool Equals (object obj)
		{
			if (! (obj is RTuple))
				return false;
			var tuple = (RTuple)obj;
			foreach (var x in values) {
				if (!tuple.values.ContainsKey(x.Key))
					return false;
				if (!x.Value.Equals(tuple.values[x.Key]))
					return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// The values are not changed after construction, so the hash is computed once and
			// cached.
			if (cachedHashCode.HasValue)
				return cachedHashCode.Value;
			cachedHashCode = values
				.OrderBy(x => x.Key)
				.Aggregate(0, (acc, item) => acc ^ item.Key.GetHashCode() ^ item.Value.GetHashCode());
			return cachedHashCode.Value;
		}

		public static bool operator==(RTuple a, RTuple b)
		{
			if (ReferenceEquals(a,b)) {
				return true;
			}
			if ((object)a == null || (object)b == null) { 
				return false;
			}
			return a.Equals(b);
		}

		public static bool operator!=(RTuple a, RTuple b)
			{ return ! (a == b); }
		
		/// <summary>
		/// An RTuple yields its own values; any other object yields its readable public properties
		/// and then its public fields.
		/// </summary>
		static IEnumerable<Tuple<string, object>> PublicPropertiesAndFields(object obj)
		{
			if (obj is RTuple) {
				foreach (var x in ((RTuple)obj).values)
					yield return new Tuple<string, object>(x.Key, x.Value);
				yield break;
			}
			foreach (var prop in obj.GetType().GetProperties()) {
				if (prop.CanRead) {
					yield return new Tuple<string, object>(prop.Name, prop.GetValue(obj, null));
				}
			}
			foreach (var field in obj.GetType().GetFields()) {
				yield return new Tuple<string, object>(field.Name, field.GetValue(obj));
			}
		}
	}
}

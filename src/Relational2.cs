/*
 * Defines value-compared columns, the relation contract with change listeners, and views that wrap
 * a source relation. RenameView and CalculateView keep a reference to their source and compute
 * columns and tuples on demand, so they hold no copy of the rows. Each change the source reports
 * is translated before it reaches the view's own listener. MemoizeTo fills a Table from a
 * relation's current tuples and then applies its changes. Union combines a list of relations
 * pairwise from the left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Relational2.Implementation;

namespace Relational2
{
    /// <summary>
    /// Columns are compared by value: two columns are equal when both Type and Name match, so a
    /// renamed or retyped column counts as a different column.
    /// </summary>
    public class Column
    {
        public readonly Type Type;
        public readonly string Name;

        public Column(Type type, string name)
        {
            Type = type;
            Name = name;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Column))
                return false;
            Column other = (Column)obj;
            return Type == other.Type && Name == other.Name;
        }

        public override int GetHashCode()
        {
            // Equal columns give equal hashes because both parts come from the fields that Equals
            // compares.
            return Type.GetHashCode() ^ Name.GetHashCode();
        }

        public static bool operator ==(Column a, Column b)
        {
            // Two nulls, or the same instance, are equal before the null checks run.
            if (object.ReferenceEquals(a, b))
                return true;

            // Casting to object compares references and avoids calling this operator recursively.
            if ((object)a == null || (object)b == null)
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(Column a, Column b)
        {
            return !(a == b);
        }
    }

    public interface Relation
    {
        IEnumerable<Column> Columns { get; }
        IEnumerable<RTuple> Tuples { get; }
        IDisposable Subscribe(RelationChangeListener listener);
    }

    public static class SubscriptionExtentions
    {
        /// <summary>
        /// Wraps a delegate so callers can subscribe with a lambda instead of implementing the
        /// listener interface.
        /// </summary>
        public static IDisposable Subscribe(this Relation relation, Action<RelationChange> onChange)
        {
            return relation.Subscribe(new AnonymousListener(onChange));
        }
    }

    public interface RelationChangeListener
    {
        void OnChange(RelationChange change);
    }

    namespace Implementation
    {
        /// <summary>
        /// Presents the source with one column name replaced; rows are never stored, and every read
        /// and every change goes through the same renaming.
        /// </summary>
        public class RenameView : Relation
        {
            private Relation source;
            private string renameFrom;
            private string renameTo;
            private List<Column> columns;
            private Func<RTuple, RTuple> mapping;

            public RenameView(Relation source, string renameFrom, string renameTo)
            {
                this.source = source;
                this.renameFrom = renameFrom;
                this.renameTo = renameTo;
                // Keeps column order and type, and only a column whose Name equals renameFrom gets
                // the new name; if none matches, the columns equal the source's.
                this.columns = source.Columns.Select(x => x.Name == renameFrom ? new Column(x.Type, renameTo) : x).ToList();
                // Renames matching value keys; for example, renaming "Id" to "Key" turns
                // ("Id",3),("Name","x") into ("Key",3),("Name","x").
                this.mapping = (tuple) => new RTuple(tuple.Values.Select(x => x.Key == renameFrom ? new KeyValuePair<string, object>(renameTo, x.Value) : x));
            }

            public IDisposable Subscribe(RelationChangeListener listener)
            {
                return source.Subscribe((change) =>
                {
                    // Removed tuples are renamed too, so a listener matching removals against
                    // earlier additions sees the same keys.
                    var mapped = new RelationChange(change.ItemsAdded.Select(mapping), change.ItemsRemoved.Select(mapping));
                    // Changes with nothing added or removed are not forwarded.
                    if (mapped.ItemsAdded.Any() || mapped.ItemsRemoved.Any())
                    {
                        listener.OnChange(mapped);
                    }
                });
            }

            public IEnumerable<Column> Columns
            {
                get { return columns; }
            }

            public IEnumerable<RTuple> Tuples
            {
                get 
                {
                    // Reads the source again on each enumeration, so the view reflects the
                    // source's current rows.
                    foreach (var tuple in source.Tuples)
                    {
                        yield return mapping(tuple);
                    }
                } 
            }
        }

        public static class MemoizeConstructor
        {
            public static IDisposable MemoizeTo(Relation source, Table target)
            {
                // Seeds the target with the source's present tuples; the subscription below may
                // send them again, and the target drops a tuple it already holds.
                foreach (var tuple in source.Tuples) { target.Insert(tuple); }
                return source.Subscribe(change =>
                    {
                        // Removals are applied before additions, so a change that removes a tuple
                        // and adds an equal one leaves it in the target; ToList materializes each
                        // sequence before the target is modified.
                        change.ItemsRemoved.ToList().ForEach(tuple => target.Delete(x => tuple.Equals(x)));
                        change.ItemsAdded.ToList().ForEach(tuple => target.Insert(tuple));
                    });
            }
        }

        /// <summary>
        /// Appends one computed column of type T, named newColumnName, after all source columns.
        /// </summary>
        public class CalculateView<T> : Relation
        {
            private readonly Relation source;
            /// <summary>
            /// The tuple is passed as dynamic, so member access inside calc is bound at run time.
            /// </summary>
            private readonly Func<dynamic, T> calc;
            private readonly Column newColumn;

            public CalculateView(Relation source, string newColumnName, Func<dynamic, T> calc)
            {
                this.source = source;
                this.calc = calc;
                this.newColumn = new Column(typeof(T), newColumnName);
            }

            public IEnumerable<RTuple> Tuples
            {
                get { return Map(source.Tuples); }
            }

            public IDisposable Subscribe(RelationChangeListener listener)
            {
                return source.Subscribe((change) =>
                {
                    // Removed tuples also get the calculated value; unlike RenameView, changes are
                    // forwarded even when empty.
                    var mapped = new RelationChange(Map(change.ItemsAdded), Map(change.ItemsRemoved));
                    listener.OnChange(mapped);
                });
            }

            public IEnumerable<Column> Columns
            {
                get 
                {
                    foreach (var column in source.Columns)
                    {
                        yield return column;
                    }
                    yield return newColumn;
                }
            }

            private IEnumerable<RTuple> Map(IEnumerable<RTuple> tuples)
            {
                foreach (var tuple in tuples)
                {
                    // Copies the values into a new list, so appending the calculated entry leaves
                    // the source tuple's values untouched.
                    var newValues = new List<KeyValuePair<string, object>>(tuple.Values);
                    newValues.Add(new KeyValuePair<string, object>(newColumn.Name, calc(tuple)));
                    yield return new RTuple(newValues);
                }
            }
        }

        /// <summary>
        /// Adapts a delegate to the listener interface; a null delegate makes OnChange do nothing.
        /// </summary>
        internal class AnonymousListener : RelationChangeListener
        {
            private Action<RelationChange> onChange;

            public AnonymousListener(Action<RelationChange> onChange)
            {
                this.onChange = onChange;
            }

            public void OnChange(RelationChange change)
            {
                if (onChange != null)
                    onChange(change);
            }
        }
    }

    public static class RelationComposition
    {
        /// <summary>
        /// Combines from the left: for a, b, c the result is (a.Union(b)).Union(c); a single
        /// relation is returned as is, and an empty array gives null.
        /// </summary>
        public static Relation Union(params Relation[] relations)
        {
            if (relations.Length == 0)
            {
                return null;
            }
            var current = relations[0];
            for (int i = 1; i < relations.Length; i++)
            {
                current = current.Union(relations[i]);
            }
            return current;
        }
    }
}

/*
 * Three views each wrap a source relation and answer both pull queries (Tuples, Columns) and push
 * notifications (Subscribe). The where view passes on only rows that match a predicate, the select
 * view keeps named columns, and the aggregate view folds every source row into a one-row result.
 * Each Subscribe registers a callback on its source, translates each source change and forwards
 * it. The disposable it returns is the one the source returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Relational2.Implementation
{
    /// <summary>
    /// Runs the given action each time Dispose is called; a null action makes Dispose do nothing.
    /// </summary>
    internal class AnonymousDisposable : IDisposable
    {
        private Action onDispose;

        public AnonymousDisposable(Action onDispose)
        {
            this.onDispose = onDispose;
        }

        public void Dispose()
        {
            if (onDispose != null) onDispose();
        }
    }
        
    public class AggregateView<TAccumulate> : Relation
    {
        private Relation source;
        private TAccumulate seed;
        private Func<TAccumulate, dynamic, TAccumulate> accumulate;
        private string columnName;
        /// <summary>
        /// The one-row result, rebuilt in the constructor, on each source change and each time
        /// Tuples is read.
        /// </summary>
        private RTuple value;

        public AggregateView(Relation source, string columnName, TAccumulate seed, Func<TAccumulate, dynamic, TAccumulate> accumulate)
        {
            this.source = source;
            this.columnName = columnName;
            this.seed = seed;
            this.accumulate = accumulate;
            Recalculate();
        }

        /// <summary>
        /// Folds every source tuple through accumulate, starting from seed, and stores the result
        /// as a single-column tuple under columnName; for example, seed 0 with (acc, t) =&gt; acc +
        /// 1 over three rows gives 3.
        /// </summary>
        void Recalculate()
        {
            value = RTuple.MakeSingle(columnName
                , Enumerable.Aggregate<dynamic, TAccumulate>(source.Tuples, seed, accumulate));
        }

        /// <summary>
        /// On any source change the whole fold is recomputed and reported as removing the result
        /// this listener last got and adding the new one, even when the two are equal.
        /// </summary>
        public IDisposable Subscribe(RelationChangeListener listener)
        {
            Recalculate();
            var old = value;
            return source.Subscribe(change =>
            {
                Recalculate();
                var valueChange = new RelationChange(Enumerable.Repeat(value, 1), Enumerable.Repeat(old, 1));
                old = value;
                listener.OnChange(valueChange);
            });
        }

        public IEnumerable<RTuple> Tuples {
            get
            {
                Recalculate();
                yield return value;
            }
        }

        public IEnumerable<Column> Columns
        {
            get
            {
                yield return new Column(typeof(TAccumulate), columnName);
            }
        }
    }

    class WhereView : Relation
    {
        private Relation subject;
        private Func<dynamic, bool> predicate;

        public WhereView(Relation subject, Func<dynamic, bool> predicate)
        {
            this.subject = subject;
            this.predicate = predicate;
        }

        /// <summary>
        /// Removed rows are filtered with the same predicate as added ones, since a removed row was
        /// only in this view if it matched; a change with nothing left is not forwarded.
        /// </summary>
        public IDisposable Subscribe(RelationChangeListener listener)
        {
            return subject.Subscribe(change =>
            {
                var subChanges = new RelationChange
                (
                    change.ItemsAdded.Where(x => predicate(x)),
                    change.ItemsRemoved.Where(x => predicate(x))
                );

                if (subChanges.ItemsAdded.Any() || subChanges.ItemsRemoved.Any())
                {
                    listener.OnChange(subChanges);
                }
            });
        }

        public IEnumerable<Column> Columns
        {
            get
            {
                return subject.Columns;
            }
        }

        /// <summary>
        /// Evaluated lazily on each enumeration, so it reflects the subject's current rows.
        /// </summary>
        public IEnumerable<RTuple> Tuples
        {
            get
            {
                foreach (var item in subject.Tuples)
                {
                    if (predicate(item))
                    {
                        yield return item;
                    }
                }
            }
        }
    }
        
    public class SelectView : Relation
    {
        private Relation source;
        private IEnumerable<string> columnNames;
        private List<Column> columns;
        private Func<RTuple, RTuple> mapping;

        public SelectView(Relation source, params string[] columnNames)
        {
            this.source = source;
            this.columnNames = columnNames;
            // Columns keep the source's order, not the order of columnNames; a name with no
            // matching source column is ignored.
            columns = source.Columns.Where(x => columnNames.Contains(x.Name)).ToList();

            // Each mapped tuple is rebuilt from the pairs whose Key is one of the chosen names;
            // for example, selecting "a" from {a:1, b:2} gives {a:1}.
            mapping = tuple => 
                new RTuple(tuple.Values.Where(x => columnNames.Contains(x.Key)));
        }

        public IDisposable Subscribe(RelationChangeListener listener)
        {
            return source.Subscribe(change =>
            {
                var subChanges = new RelationChange(change.ItemsAdded.Select(mapping),
                    change.ItemsRemoved.Select(mapping));

                if (subChanges.ItemsAdded.Any() || subChanges.ItemsRemoved.Any())
                {
                    listener.OnChange(subChanges);
                }
            });
        }

        public IEnumerable<Column> Columns
        {
            get
            {
                return columns;
            }
        }

        /// <summary>
        /// Rows are mapped one for one with no merging, so two source rows that differ only in
        /// dropped columns both appear.
        /// </summary>
        public IEnumerable<RTuple> Tuples
        {
            get 
            {
                foreach (var item in source.Tuples)
                {
                    yield return mapping(item);
                }
            }
        }
    }
}

/*
 * Natural join of two relations: rows pair up when every column name the two share holds equal
 * values, and with no shared names every pair is kept, giving a cross product. The constructor
 * splits the column names once, and Join reuses that split both for the full Tuples result and for
 * the change deltas pushed to subscribers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Relational2.Implementation
{
	public class JoinView : Relation
	{
		Relation left;
		Relation right;

		public JoinView(Relation left, Relation right)
		{
			this.left = left;
			this.right = right;
			var leftColNames = left.Columns.Select(x => x.Name);
			var rightColNames = right.Columns.Select(x => x.Name);
			commonColumns = leftColNames.Intersect(rightColNames);
			columnsFromLeft = leftColNames.Except(rightColNames);
			columnsFromRight = rightColNames.Except(leftColNames);
			// The result schema is the left relation's columns plus only those right columns whose
			// names the left lacks.
			columns = left.Columns.Union(right.Columns.Where(x => columnsFromRight.Contains(x.Name)));
			noCommonColumns = commonColumns.Count() == 0;
		}

		readonly IEnumerable<string> commonColumns;
		readonly IEnumerable<string> columnsFromLeft;
		readonly IEnumerable<string> columnsFromRight;
		readonly IEnumerable<Column> columns;
		readonly bool noCommonColumns;

		public IEnumerable<Column> Columns 
			{ get { return columns; } }

		public IDisposable Subscribe(RelationChangeListener listener)
		{
			// A change on one side is joined against the other side's current tuples, so only rows
			// touched by the change appear in the forwarded delta.
			var leftDispose = left.Subscribe(change => {
				var leftChange = new RelationChange(
					Join(change.ItemsAdded, right.Tuples),
					Join(change.ItemsRemoved, right.Tuples)
					);
				listener.OnChange(leftChange);
			});
			var rightDispose = right.Subscribe(change => {
				var rightChange = new RelationChange(
					Join(left.Tuples, change.ItemsAdded),
					Join(left.Tuples, change.ItemsRemoved)
					);
				listener.OnChange(rightChange);
			});
			return new AnonymousDisposable(() => {
				leftDispose.Dispose();
				rightDispose.Dispose(); 
			});
		}

		public IEnumerable<RTuple> Tuples
			{ get { return Join(left.Tuples, right.Tuples); } }

		/// <summary>
		/// Example: left {a=1, b=2} and right {b=2, c=3} share b, giving {a=1, c=3, b=2}, while a
		/// right row with b=5 is skipped; shared values are taken from the left row.
		/// </summary>
		IEnumerable<RTuple> Join(IEnumerable<RTuple> left, IEnumerable<RTuple> right)
		{
			foreach (var leftItem in left) {
				foreach (var rightItem in right) { 
					if (!noCommonColumns &&
						!commonColumns.All(x => leftItem.Get(x).Equals(rightItem.Get(x)))
					) {
						continue;
					}
					var tupleValues = new List<KeyValuePair<string, object>>();
					foreach (var x in columnsFromLeft)
						tupleValues.Add(new KeyValuePair<string, object>(x, leftItem.Get(x)));
					foreach (var x in columnsFromRight)
						tupleValues.Add(new KeyValuePair<string, object>(x, rightItem.Get(x)));
					foreach (var x in commonColumns)
						tupleValues.Add(new KeyValuePair<string, object>(x, leftItem.Get(x)));
					yield return new RTuple(tupleValues);
				}
			}
		}
	}
}

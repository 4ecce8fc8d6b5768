/*
 * Combines two relations: Tuples is the LINQ set union, which drops rows equal under RTuple
 * equality, and subscribers get both sides' changes forwarded unchanged. The schema is taken from
 * the left relation alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Relational2.Implementation {
	public class UnionView : Relation
	{
		Relation left;
		Relation right;

		public UnionView (Relation left, Relation right)
		{
			this.left = left;
			this.right = right;
		}

		public IDisposable Subscribe(RelationChangeListener listener)
		{
			var leftDispose = left.Subscribe(change => { listener.OnChange(change); });
			var rightDispose = right.Subscribe(change => { listener.OnChange(change); });
			return new AnonymousDisposable(() => { 
				leftDispose.Dispose();
				rightDispose.Dispose();
			});
		}

		public IEnumerable<RTuple> Tuples
			{ get { return left.Tuples.Union(right.Tuples); } }

		public IEnumerable<Column> Columns
			{ get { return left.Columns; } }
	}
}

/*
 * Extension methods that let views be chained fluently on any relation. Each builder wraps its
 * source in a new view object instead of copying rows, and FirstCell reads a single value out of a
 * result.
 */
using System;
using System.Linq;
using Relational2.Implementation;

namespace Relational2 {
	public static class LinqExtensions
	{
		/// <summary>
		/// Reads the first column of the first tuple, returning default(T) when the relation has no
		/// tuples or no columns; a non-null value of another type makes the unboxing cast throw.
		/// </summary>
		public static T FirstCellOrDefault<T>(this Relation relation)
		{
			if (!relation.Tuples.Any() || !relation.Columns.Any()) {
				return default(T);
			}
			return (T)relation.Tuples.First().Get(relation.Columns.First().Name);
		}

		public static object FirstCell(this Relation relation)
		{
			if (!relation.Tuples.Any() || !relation.Columns.Any()) {
				return null;
			}
			return relation.Tuples.First().Get(relation.Columns.First().Name);
		}

		/// <summary>
		/// Joins, adds the computed column, then projects to that column alone, so the result holds
		/// only columnName.
		/// </summary>
		public static Relation Combine<T>(
			this Relation left,
			Relation right,
			string columnName,
			Func<object, T> calc
		) => left.Join(right).Calculate(columnName, calc).Select(columnName);

		public static Relation Where(
			this Relation relation,
			Func<object,bool> predicate
		) => new WhereView(relation, predicate);
		
		public static Relation Select(
			this Relation relation, 
			params string[] columnNames
		) => new SelectView(relation, columnNames);
		
		public static Relation Join(
			this Relation left, 
			Relation right
		) => new JoinView(left, right);
		
		public static Relation Calculate<T>(
			this Relation relation, 
			string newColumnName,
			Func<object, T> calc
		) => new CalculateView<T>(relation, newColumnName, calc);
		
		public static Relation Aggregate<TAccumulate>(
			this Relation source, 
			string columnName,
			TAccumulate seed,
			Func<TAccumulate, object, TAccumulate> accumulate
		) => new AggregateView<TAccumulate>(source, columnName, seed, accumulate);
		
		public static Relation Union(
			this Relation left, 
			Relation right
		) => new UnionView(left, right);
		
		public static Relation Rename(
			this Relation relation, 
			string renameFrom, 
			string renameTo
		) => new RenameView(relation, renameFrom, renameTo);

		public static IDisposable MemoizeTo(
			this Relation relation, 
			Table target
		) => MemoizeConstructor.MemoizeTo(relation, target);
	}
}

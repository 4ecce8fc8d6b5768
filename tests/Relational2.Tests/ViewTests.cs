/*
 * These tests cover views derived from tables. Each test builds a view over one or two small
 * tables, checks its columns and its current rows, and then records with Rows.Record the changes
 * the view forwards while rows are inserted into, updated in or deleted from the source tables.
 * They also check edge cases: empty changes, rows that stop or start matching a filter, rows with
 * no partner in a join, and reading a first cell from an empty result.
 */
using System.Collections.Generic;
using System.Linq;
using Relational2;
using Xunit;

namespace Relational2.Tests
{
	public class ViewTests
	{
		/// <summary>
		/// Two rows, id 1 with score 10 and id 2 with score 20. The id column matches the one in
		/// Rows.People, so joins pair on it.
		/// </summary>
		static Table Scores()
		{
			var table = new Table(new TableDesc().AddColumn<int>("id").AddColumn<int>("score"));
			table.Insert(new { id = 1, score = 10 });
			table.Insert(new { id = 2, score = 20 });
			return table;
		}

		[Fact]
		public void Where_KeepsMatchingRowsAsTheSourceChanges()
		{
			var table = Rows.People();
			var view = table.Where(t => ((dynamic)t).id > 1);
			Assert.Equal(Rows.Of(new { id = 2, name = "Bob" }), Rows.Of(view.Tuples));
			var changes = Rows.Record(view);

			// The row with id 0 fails the filter, so the view forwards nothing at all, not even an
			// empty change.
			table.Insert(new { id = 0, name = "Zed" });
			Assert.Empty(changes);
			table.Insert(new { id = 3, name = "Cy" });
			Assert.Equal(Rows.Of(new { id = 3, name = "Cy" }), Rows.Of(changes.Single().ItemsAdded));
			Assert.Equal(Rows.Of(new { id = 2, name = "Bob" }, new { id = 3, name = "Cy" }), Rows.Of(view.Tuples));
		}

		[Fact]
		public void Where_RowThatStopsOrStartsMatchingAfterUpdate()
		{
			var table = Rows.People();
			var view = table.Where(t => ((dynamic)t).name == "Bob");
			var changes = Rows.Record(view);

			// When an update takes a row out of the filter, it arrives as a removal only. The
			// update below, which brings a row into the filter, arrives as an addition only.
			table.Update(t => ((dynamic)t).id == 2, new { name = "Rob" });
			Assert.Empty(changes.Single().ItemsAdded);
			Assert.Equal(Rows.Of(new { id = 2, name = "Bob" }), Rows.Of(changes.Single().ItemsRemoved));

			changes.Clear();
			table.Update(t => ((dynamic)t).id == 1, new { name = "Bob" });
			Assert.Equal(Rows.Of(new { id = 1, name = "Bob" }), Rows.Of(changes.Single().ItemsAdded));
			Assert.Empty(changes.Single().ItemsRemoved);
		}

		[Fact]
		public void SelectAndRename_ReshapeRowsAndTheirChanges()
		{
			var table = Rows.People();
			// The unknown name "missing" is ignored, and the columns keep the source order (id,
			// name) rather than the order they were asked for in.
			var select = table.Select("name", "id", "missing");
			Assert.Equal(new[] { "id", "name" }, select.Columns.Select(x => x.Name));
			var names = table.Select("name");
			Assert.Equal(Rows.Of(new { name = "Ann" }, new { name = "Bob" }), Rows.Of(names.Tuples));

			var rename = table.Rename("name", "who");
			Assert.Equal(new[] { new Column(typeof(int), "id"), new Column(typeof(string), "who") }, rename.Columns);
			Assert.Equal(Rows.Of(new { id = 1, who = "Ann" }, new { id = 2, who = "Bob" }), Rows.Of(rename.Tuples));

			var selected = Rows.Record(names);
			var renamed = Rows.Record(rename);
			table.Delete(t => ((dynamic)t).id == 1);
			Assert.Equal(Rows.Of(new { name = "Ann" }), Rows.Of(selected.Single().ItemsRemoved));
			Assert.Equal(Rows.Of(new { id = 1, who = "Ann" }), Rows.Of(renamed.Single().ItemsRemoved));
		}

		[Fact]
		public void EmptyChange_IsDroppedByWhereSelectRenameButForwardedByCalculate()
		{
			var table = Rows.People();
			var where = Rows.Record(table.Where(t => true));
			var select = Rows.Record(table.Select("id"));
			var rename = Rows.Record(table.Rename("id", "key"));
			var calculate = Rows.Record(table.Calculate("twice", t => (int)((dynamic)t).id * 2));

			// A delete that matches nothing still reaches subscribers as an empty change. Where,
			// Select and Rename swallow it, while Calculate passes it on empty.
			table.Delete(t => false);
			Assert.Empty(where);
			Assert.Empty(select);
			Assert.Empty(rename);
			Assert.Empty(calculate.Single().ItemsAdded);
			Assert.Empty(calculate.Single().ItemsRemoved);
		}

		[Fact]
		public void Join_PairsRowsOnCommonColumnsAndFollowsBothSides()
		{
			var people = Rows.People();
			var scores = Scores();
			// The two tables share only id, so the joined columns are id, name and score, and rows
			// pair up where their ids are equal.
			var join = people.Join(scores);
			Assert.Equal(new[] { "id", "name", "score" }, join.Columns.Select(x => x.Name));
			Assert.Equal(Rows.Of(new { id = 1, name = "Ann", score = 10 }, new { id = 2, name = "Bob", score = 20 }), Rows.Of(join.Tuples));
			var changes = Rows.Record(join);

			// The second score for id 1 pairs only with Ann, so exactly one joined row is added.
			// The earlier pairing of Ann with 10 stays in place.
			scores.Insert(new { id = 1, score = 15 });
			Assert.Equal(Rows.Of(new { id = 1, name = "Ann", score = 15 }), Rows.Of(changes.Single().ItemsAdded));
			changes.Clear();
			people.Delete(t => ((dynamic)t).id == 2);
			Assert.Equal(Rows.Of(new { id = 2, name = "Bob", score = 20 }), Rows.Of(changes.Single().ItemsRemoved));
			changes.Clear();
			// Id 9 has no matching person, so the join still forwards a change, but it adds
			// nothing.
			scores.Insert(new { id = 9, score = 90 });
			Assert.Empty(changes.Single().ItemsAdded);
		}

		[Fact]
		public void Join_WithoutCommonColumnsIsACrossProduct()
		{
			var people = Rows.People();
			var colours = Table.Constant(new { colour = "red" });
			colours.Insert(new { colour = "blue" });
			var join = people.Join(colours);
			// With no shared column every person pairs with every colour: 2 people times 2 colours
			// gives 4 rows.
			Assert.Equal(4, join.Tuples.Count());
			Assert.Contains("colour=blue,id=2,name=Bob", Rows.Of(join.Tuples));
		}

		[Fact]
		public void Calculate_AppendsAComputedColumn()
		{
			var table = Scores();
			// The new column takes the int type of the computed value and is appended after the
			// source columns.
			var view = table.Calculate("bonus", t => (int)((dynamic)t).score + 1);
			Assert.Equal(new Column(typeof(int), "bonus"), view.Columns.Last());
			Assert.Equal(Rows.Of(new { id = 1, score = 10, bonus = 11 }, new { id = 2, score = 20, bonus = 21 }), Rows.Of(view.Tuples));
			var changes = Rows.Record(view);

			table.Delete(t => ((dynamic)t).id == 1);
			Assert.Equal(Rows.Of(new { id = 1, score = 10, bonus = 11 }), Rows.Of(changes.Single().ItemsRemoved));
		}

		[Fact]
		public void Aggregate_ReplacesItsOneRowOnEachChange()
		{
			var table = Scores();
			// Starting at 0, the fold adds each score: 0 + 10 + 20 = 30. After the row with score
			// 5 is inserted, the total becomes 35, and the change replaces { total=30 } with {
			// total=35 }.
			var total = table.Aggregate("total", 0, (sum, t) => sum + (int)((dynamic)t).score);
			Assert.Equal(30, total.FirstCell());
			var changes = Rows.Record(total);

			table.Insert(new { id = 3, score = 5 });
			Assert.Equal(Rows.Of(new { total = 35 }), Rows.Of(changes.Single().ItemsAdded));
			Assert.Equal(Rows.Of(new { total = 30 }), Rows.Of(changes.Single().ItemsRemoved));
			Assert.Equal(35, total.FirstCellOrDefault<int>());

			// Each listener gets its own old result, and a read sees changes made with no listener.
			var second = Rows.Record(total);
			changes.Clear();
			table.Insert(new { id = 4, score = 1 });
			foreach (var listener in new[] { changes, second }) {
				Assert.Equal(Rows.Of(new { total = 36 }), Rows.Of(listener.Single().ItemsAdded));
				Assert.Equal(Rows.Of(new { total = 35 }), Rows.Of(listener.Single().ItemsRemoved));
			}
			// This count has no subscriber at all. After four rows and one delete it reads 3, so a
			// read recomputes from the current rows.
			var unwatched = table.Aggregate("count", 0, (count, t) => count + 1);
			table.Delete(t => ((dynamic)t).id == 4);
			Assert.Equal(3, unwatched.FirstCell());
		}

		[Fact]
		public void Union_MergesRowsAndForwardsChangesFromBothSides()
		{
			var left = Rows.People();
			// Ann is in both tables but appears once in the union, so equal rows from the two
			// sides merge.
			var right = left.ConstructCompatible();
			right.Insert(new { id = 1, name = "Ann" });
			right.Insert(new { id = 5, name = "Eve" });
			var union = left.Union(right);
			Assert.Equal(left.Columns, union.Columns);
			Assert.Equal(Rows.Of(new { id = 1, name = "Ann" }, new { id = 2, name = "Bob" }, new { id = 5, name = "Eve" }), Rows.Of(union.Tuples));

			var changes = new List<RelationChange>();
			var subscription = union.Subscribe(changes.Add);
			changes.Clear();
			left.Insert(new { id = 3, name = "Cy" });
			right.Delete(t => ((dynamic)t).id == 5);
			// One change comes from each side. After the subscription is disposed, changes on
			// neither side reach the list.
			Assert.Equal(2, changes.Count);

			subscription.Dispose();
			left.Insert(new { id = 4, name = "Di" });
			right.Insert(new { id = 6, name = "Fay" });
			Assert.Equal(2, changes.Count);
		}

		[Fact]
		public void Combine_JoinsCalculatesAndKeepsOnlyTheNewColumn()
		{
			var prices = new Table(new TableDesc().AddColumn<int>("id").AddColumn<int>("price"));
			prices.Insert(new { id = 1, price = 3 });
			var quantities = Scores();
			// Combine pairs prices with quantities on id, computes cost and keeps only that
			// column: 3 * 10 = 30 for id 1. After the insert below, 4 * 20 = 80 for id 2.
			var cost = prices.Combine(quantities, "cost", t => (int)((dynamic)t).price * (int)((dynamic)t).score);
			Assert.Equal(new[] { new Column(typeof(int), "cost") }, cost.Columns);
			Assert.Equal(Rows.Of(new { cost = 30 }), Rows.Of(cost.Tuples));
			var changes = Rows.Record(cost);

			prices.Insert(new { id = 2, price = 4 });
			Assert.Equal(Rows.Of(new { cost = 80 }), Rows.Of(changes.Single().ItemsAdded));
		}

		[Fact]
		public void MemoizeTo_CopiesRowsIntoATableAndKeepsThemInStep()
		{
			var table = Rows.People();
			var target = table.ConstructCompatible();
			// The target table receives the filtered rows at once and follows the view from then
			// on. Cy is added and then deleted, and Bob becomes Rob, which leaves only { id=2,
			// name=Rob }.
			table.Where(t => ((dynamic)t).id > 1).MemoizeTo(target);
			Assert.Equal(Rows.Of(new { id = 2, name = "Bob" }), Rows.Of(target.Tuples));

			table.Insert(new { id = 3, name = "Cy" });
			table.Update(t => ((dynamic)t).id == 2, new { name = "Rob" });
			table.Delete(t => ((dynamic)t).id == 3);
			Assert.Equal(Rows.Of(new { id = 2, name = "Rob" }), Rows.Of(target.Tuples));
		}

		[Fact]
		public void FirstCell_ReadsTheFirstValueOrTheDefault()
		{
			// Select and Where leave one row whose only cell is the int 20. Asking for that cell
			// as a string throws InvalidCastException rather than returning null.
			var table = Scores().Select("score").Where(t => ((dynamic)t).score == 20);
			Assert.Equal(20, table.FirstCell());
			Assert.Equal(20, table.FirstCellOrDefault<int>());
			Assert.Throws<System.InvalidCastException>(() => table.FirstCellOrDefault<string>());

			var empty = Scores().Where(t => false);
			// With no rows, FirstCell returns null, and FirstCellOrDefault returns default(T): 0
			// for int and null for string.
			Assert.Null(empty.FirstCell());
			Assert.Equal(0, empty.FirstCellOrDefault<int>());
			Assert.Null(empty.FirstCellOrDefault<string>());
		}

		[Fact]
		public void CompositionUnion_CombinesAnyNumberOfRelations()
		{
			var a = Table.Constant(new { n = 1 });
			var b = Table.Constant(new { n = 2 });
			var c = Table.Constant(new { n = 3 });
			Assert.Equal(Rows.Of(new { n = 1 }, new { n = 2 }, new { n = 3 }), Rows.Of(RelationComposition.Union(a, b, c).Tuples));
			// A union of one relation returns that same instance, and a union of none returns
			// null.
			Assert.Same(a, RelationComposition.Union(a));
			Assert.Null(RelationComposition.Union());
		}
	}
}

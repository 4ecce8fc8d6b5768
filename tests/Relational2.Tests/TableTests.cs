/*
 * These xUnit tests check how Table, RTuple and RelationChange behave: how a schema is built,
 * which rows Insert accepts, how Update and Delete report what they change, and how subscriptions
 * start and stop. Rows turns each row into one text with its keys sorted and then sorts those
 * texts, so a comparison ignores member order and row order. Rows.Record subscribes and then
 * clears what it has gathered, so the returned list holds only changes made after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using Relational2;
using Xunit;

namespace Relational2.Tests
{
	/// <summary>
	/// Shared helpers: rows are compared as sorted "key=value" texts, so failures show the rows.
	/// </summary>
	static class Rows
	{
		public static List<string> Of(IEnumerable<RTuple> tuples)
		{
			// Sorting the keys inside each row before sorting the rows makes { name = "Ann", id =
			// 1 } and { id = 1, name = "Ann" } both become "id=1,name=Ann".
			return tuples
				.Select(t => string.Join(",", t.Values.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value)))
				.OrderBy(x => x).ToList();
		}

		public static List<string> Of(params object[] rows)
		{
			// Expected rows written as anonymous objects are wrapped in RTuples first, so they go
			// through the same key=value formatting as real rows.
			return Of(rows.Select(x => new RTuple(x)));
		}

		public static Table People()
		{
			var table = new Table(new TableDesc().AddColumn<int>("id").AddColumn<string>("name"));
			table.Insert(new { id = 1, name = "Ann" });
			table.Insert(new { id = 2, name = "Bob" });
			return table;
		}

		public static List<RelationChange> Record(Relation relation)
		{
			var changes = new List<RelationChange>();
			// Subscribe hands over the current rows as the first change, and the next line clears
			// that snapshot away.
			relation.Subscribe(changes.Add);
			changes.Clear();
			return changes;
		}
	}

	public class TableTests
	{
		/// <summary>
		/// Implements the listener interface so the tests can cover the Subscribe overload that
		/// takes a listener object, beside the one that takes a delegate.
		/// </summary>
		class Listener : RelationChangeListener
		{
			public readonly List<RelationChange> Changes = new List<RelationChange>();
			public void OnChange(RelationChange change) { Changes.Add(change); }
		}

		[Fact]
		public void Schema_BuildsTablesFromDescCompatibleCopyAndConstant()
		{
			var table = new Table(new TableDesc().AddColumn<int>("id").AddColumn("name", typeof(string)));
			var expected = new[] { new Column(typeof(int), "id"), new Column(typeof(string), "name") };
			Assert.Equal(expected, table.Columns);

			table.Insert(new { id = 1, name = "Ann" });
			var copy = table.ConstructCompatible();
			Assert.Equal(expected, copy.Columns);
			Assert.Empty(copy.Tuples);

			// Constant builds a one-row table whose columns come from the object's members, which
			// here match the columns built from the description.
			var constant = Table.Constant(new { id = 7, name = "Cy" });
			Assert.Equal(expected, constant.Columns);
			Assert.Equal(Rows.Of(new { id = 7, name = "Cy" }), Rows.Of(constant.Tuples));

			// A null member gets no column, and the row keeps the other members.
			var partial = Table.Constant(new { id = 7, name = (string)null });
			Assert.Equal(Rows.Of(new { id = 7 }), Rows.Of(partial.Tuples));
		}

		[Fact]
		public void InsertUpdateDelete_ChangeRowsAndTellSubscribers()
		{
			var table = Rows.People();
			var changes = Rows.Record(table);

			table.Insert(new { id = 3, name = "Cy" });
			Assert.Equal(Rows.Of(new { id = 3, name = "Cy" }), Rows.Of(changes.Single().ItemsAdded));

			changes.Clear();
			// An update arrives as a single change that holds the new row as added and the old row
			// as removed.
			table.Update(t => ((dynamic)t).id == 2, new { name = "Rob" });
			Assert.Equal(Rows.Of(new { id = 2, name = "Rob" }), Rows.Of(changes.Single().ItemsAdded));
			Assert.Equal(Rows.Of(new { id = 2, name = "Bob" }), Rows.Of(changes.Single().ItemsRemoved));

			changes.Clear();
			table.Delete(t => ((dynamic)t).id == 1);
			Assert.Empty(changes.Single().ItemsAdded);
			Assert.Equal(Rows.Of(new { id = 1, name = "Ann" }), Rows.Of(changes.Single().ItemsRemoved));

			Assert.Equal(Rows.Of(new { id = 2, name = "Rob" }, new { id = 3, name = "Cy" }), Rows.Of(table.Tuples));
		}

		[Fact]
		public void Insert_DropsRowsThatDoNotFitTheSchema()
		{
			var table = new Table(new TableDesc().AddColumn<int>("id").AddColumn<object>("tag"));
			var changes = Rows.Record(table);

			// Each of these five rows is rejected, and each for a different reason: a member is
			// missing, a member is extra, a member has the wrong name, a string is given for the
			// int column, or the tag is null.
			table.Insert(new { id = 1 });
			table.Insert(new { id = 1, tag = "x", extra = 2 });
			table.Insert(new { key = 1, tag = "x" });
			table.Insert(new { id = "1", tag = "x" });
			table.Insert(new { id = 1, tag = (string)null });
			Assert.Empty(table.Tuples);
			Assert.Empty(changes);

			// A value whose type derives from the column's type fits.
			table.Insert(new { id = 1, tag = "x" });
			Assert.Single(table.Tuples);
			Assert.Single(changes);
		}

		[Fact]
		public void Insert_OfAnEqualRowKeepsOneCopy()
		{
			var table = Rows.People();
			// Members in a different order still make an equal row, so the table stays at two rows
			// and does not gain a third.
			table.Insert(new { name = "Ann", id = 1 });
			Assert.Equal(2, table.Tuples.Count());
		}

		[Fact]
		public void Subscribe_SendsCurrentRowsFirstAndStopsOnDispose()
		{
			var table = Rows.People();
			var listener = new Listener();
			var subscription = table.Subscribe(listener);
			Assert.Equal(Rows.Of(table.Tuples), Rows.Of(listener.Changes.Single().ItemsAdded));

			var seen = new List<RelationChange>();
			var lambda = table.Subscribe(seen.Add);
			Assert.Equal(Rows.Of(table.Tuples), Rows.Of(seen.Single().ItemsAdded));

			subscription.Dispose();
			lambda.Dispose();
			table.Insert(new { id = 3, name = "Cy" });
			Assert.Single(listener.Changes);
			Assert.Single(seen);
		}

		[Fact]
		public void Subscribe_ListenerMayUnsubscribeWhileBeingNotified()
		{
			var table = Rows.People();
			IDisposable first = null;
			int firstCalls = 0;
			// The first call to this handler is the initial snapshot. The second call, for the
			// insert of Cy, disposes the handler's own subscription, so it never sees Di and ends
			// at 2 calls. The later listener still receives both inserts, so unsubscribing during
			// a notification does not make other listeners miss it.
			first = table.Subscribe(change => { if (++firstCalls > 1) first.Dispose(); });
			var later = Rows.Record(table);

			table.Insert(new { id = 3, name = "Cy" });
			table.Insert(new { id = 4, name = "Di" });
			Assert.Equal(2, firstCalls);
			Assert.Equal(2, later.Count);
		}
	}

	public class RTupleTests
	{
		class Item
		{
			public int Id { get; set; }
			public string Name;
		}

		[Fact]
		public void Construct_ReadsPropertiesAndFieldsAndOverlaysNewValues()
		{
			var tuple = new RTuple(new Item { Id = 1, Name = "Ann" });
			Assert.Equal(1, tuple.Get("Id"));
			Assert.Equal("Ann", tuple.Get("Name"));

			// Overlaying replaces Name, adds Age and keeps Id. The assertion below checks that the
			// source tuple is left unchanged.
			var overlaid = new RTuple(tuple, new { Name = "Bob", Age = 30 });
			Assert.Equal(Rows.Of(new { Id = 1, Name = "Bob", Age = 30 }), Rows.Of(new List<RTuple> { overlaid }));
			Assert.Equal("Ann", tuple.Get("Name"));
		}

		[Fact]
		public void MakeSingle_ReadsThroughDynamicAndPrints()
		{
			// Through dynamic, the single member can be read by its name. Reading an unknown
			// member throws RuntimeBinderException instead of returning null.
			dynamic single = RTuple.MakeSingle("total", 5);
			Assert.Equal(5, (int)single.total);
			Assert.Throws<RuntimeBinderException>(() => { object missing = single.missing; });
			Assert.Equal("{ total=5 }", single.ToString());
			Assert.Equal("{ a=1, b=2 }", new RTuple(new { a = 1, b = 2 }).ToString());
			// A tuple with no members prints its braces with two spaces between them.
			Assert.Equal("{  }", new RTuple(new { }).ToString());
		}

		[Fact]
		public void Equality_ComparesValuesWhateverTheirOrder()
		{
			var a = new RTuple(new { id = 1, name = "Ann" });
			var b = new RTuple(new { name = "Ann", id = 1 });
			var c = new RTuple(new { id = 1, name = "Bob" });
			Assert.True(a.Equals(b));
			Assert.True(a == b);
			Assert.Equal(a.GetHashCode(), b.GetHashCode());
			Assert.False(a.Equals(c));
			Assert.True(a != c);
			// Comparing to null with == returns false rather than throwing, and Equals with a
			// value that is not a tuple returns false.
			Assert.False(a == null);
			Assert.False(a.Equals("Ann"));
		}
	}

	public class RelationChangeTests
	{
		[Fact]
		public void Helpers_BuildAddedRemovedAndReplaceChanges()
		{
			var oldRow = RTuple.MakeSingle("a", 1);
			var newRow = RTuple.MakeSingle("a", 2);

			// AddedChange puts every row it is given into ItemsAdded, in the order given, and
			// leaves ItemsRemoved empty.
			var added = RelationChange.AddedChange(oldRow, newRow);
			Assert.Equal(new[] { oldRow, newRow }, added.ItemsAdded);
			Assert.Empty(added.ItemsRemoved);

			var removed = RelationChange.RemovedChange(oldRow);
			Assert.Empty(removed.ItemsAdded);
			Assert.Equal(new[] { oldRow }, removed.ItemsRemoved);

			var replace = RelationChange.ReplaceChange(oldRow, newRow);
			Assert.Same(newRow, replace.ItemsAdded.Single());
			Assert.Same(oldRow, replace.ItemsRemoved.Single());
		}
	}
}

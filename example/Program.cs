/*
 * Builds a people table and a scores table, then derives two results from them: names with scores
 * of at least 15, paired on their shared id column, and a running total of scores. It subscribes a
 * printer to each result and edits the tables, so each printer shows the rows added and removed.
 * Finally it prints the current rows.
 */
using System;
using Relational2;

namespace Relational2.Example
{
	class Program
	{
		static void Main()
		{
			var people = new Table(new TableDesc().AddColumn<int>("id").AddColumn<string>("name"));
			var scores = new Table(new TableDesc().AddColumn<int>("id").AddColumn<int>("score"));
			people.Insert(new { id = 1, name = "Ann" });
			people.Insert(new { id = 2, name = "Bob" });
			people.Insert(new { id = 3, nick = "Cy" }); // does not fit the schema: dropped
			scores.Insert(new { id = 1, score = 10 });
			scores.Insert(new { id = 2, score = 20 });

			var good = people.Join(scores).Where(t => ((dynamic)t).score >= 15).Select("name", "score");
			var total = scores.Aggregate("total", 0, (sum, t) => sum + (int)((dynamic)t).score);
			using (good.Subscribe(Print("good")))
			using (total.Subscribe(Print("total")))
			{
				scores.Insert(new { id = 1, score = 15 });
				people.Update(t => ((dynamic)t).id == 2, new { name = "Rob" });
				scores.Delete(t => ((dynamic)t).score == 20);
			}

			Console.WriteLine("people: " + string.Join(" ", people.Tuples));
			Console.WriteLine("good:   " + string.Join(" ", good.Tuples));
			Console.WriteLine("total:  " + total.FirstCell());
		}

		static Action<RelationChange> Print(string view)
		{
			// Each printed change shows the added rows first and the removed rows second, after
			// the label of the view.
			return change => Console.WriteLine(view + ": +[" + string.Join(" ", change.ItemsAdded) + "] -[" + string.Join(" ", change.ItemsRemoved) + "]");
		}
	}
}

/*
 * Checks the plugin's rules with fixed inputs: the repeat-day schedule, the seeded offer deck,
 * pool filtering, the two-frame handoff and, through Game, the checkpoint round trip between saves
 * and loads.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WeeklyHermit.Tests;

public class RuleTests
{
	[Fact]
	public void Schedule_IsRepeat()
	{
		// Day 9 with an interval of 7 repeats only when the third argument is false and the fourth
		// true. An interval of 0 never repeats.
		Assert.False(Schedule.IsRepeat(9, 7, false, false, 0));
		Assert.False(Schedule.IsRepeat(9, 7, true, true, 0));
		Assert.False(Schedule.IsRepeat(9, 0, false, true, 0));
		// For a last argument of 0, 1 or 2, days 9 and 16 repeat while days 2 and 10 do not. With
		// 3, day 3 repeats. With 12, days 12 and 19 repeat while days 5 and 9 do not.
		foreach (int automatic in new[] { 0, 1, 2 })
		{
			Assert.False(Schedule.IsRepeat(2, 7, false, true, automatic));
			Assert.True(Schedule.IsRepeat(9, 7, false, true, automatic));
			Assert.False(Schedule.IsRepeat(10, 7, false, true, automatic));
			Assert.True(Schedule.IsRepeat(16, 7, false, true, automatic));
		}
		Assert.True(Schedule.IsRepeat(3, 7, false, true, 3));
		Assert.False(Schedule.IsRepeat(5, 7, false, true, 12));
		Assert.False(Schedule.IsRepeat(9, 7, false, true, 12));
		Assert.True(Schedule.IsRepeat(12, 7, false, true, 12));
		Assert.True(Schedule.IsRepeat(19, 7, false, true, 12));
	}

	[Fact]
	public void OfferDeck_IsSeededCappedPerShuffleAndRerollsOnlyWithMoreCards()
	{
		static List<string> Cards() => new() { "a", "b", "c", "d", "e" };
		// Equal seeds and inputs give equal draws. Two cards come per shuffle, then null until
		// Shuffle refills the deck. A one-card deck with a cap of 3 gives its card and then null.
		var deck = new OfferDeck<string>(42, 9, Cards(), 2);
		var same = new OfferDeck<string>(42, 9, Cards(), 2);
		Assert.Equal(same.Draw(), deck.Draw());
		Assert.Equal(same.Draw(), deck.Draw());
		Assert.Null(deck.Draw());
		deck.Shuffle(Cards());
		Assert.NotNull(deck.Draw());
		Assert.NotNull(deck.Draw());
		Assert.Null(deck.Draw());
		var small = new OfferDeck<string>(1, 1, new List<string> { "a" }, 3);
		Assert.Equal("a", small.Draw());
		Assert.Null(small.Draw());
		// With five cards, a cap of 2 cannot reroll but a cap of 3 can.
		Assert.False(deck.CanReroll(2));
		Assert.True(deck.CanReroll(3));
	}

	private sealed record Entry(string Id);

	[Fact]
	public void RecruitmentPool_ReadBlocksBansAndAliasesDropsDuplicatesAndBlanksAndSorts()
	{
		var units = new Dictionary<string, Entry>
		{
			["zed"] = new("zed"), ["amy"] = new("amy"), ["old-amy"] = new("amy"), ["lost"] = new("gone"),
			["bob"] = new("bob"), ["old-bob"] = new("bob"), ["shy"] = new("shy"), ["lou"] = new("lou")
		};
		// Trace: the blanks " " and "" drop out, old-amy and amy give one amy, and banning old-bob
		// removes bob. missing has no unit, shy fails the key filter, lou fails the entry filter,
		// and lost is dropped too. What is left is sorted into amy, zed.
		List<Entry> pool = RecruitmentPool.Read(new[] { "zed", " ", "old-amy", "amy", "lost", "bob", "missing", "shy", "lou" },
			new[] { "old-bob", "" }, key => units.GetValueOrDefault(key), entry => entry.Id, key => key != "shy", entry => entry.Id != "lou");
		Assert.Equal(new[] { "amy", "zed" }, pool.ConvertAll(entry => entry.Id));
	}

	[Fact]
	public void MapHandoff_OpensOnlyOnTheSecondClearFrameInARow()
	{
		// A clear call means true followed by three false arguments. Each blocking combination
		// resets the count, so two clear calls are needed again before it opens.
		var handoff = new MapHandoff();
		Assert.False(handoff.CanOpen(true, false, false, false));
		Assert.True(handoff.CanOpen(true, false, false, false));
		foreach (bool[] blocking in new[] { new[] { false, false, false, false }, new[] { true, true, false, false },
			new[] { true, false, true, false }, new[] { true, false, false, true } })
		{
			Assert.False(handoff.CanOpen(blocking[0], blocking[1], blocking[2], blocking[3]));
			Assert.False(handoff.CanOpen(true, false, false, false));
			Assert.True(handoff.CanOpen(true, false, false, false));
		}
	}

	[Fact]
	public void Checkpoint_MarksOnlyTheSettledDaysSaveAndRestoresItOnLoad()
	{
		object unsettled, settled;
		string config;
		using (var game = new Game("", JobTests.World))
		{
			config = game.Config;
			string markers = Path.Combine(config, "WeeklyHermit", "checkpoints");
			// Saving on the unsettled day 9 writes no marker. Saving after the decline writes one,
			// and the day-10 save still leaves a single file.
			game.Do("day 9", "save");
			unsettled = Game.SavedGame;
			Assert.False(Directory.Exists(markers));
			game.Do("frames 2", "decline", "save");
			settled = Game.SavedGame;
			game.Do("day 10", "save");
			Assert.Single(Directory.GetFiles(markers));
		}
		using (var next = new Game("", config, JobTests.World))
		{
			// A new game on the same folder loads the settled save with no hermit, while the
			// unsettled save brings the hermit back.
			Game.SavedGame = settled;
			Assert.Contains("Day 9, no hermit", next.Do("load"));
		}
		using var other = new Game("", config, JobTests.World);
		Game.SavedGame = unsettled;
		Assert.Contains("Day 9, the hermit waits", other.Do("load"));
	}
}

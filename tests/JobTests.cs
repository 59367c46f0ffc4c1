/*
 * Plays game scenarios end to end: a Game writes a settings file into a config folder, starts a
 * Host there and replays setup lines as host commands. Each later Do call runs more lines and
 * returns only the console text they printed, and the tests assert on that text. SavedGame lets a
 * test snapshot the game's save data and put it back before a "load".
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;
using WeeklyHermit.Example;
using Xunit;

// Patches and the game's statics are global, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeeklyHermit.Tests;

/// <summary>Plays actions through the host example on a config folder of its own; Dispose quits, which unpatches.</summary>
internal sealed class Game : IDisposable
{
	internal readonly string Config;
	private readonly Host host;
	/// <summary>
	/// A fresh temporary folder is created for each game; the second constructor reuses a folder,
	/// so a later game sees the files an earlier one wrote.
	/// </summary>
	internal Game(string settings, params string[] world) : this(settings, Directory.CreateTempSubdirectory().FullName, world) { }
	internal Game(string settings, string config, params string[] world)
	{
		Config = config;
		// The settings are written before the Host is created, so they are already in the folder
		// when the host starts on it.
		File.WriteAllText(Path.Combine(config, "calsatro.superfantasykingdom.weeklyhermit.cfg"), settings);
		host = new Host(config);
		Do(world);
	}
	internal string Do(params string[] lines)
	{
		TextWriter console = Console.Out;
		var output = new StringWriter();
		// The previous writer is restored in finally, so a throwing command cannot leave later
		// output going into this buffer.
		Console.SetOut(output);
		try { foreach (string line in lines) host.Run(line); }
		finally { Console.SetOut(console); }
		return output.ToString();
	}
	internal static object SavedGame
	{
		// Harmony's Traverse reaches the private m_GameData field, so a test can hold one save and
		// restore it later.
		get => Traverse.Create(GameDataManager.Instance).Field("m_GameData").GetValue();
		set => Traverse.Create(GameDataManager.Instance).Field("m_GameData").SetValue(value);
	}
	public void Dispose() => Do("quit");
}

public class JobTests
{
	/// <summary>
	/// Each people has units of its own, and "race human" makes Human the player's. The later
	/// asserts expect offers to show only archer, miner or raider, never footman (Human) or ghost
	/// (None).
	/// </summary>
	internal static readonly string[] World = { "unlock footman Human", "unlock archer Elf", "unlock miner Dwarf",
		"unlock raider Orc", "unlock ghost None", "race human", "seed 42" };
	private const string Offer = "The Hermit (Hermit)";

	[Fact]
	public void AwakeBindsClampedSettingsWarnsOnVersionAndOnDestroyUnpatches()
	{
		// RecruitChoices 0 still shows exactly one card on day 5. After "quit", day 8 would repeat
		// with an interval of 3, yet it shows no hermit.
		using var game = new Game("[Schedule]\nIntervalDays = 3\n[Recruitment]\nRecruitChoices = 0\n", World);
		string offer = game.Do("day 5", "frames 2");
		Assert.Contains("card 1:", offer);
		Assert.DoesNotContain("card 2:", offer);
		// The three version strings are only compared against the output text: the first two print
		// a warning and the third does not.
		Assert.Contains("untested", game.Do("version 0.9.0"));
		Assert.Contains("untested", game.Do("version 0.8.x"));
		Assert.DoesNotContain("untested", game.Do("version 0.8.1"));
		game.Do("quit");
		Assert.Contains("Day 8, no hermit", game.Do("day 8"));
	}

	[Fact]
	public void RepeatDaysFollowTheScheduleSettings()
	{
		// With repeat visits off, day 9 has no hermit, although the default settings make it a
		// repeat day in the next tests.
		using (var off = new Game("[Schedule]\nEnableRepeatVisits = false\n", World))
			Assert.Contains("Day 9, no hermit", off.Do("day 9"));
		// With FirstReturnDay 4 and IntervalDays 3, days 4 and 7 repeat and day 6 does not. Day 10
		// shows no hermit once the challenge is on.
		using var game = new Game("[Schedule]\nIntervalDays = 3\nFirstReturnDay = 4\n", World);
		Assert.Contains("Day 4, the hermit waits", game.Do("day 4"));
		Assert.Contains("Day 6, no hermit", game.Do("day 6"));
		Assert.Contains("Day 7, the hermit waits", game.Do("day 7"));
		Assert.Contains("Day 10, no hermit", game.Do("challenge on", "day 10"));
	}

	[Fact]
	public void OneHermitASceneIsParkedOnAnUnsettledRepeatDay()
	{
		using var game = new Game("", World);
		Assert.Contains("Day 9, the hermit waits", game.Do("day 9"));
		// A second GuestHermit loaded into the same scene destroys itself, which the stub's bool
		// operator reports as false. The first hermit still shows its offer.
		var second = new GameObject("Second hermit").AddComponent<GuestHermit>();
		second.OnLoad();
		Assert.False(second);
		Assert.Contains(Offer, game.Do("frames 2"));
	}

	[Fact]
	public void OfferWaitsForTwoClearFramesAndDropsWithTheGameOrTheDay()
	{
		using var game = new Game("", World);
		// Trace: frame 1 is clear, the dialogue frame resets the count, the next frame is clear,
		// the overlay resets it, and the following frame is the first clear one again. Only the
		// frame after that, the second clear frame in a row, prints the offer.
		Assert.DoesNotContain(Offer, game.Do("day 9", "frames 1", "frames 1 dialogue", "frames 1", "frames 1 overlay", "frames 1"));
		Assert.Contains(Offer, game.Do("frames 1"));
		game.Do("day 16", "frames 1");
		// One frame of game over drops the pending day-16 offer, so two clear frames afterwards
		// print nothing.
		GameManager.Instance.gameOver = true;
		game.Do("frames 1");
		GameManager.Instance.gameOver = false;
		Assert.DoesNotContain(Offer, game.Do("frames 2"));
		game.Do("day 23", "frames 1");
		// A day change lasting one frame drops the day-23 offer in the same way.
		DaytimeManager.Instance.day = 24;
		game.Do("frames 1");
		DaytimeManager.Instance.day = 23;
		Assert.DoesNotContain(Offer, game.Do("frames 2"));
	}

	[Fact]
	public void RepeatOfferShowsTheHermitsDrawOfEligibleRecruits()
	{
		using var game = new Game("[Recruitment]\nRecruitChoices = 2\n", World);
		string offer = game.Do("day 9", "frames 2");
		Assert.Contains(Offer + ": Wanderers of other peoples wait in my woods.", offer);
		Assert.Contains("card 2:", offer);
		Assert.DoesNotContain("card 3:", offer);
		// The first card comes from another people's unit, here not yet owned, at 40 Gold.
		Assert.Matches(@"card 1: (archer \(Elf|miner \(Dwarf|raider \(Orc), owned 0\), 40 Gold", offer);
		Assert.Contains("decline: Leave, keywords at x 420", offer);
		// Declining and then talking to the native hermit on day 2 prints the keywords at x 0
		// again, so the 420 shift of the repeat offer does not carry over.
		Assert.Contains("keywords at x 0", game.Do("decline", "day 2", "talk"));
	}

	[Fact]
	public void RerollsFollowEligibilityTheDeckAndShortOffers()
	{
		using var game = new Game("[Recruitment]\nRecruitChoices = 2\n", World);
		Assert.Contains("reroll on", game.Do("day 9", "frames 2"));
		Assert.Contains("card 2:", game.Do("reroll"));
		// Banning archer leaves miner and raider, as many as the offer shows, so rerolling is off.
		Assert.Contains("reroll off", game.Do("ban archer", "reroll"));
		game.Do("banish 1");
		// Even after two banishes in a row the offer still prints a second card, and the banned
		// archer never returns.
		string refilled = game.Do("banish 1");
		Assert.Contains("card 2:", refilled);
		Assert.DoesNotContain("archer", refilled);
	}

	[Fact]
	public void BuyingOrDecliningSettlesTheDay()
	{
		using var game = new Game("", World);
		// Declining prints the race event and settles day 9, so visiting day 9 again finds no
		// hermit. Buying settles day 16 the same way.
		Assert.Contains("race events: StraightEnding_ENDLESS", game.Do("day 9", "frames 2", "decline"));
		Assert.Contains("Day 9, no hermit", game.Do("day 9"));
		Assert.Contains("army: ", game.Do("day 16", "frames 2", "buy 1"));
		Assert.Contains("Day 16, no hermit", game.Do("day 16"));
	}

	[Fact]
	public void BackFromARepeatCardsDetailsSelectsItsBuyButton()
	{
		using var game = new Game("", World);
		// The name of card 2 is taken from the offer text so the Back step can be checked against
		// that card's Buy button.
		string card = Regex.Match(game.Do("day 9", "frames 2"), @"card 2: (\w+)").Groups[1].Value;
		Assert.Contains("footer: Back", game.Do("details 2"));
		Assert.Contains("selected: " + card + "/Buy", game.Do("back"));
		// The native hermit's details view prints no footer.
		Assert.DoesNotContain("footer", game.Do("decline", "day 2", "talk", "details 1"));
	}

	[Fact]
	public void NativeHermitEndsPlainlyWithoutRecruitsAndNarrowsItsRerolls()
	{
		// With only the player's own people unlocked there are no recruits, and day 2 ends with no
		// hermit.
		using (var empty = new Game("", new[] { "unlock footman Human", "race human" }))
			Assert.Contains("Day 2, no hermit", empty.Do("day 2", "talk"));
		using var game = new Game("", World);
		game.Do("day 2", "talk");
		string reroll = game.Do("reroll");
		Assert.Contains(Offer, reroll);
		Assert.DoesNotContain("footman", reroll);
		Assert.DoesNotContain("ghost", reroll);
		// With every other people's unit banned, a reroll leaves no offer at all.
		game.Do("ban archer", "ban miner", "ban raider");
		Assert.DoesNotContain(Offer, game.Do("reroll"));
	}
}

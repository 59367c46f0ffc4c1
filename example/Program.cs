// The host example: it does the game's and BepInEx's part around the real plugin, on the
// stand-ins in stubs/. It reads one player action a line from standard input and prints what the
// screen shows after each (see README for the actions).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeeklyHermit.Example;

public sealed class Host
{
	/// <summary>
	/// plugin holds the GameObject carrying WeeklyHermitPlugin, which is destroyed on "version" and
	/// "quit"; scene is the root of the current day, replaced by LoadScene and still null before
	/// the first "day" or "load".
	/// </summary>
	private GameObject plugin, scene;
	/// <summary>
	/// An unrelated overlay that "frames … overlay" opens, so the map is busy with something other
	/// than the recruit screen while frames run.
	/// </summary>
	private readonly GameObject otherOverlay = new("Other overlay");

	public Host(string configPath)
	{
		// This must come before StartPlugin: the BaseUnityPlugin constructor combines
		// Paths.ConfigPath with the plugin GUID to find the .cfg file, and Awake binds
		// IntervalDays from it.
		Paths.ConfigPath = configPath;
		Application.version = "0.8.071";
		// A new game world: no unit, no save, no day yet.
		DaytimeManager.Instance = new();
		MainManager.Instance = new();
		GameCamera.Instance = new();
		DialogueManager.Instance = new();
		WorldManager.Instance = new();
		UnlockedUnitsManager.Instance = new();
		RaceManager.Instance = new();
		AddressablesManager.Instance = new();
		UnitManager.Instance = new();
		RaceDataManager.Instance = new();
		GamepadManager.Instance = new();
		GameDataManager.Instance = new();
		OverlayManager.Instance = new();
		// The plugin is attached before Load runs, so Load already runs with the plugin in place.
		// With no save yet, Load sets the day to 0.
		StartPlugin();
		GameDataManager.Instance.Load();
	}

	private void StartPlugin() => plugin = new GameObject("BepInEx").AddComponent<WeeklyHermitPlugin>().gameObject;

	/// <summary>
	/// The OverlayManager has one merchant screen. The hermit's own offer and the plugin's repeat
	/// offer both use it, so an offer counts as open only while this screen is the current overlay.
	/// </summary>
	private static UIOverlayMerchant Screen => OverlayManager.Instance.GetMerchantScreen();

	/// <summary>Plays one action and prints the screen; false once the player quits.</summary>
	public bool Run(string line)
	{
		Console.WriteLine("> " + line);
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) return true;
		// Offer actions need the merchant screen to be the current overlay. For example, "buy 1"
		// while a details view is current prints "No offer is open." instead of pressing a hidden
		// card. "back" and "talk" are not in the list.
		if (new[] { "reroll", "banish", "buy", "decline", "details" }.Contains(words[0]) && OverlayManager.Instance.GetCurrent() != Screen.gameObject)
		{
			Console.WriteLine("No offer is open.");
			return true;
		}
		// The caught exceptions cover a missing word, such as "seed" alone (words[1]). They also
		// cover a bad number (int.Parse), an unknown race name (Enum.Parse) and a card number past
		// the cards shown, such as "buy 0", which indexes -1. Each of these prints the message and
		// skips Show.
		try
		{
			switch (words[0])
			{
				case "unlock":
					// The unit is registered both as an addressable and as unlocked. Unlocking the
					// same name again replaces the dictionary entry but appends the name to the
					// unlocked list a second time.
					AddressablesManager.Instance.units[words[1]] = new Unit(words[1], Enum.Parse<Races>(words[2], true));
					UnlockedUnitsManager.Instance.unlocked.Add(words[1]);
					break;
				case "ban": UnlockedUnitsManager.Instance.banned.Add(words[1]); break;
				case "race": RaceManager.Instance.race = Enum.Parse<Races>(words[1], true); break;
				case "seed": MainManager.Instance.seed = int.Parse(words[1]); break;
				case "challenge": MainManager.Instance.challenge = words[1] == "on"; break;
				case "version":
					// The game starts again with the plugin under the new version.
					Application.version = words[1];
					// The old plugin object is destroyed, so its OnDestroy removes its patches and
					// clears its static state, before a new one starts and reads the new version.
					Object.Destroy(plugin);
					StartPlugin();
					break;
				case "day":
					// "day" alone advances one day and "day 5" jumps to day 5. Either way a fresh
					// scene is built for that day.
					DaytimeManager.Instance.day = words.Length > 1 ? int.Parse(words[1]) : DaytimeManager.Instance.day + 1;
					LoadScene();
					break;
				// The flags are found by word anywhere in the line. For example, "frames 3
				// dialogue overlay" runs three frames with a dialogue and another overlay open.
				case "frames": Frames(int.Parse(words[1]), words.Contains("dialogue"), words.Contains("overlay")); break;
				case "reroll":
					// Reroll(true, true, false, false) runs the screen's reroll callback and then
					// draws new cards, without paying and without counting as free.
					if (Screen.CanReroll()) Screen.Reroll(true, true, false, false);
					else Console.WriteLine("The reroll button is off.");
					break;
				case "banish": Screen.Banish(int.Parse(words[1]) - 1); break;
				// This presses the card's Buy child button rather than calling the merchant
				// directly, so listeners and components the plugin attached to that button take
				// part as in a click.
				case "buy": Screen.GetCards()[int.Parse(words[1]) - 1].transform.Find("Buy").GetComponent<Button>().onClick.Invoke(); break;
				case "decline": Screen.Cancel(); break;
				case "details": Screen.GetCards()[int.Parse(words[1]) - 1].Details(); break;
				case "back":
					// A Back child exists only when RecruitDetailsFooter added one. Without it,
					// ShowBackup is called directly, as the game's own back would do.
					Transform back = OverlayManager.Instance.GetOverlaySelection().transform.Find("Details/Back");
					if (back) back.GetComponent<Button>().onClick.Invoke();
					else OverlayManager.Instance.ShowBackup();
					break;
				case "talk":
					// GetGuest is null once the hermit is destroyed or its dialogue is already
					// over, so "talk" then only prints a note.
					if (WorldManager.Instance.GetGuest() is Guest guest) guest.OnDialogOver(true);
					else Console.WriteLine("Nobody is visiting.");
					break;
				case "save": GameDataManager.Instance.Save(); break;
				case "load":
					// The save stores day − 1 and Load sets saved day + 1. A save on day 9
					// therefore stores 8 and loads back as day 9, with a freshly built scene.
					GameDataManager.Instance.Load();
					LoadScene();
					break;
				case "quit":
					// The plugin is destroyed so its patches are removed. Returning false ends
					// Main's loop without printing the screen.
					Object.Destroy(plugin);
					return false;
				default:
					Console.WriteLine("Unknown action: " + words[0]);
					return true;
			}
		}
		catch (Exception exception) when (exception is IndexOutOfRangeException or FormatException or ArgumentException)
		{
			Console.WriteLine("Missing or wrong argument: " + line);
			return true;
		}
		Show();
		return true;
	}

	/// <summary>A new scene for the day: the old one unloads, and the hermit is loaded into the new one.</summary>
	private void LoadScene()
	{
		// The old GameManager is marked unloading before it is destroyed. A recruit coroutine
		// still running in that scene then sees IsUnloading and stops instead of opening an offer
		// on the new day.
		if (scene)
		{
			GameManager.Instance.unloading = true;
			Object.Destroy(scene);
		}
		// This closes any open offer or details view and drops the backup, so each day starts with
		// no overlay.
		OverlayManager.Instance.CloseOverlay(false);
		scene = new GameObject("Scene");
		// GameManager is added first so that its Awake sets GameManager.Instance before the
		// hermit's OnLoad. The plugin's OnLoad patch reads the scene through that field.
		scene.AddComponent<GameManager>();
		var hermit = new GameObject("Hermit");
		hermit.transform.SetParent(scene.transform);
		hermit.AddComponent<GuestHermit>().OnLoad();
	}

	private void Frames(int count, bool dialogue, bool overlay)
	{
		DialogueManager.Instance.SetDialogue(dialogue);
		if (overlay) OverlayManager.Instance.Open(otherOverlay);
		// The dialogue and overlay states stay set for all count frames, then both are reset so
		// the next action starts from a clear map.
		for (int frame = 0; frame < count; frame++) MonoBehaviour.RunFrame();
		DialogueManager.Instance.SetDialogue(false);
		if (overlay) OverlayManager.Instance.CloseOverlay(false);
	}

	private void Show()
	{
		// If the hermit is missing, it was destroyed or never loaded. If it is inactive, the
		// plugin has hidden it while it waits for the map to be free.
		Transform hermit = scene ? scene.transform.Find("Hermit") : null;
		Console.WriteLine("Day " + DaytimeManager.Instance.CurrentDay() + (hermit == null ? ", no hermit" :
			hermit.gameObject.activeSelf ? ", the hermit visits" : ", the hermit waits"));
		GameObject open = OverlayManager.Instance.GetCurrent();
		if (open == Screen.gameObject)
		{
			Console.WriteLine("  " + Screen.title + " (" + Screen.actor + "): " + Screen.text);
			UICardUnit[] cards = Screen.GetCards();
			for (int index = 0; index < cards.Length; index++) Console.WriteLine("  card " + (index + 1) + ": " + cards[index].text + ", " + cards[index].cost);
			Console.WriteLine("  reroll " + (Screen.CanReroll() ? "on" : "off") + ", decline: " + Screen.cancelLabel
				+ ", keywords at x " + Screen.transform.Find("Panel/Keywords").localPosition.x);
		}
		else if (open == OverlayManager.Instance.GetOverlaySelection())
		{
			Transform details = open.transform.Find("Details");
			Console.WriteLine("  details of " + details.GetComponent<UIUnitDetails>().unit.name + (details.Find("Back") ? ", footer: Back" : ""));
		}
		// The selection is printed as parent/name. For example, a card's buy button prints "<unit
		// id>/Buy".
		if (GamepadManager.Instance.selected) Console.WriteLine("  selected: " + GamepadManager.Instance.selected.transform.parent.gameObject.name + "/" + GamepadManager.Instance.selected.name);
		if (UnitManager.Instance.army.Count > 0) Console.WriteLine("  army: " + string.Join(", ", UnitManager.Instance.army.Select(unit => unit.name)));
		if (RaceDataManager.Instance.events.Count > 0) Console.WriteLine("  race events: " + string.Join(", ", RaceDataManager.Instance.events));
	}
}

public static class Program
{
	public static void Main(string[] args)
	{
		// Without an argument, the config folder beside the executable is used. The loop ends at
		// the end of input or when Run returns false after "quit".
		var host = new Host(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config"));
		for (string line; (line = Console.ReadLine()) != null && host.Run(line);) { }
	}
}

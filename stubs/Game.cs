// A plain stand-in of the game, not the real one: the managers, guests, save data and merchant
// screen that the plugin calls or patches, doing that work plainly for the host example.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SuperFantasyKingdom
{
	public enum Races { None, GUILD, Human, Elf, Orc, Dwarf }
	public enum RaceEvent { GUEST_HERMIT, StraightEnding_ENDLESS }

	public class UnitBase : Object
	{
		private readonly string identifier;
		private readonly Races race;
		public UnitBase(string identifier, Races race)
		{
			name = this.identifier = identifier;
			this.race = race;
		}
		public string GetEntityIdentifier() => identifier;
		public Races GetRace() => race;
	}

	public sealed class Unit(string identifier, Races race) : UnitBase(identifier, race);

	public sealed class ResourceAmount(string resource, int amount)
	{
		public override string ToString() => amount + " " + resource;
	}

	public sealed class DaytimeManager
	{
		public static DaytimeManager Instance = new();
		public int day;
		public int CurrentDay() => day;
	}

	public sealed class MainManager
	{
		public static MainManager Instance = new();
		public bool challenge;
		public int seed = 1;
		public bool IsChallenge() => challenge;
	}

	public sealed class GameManager : MonoBehaviour
	{
		public static GameManager Instance;
		public bool unloading, gameOver, forcedPause;
		private void Awake() => Instance = this;
		public bool IsUnloading() => unloading;
		public bool IsGameOver() => gameOver;
		public bool IsGameRunning() => !gameOver && !unloading;
		public bool IsForcedPause() => forcedPause;
		public int GetSeed() => MainManager.Instance.seed;
	}

	public sealed class GameCamera
	{
		public static GameCamera Instance = new();
		public bool cutscene;
		public bool IsCutscene() => cutscene;
	}

	public sealed class DialogueBox : MonoBehaviour { }

	public sealed class DialogueManager
	{
		public static DialogueManager Instance = new();
		private readonly DialogueBox dialogueBox = new GameObject("DialogueBox").AddComponent<DialogueBox>();
		private bool inDialogue;
		public DialogueManager() => dialogueBox.gameObject.SetActive(false);
		public bool IsInDialogue() => inDialogue;
		public void SetDialogue(bool open)
		{
			inDialogue = open;
			dialogueBox.gameObject.SetActive(open);
		}
	}

	public sealed class UIManager
	{
		public static UIManager Instance = new();
		public bool IsWorldInteractable() => !OverlayManager.Instance.IsOpen();
	}

	public sealed class WorldManager
	{
		public static WorldManager Instance = new();
		private Guest guest;
		public Guest GetGuest() => guest;
		public void SetGuest(Guest value) => guest = value;
	}

	public sealed class UnlockedUnitsManager
	{
		public static UnlockedUnitsManager Instance = new();
		public readonly List<string> unlocked = new(), banned = new();
		public List<string> GetUnlocked() => unlocked;
		public List<string> GetBannedUnits() => banned;
	}

	public sealed class RaceManager
	{
		public static RaceManager Instance = new();
		public Races race = Races.Human;
		public Races GetRace() => race;
	}

	public sealed class AddressablesManager
	{
		public static AddressablesManager Instance = new();
		public readonly Dictionary<string, Unit> units = new();
		public Unit GetUnit(string key) => key != null && units.TryGetValue(key, out Unit unit) ? unit : null;
	}

	public sealed class UnitManager
	{
		public static UnitManager Instance = new();
		public int capacity = 10;
		public readonly List<Unit> army = new();
		public bool CanAddUnit(Unit unit, bool free, bool notify) => army.Count < capacity;
	}

	public sealed class RaceDataManager
	{
		public static RaceDataManager Instance = new();
		public readonly List<RaceEvent> events = new();
		public void AddRaceEvent(RaceEvent raceEvent) => events.Add(raceEvent);
	}

	public sealed class GamepadManager
	{
		public static GamepadManager Instance = new();
		public GameObject selected;
		public void SetGameObjectToSelect(GameObject target, bool force) => selected = target;
	}

	public sealed class SettingsManager
	{
		public static SettingsManager Instance = new();
		public string GetProfile() => "Profile 1";
	}

	public static class Helper
	{
		public static string GenerateHash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
	}

	public sealed class GameData
	{
		public string runID, kingdom, lastPlayed, hash;
		public int day;
	}

	/// <summary>Keeps one save in memory: Save writes it, Load applies it (or starts a new run when there is none).</summary>
	public sealed class GameDataManager
	{
		public static GameDataManager Instance = new();
		private GameData m_GameData;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public GameData GenerateGameData()
		{
			var data = new GameData
			{
				runID = "run" + MainManager.Instance.seed, kingdom = RaceManager.Instance.GetRace().ToString(),
				day = DaytimeManager.Instance.CurrentDay() - 1, lastPlayed = DateTime.UtcNow.ToString("O")
			};
			data.hash = Helper.GenerateHash(data.runID + data.kingdom + data.day + string.Join(",", UnitManager.Instance.army.Select(unit => unit.name)));
			return data;
		}

		public void Save() => m_GameData = GenerateGameData();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Load() => DaytimeManager.Instance.day = m_GameData == null ? 0 : m_GameData.day + 1;
	}

	public sealed class DialogueCollection(string actor)
	{
		public string GetActor() => actor;
	}

	public class Guest : MonoBehaviour
	{
		protected DialogueCollection dialogueCollection = new("Guest");
		public DialogueCollection GetDialogueCollection() => dialogueCollection;

		/// <summary>The plain ending of a guest's dialogue: the guest leaves the map.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void OnDialogOver(bool b) => Object.Destroy(gameObject);

		protected void OnDestroy()
		{
			if (WorldManager.Instance.GetGuest() == this) WorldManager.Instance.SetGuest(null);
		}
	}

	/// <summary>Visits on Day 2 only; on any other day its OnLoad destroys it.</summary>
	public sealed class GuestHermit : Guest
	{
		private LocalizedString stringTitle = new("The Hermit");
		private LocalizedString stringDesc = new("Wanderers of other peoples wait in my woods.");
		private LocalizedString stringCancel = new("Leave");
		private System.Random random;

		public GuestHermit() => dialogueCollection = new DialogueCollection("Hermit");

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnLoad()
		{
			random = new System.Random(MainManager.Instance.seed);
			if (DaytimeManager.Instance.CurrentDay() != 2) Object.Destroy(gameObject);
			else WorldManager.Instance.SetGuest(this);
		}

		/// <summary>The hermit's own ending: its recruit screen, drawn at random from the keys CheckUnit allows.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnDialogOver(bool b)
		{
			WorldManager.Instance.SetGuest(null);
			UIOverlayMerchant screen = OverlayManager.Instance.GetMerchantScreen();
			screen.Init(stringTitle.GetLocalizedString());
			screen.SetActor(GetDialogueCollection().GetActor());
			screen.SetText(stringDesc.GetLocalizedString());
			screen.SetCompareUnits(true);
			screen.Units(DrawUnit, GetPrice, true, true);
			screen.AllowReroll(null, null, 0);
			screen.SetCancel(stringCancel.GetLocalizedString(), _ => RaceDataManager.Instance.AddRaceEvent(RaceEvent.GUEST_HERMIT), false);
			screen.Display();
		}

		private Unit DrawUnit()
		{
			List<string> keys = UnlockedUnitsManager.Instance.GetUnlocked().Where(CheckUnit).ToList();
			return keys.Count == 0 ? null : AddressablesManager.Instance.GetUnit(keys[random.Next(keys.Count)]);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool CheckUnit(string key) => AddressablesManager.Instance.GetUnit(key) && !UnlockedUnitsManager.Instance.GetBannedUnits().Contains(key);

		private ResourceAmount[] GetPrice(Unit unit) => new[] { new ResourceAmount("Gold", 40) };
	}
}

namespace SuperFantasyKingdom.UI
{
	internal static class Hierarchy
	{
		internal static GameObject Child(Transform parent, string name)
		{
			var child = new GameObject(name);
			child.transform.SetParent(parent);
			return child;
		}
	}

	public sealed class UIUnitDetails : MonoBehaviour
	{
		public UnitBase unit;
	}

	public sealed class UIEffectKeywordDictionary : MonoBehaviour { }

	public class UICard : MonoBehaviour
	{
		public float width = 200f;
	}

	public sealed class UICardUnit : UICard
	{
		public UnitBase unit;
		public string text, cost;

		/// <summary>With comparison the card also tells the unit's race and how many of it the army holds.</summary>
		public void Show(UnitBase shown, bool compare)
		{
			unit = shown;
			string id = shown.GetEntityIdentifier();
			text = compare ? id + " (" + shown.GetRace() + ", owned " + UnitManager.Instance.army.Count(owned => owned.GetEntityIdentifier() == id) + ")" : id;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Details() => OverlayManager.Instance.ShowDetails(unit);

		public Button GetCardButton() => GetComponent<Button>();
	}

	/// <summary>One overlay is shown at a time; the unit details view keeps the overlay it replaced as its backup.</summary>
	public sealed class OverlayManager
	{
		public static OverlayManager Instance = new();
		private readonly UIOverlayMerchant merchant;
		private readonly GameObject selection = new("Selection");
		private GameObject current, backup;
		public bool minimized;

		public OverlayManager()
		{
			merchant = new GameObject("Merchant").AddComponent<UIOverlayMerchant>();
			merchant.gameObject.SetActive(false);
			Hierarchy.Child(selection.transform, "Details").AddComponent<UIUnitDetails>();
			selection.SetActive(false);
		}

		public UIOverlayMerchant GetMerchantScreen() => merchant;
		public GameObject GetOverlaySelection() => selection;
		public GameObject GetCurrent() => current;
		public bool IsOpen() => current != null;
		public bool HasMinimizedOverlay() => minimized;

		public void Open(GameObject overlay)
		{
			current?.SetActive(false);
			current = overlay;
			overlay.SetActive(true);
		}

		public void CloseOverlay(bool instant)
		{
			current?.SetActive(false);
			current = backup = null;
		}

		public void ShowDetails(UnitBase unit)
		{
			backup = current;
			Open(selection);
			selection.GetComponentInChildren<UIUnitDetails>().unit = unit;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ShowBackup()
		{
			if (backup == null) return;
			Open(backup);
			backup = null;
		}
	}

	/// <summary>
	/// Shows up to three cards drawn through the draw callback, with a buy button each, a reroll
	/// button and a cancel; the host presses them through Buy, Reroll, Banish and Cancel.
	/// </summary>
	public sealed class UIOverlayMerchant : MonoBehaviour
	{
		private const int Slots = 3;
		private UIEffectKeywordDictionary keywordDictionary;
		private CanvasGroup rerollButton;
		private Transform cards;
		private int m_PossibleItemAmount, m_Bans, m_BansAllowed;
		private Action<int, ResourceAmount[]> m_Callback;
		private Func<Unit> m_GetUnitCallback;
		private Func<Unit, ResourceAmount[]> m_GetCostCallback;
		private Action<UIOverlayMerchant> m_OnReroll, m_OnCancel;
		private readonly List<string> m_ChosenUnits = new();
		private bool m_UseCardSelectCallback, m_Unique, m_ShowCosts, m_CompareUnits, m_AllowReroll;
		public string title, text, actor, cancelLabel;

		private void Awake()
		{
			cards = Hierarchy.Child(transform, "Panel").transform;
			keywordDictionary = Hierarchy.Child(cards, "Keywords").AddComponent<UIEffectKeywordDictionary>();
			GameObject button = Hierarchy.Child(Hierarchy.Child(Hierarchy.Child(cards, "Buttons").transform, "Reroll").transform, "Button");
			rerollButton = button.AddComponent<CanvasGroup>();
			cards = Hierarchy.Child(cards, "Cards").transform;
		}

		public UICardUnit[] GetCards() => cards.GetComponentsInChildren<UICardUnit>().ToArray();
		public bool CanReroll() => rerollButton.interactable && rerollButton.blocksRaycasts;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Init(string title)
		{
			this.title = title;
			text = actor = cancelLabel = null;
			m_Callback = null;
			m_GetUnitCallback = null;
			m_OnReroll = m_OnCancel = null;
			m_UseCardSelectCallback = m_CompareUnits = m_AllowReroll = false;
			m_BansAllowed = 0;
			ClearCards();
			rerollButton.interactable = rerollButton.blocksRaycasts = true;
			rerollButton.alpha = 1f;
		}

		public void SetActor(string value) => actor = value;
		public void SetText(string value) => text = value;
		public void SetUseCardSelectCallback(bool value) => m_UseCardSelectCallback = value;
		public void SetCallback(Action<int, ResourceAmount[]> callback) => m_Callback = callback;
		public void SetCompareUnits(bool value) => m_CompareUnits = value;
		/// <summary>How many cards may be banned for good (added to the banned units) on this screen.</summary>
		public void CanBan(int bans, string title, string text, string confirm) => m_BansAllowed = bans;

		public void Units(Func<Unit> getUnit, Func<Unit, ResourceAmount[]> getCost, bool unique, bool showCosts)
		{
			m_GetUnitCallback = getUnit;
			m_GetCostCallback = getCost;
			m_Unique = unique;
			m_ShowCosts = showCosts;
			m_PossibleItemAmount = UnlockedUnitsManager.Instance.GetUnlocked().Count;
		}

		public void AllowReroll(string label, Action<UIOverlayMerchant> onReroll, int price)
		{
			m_AllowReroll = true;
			m_OnReroll = onReroll;
		}

		public void SetCancel(string label, Action<UIOverlayMerchant> onCancel, bool confirm)
		{
			cancelLabel = label;
			m_OnCancel = onCancel;
		}

		public void Display()
		{
			GenerateUnits(false);
			OverlayManager.Instance.Open(gameObject);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void GenerateUnits(bool reroll)
		{
			ClearCards();
			for (int tries = 0; m_ChosenUnits.Count < Slots && tries < Slots * 10; tries++)
			{
				Unit unit = m_GetUnitCallback();
				if (!unit) break;
				if (m_Unique && m_ChosenUnits.Contains(unit.GetEntityIdentifier())) continue;
				m_ChosenUnits.Add(unit.GetEntityIdentifier());
				AddBuyButton(AddUnit(unit).GetComponent<UICardUnit>());
			}
			UpdateRerollsLeft();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public GameObject AddUnit(UnitBase unit)
		{
			GameObject card = Hierarchy.Child(cards, unit.GetEntityIdentifier());
			card.AddComponent<Button>();
			UICardUnit view = card.AddComponent<UICardUnit>();
			view.Show(unit, m_CompareUnits);
			if (m_ShowCosts) view.cost = string.Join(", ", m_GetCostCallback((Unit)unit).Select(cost => cost.ToString()));
			card.transform.localPosition = new Vector3((cards.childCount - 1) * view.width, 0f, 0f);
			return card;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Transform AddBuyButton(UICard spawned)
		{
			GameObject buy = Hierarchy.Child(spawned.transform, "Buy");
			buy.AddComponent<Button>().onClick.AddListener(() => Buy((UICardUnit)spawned));
			return buy.transform;
		}

		private void Buy(UICardUnit card)
		{
			var unit = (Unit)card.unit;
			ResourceAmount[] costs = m_GetCostCallback(unit);
			UnitManager.Instance.army.Add(unit);
			if (m_UseCardSelectCallback) m_Callback?.Invoke(m_ChosenUnits.IndexOf(unit.GetEntityIdentifier()), costs);
			OverlayManager.Instance.CloseOverlay(false);
		}

		/// <summary>Takes the card off this screen; while bans are allowed its unit is also banned.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Banish(int index)
		{
			UICardUnit card = GetCards()[index];
			Object.Destroy(card.gameObject);
			m_Bans++;
			if (m_BansAllowed <= 0) return;
			m_BansAllowed--;
			UnlockedUnitsManager.Instance.banned.Add(card.unit.GetEntityIdentifier());
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Reroll(bool doChangeInventory, bool storeReroll, bool pay, bool free)
		{
			if (storeReroll) m_OnReroll?.Invoke(this);
			if (doChangeInventory) GenerateUnits(true);
		}

		/// <summary>A reroll is offered while more items are possible than the screen shows.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UpdateRerollsLeft()
		{
			bool can = m_AllowReroll && m_PossibleItemAmount > m_ChosenUnits.Count;
			rerollButton.interactable = rerollButton.blocksRaycasts = can;
			rerollButton.alpha = can ? 1f : 0.6f;
		}

		public void Cancel()
		{
			m_OnCancel?.Invoke(this);
			OverlayManager.Instance.CloseOverlay(false);
		}

		private void ClearCards()
		{
			foreach (Transform card in Enumerable.Range(0, cards.childCount).Select(cards.GetChild).ToList()) Object.Destroy(card.gameObject);
			m_ChosenUnits.Clear();
			m_Bans = 0;
		}
	}
}

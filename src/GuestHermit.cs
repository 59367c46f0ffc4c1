/*
 * Keeps the hermit guest alive on scheduled repeat days, then opens a recruit offer on the
 * merchant screen once the map is free. The Destroy call in the hermit's OnLoad is rerouted to
 * ReleaseOrQueue, which parks the guest and starts WaitForMap. WaitForMap builds a seeded
 * OfferDeck and sets ResolveRecruitment as the screen callback. The card, reroll and purchase
 * patches act only when they see that callback or a draw delegate whose target is a RepeatOffer.
 * Native hermit rerolls are narrowed through NativeDraw.Allowed, and static fields carry the
 * queued scene, parked guest and inspected card between patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeeklyHermit;

[BepInPlugin(PluginId, "Weekly Hermit", "0.1.8")]
public sealed class WeeklyHermitPlugin : BaseUnityPlugin
{
	private const string PluginId = "calsatro.superfantasykingdom.weeklyhermit";
	private Harmony harmony;
	/// <summary>
	/// These accessors read the hermit's private title, description and decline strings, which are
	/// reused to label the repeat offer screen.
	/// </summary>
	private static readonly AccessTools.FieldRef<GuestHermit, LocalizedString> Title = AccessTools.FieldRefAccess<GuestHermit, LocalizedString>("stringTitle");
	private static readonly AccessTools.FieldRef<GuestHermit, LocalizedString> Description = AccessTools.FieldRefAccess<GuestHermit, LocalizedString>("stringDesc");
	private static readonly AccessTools.FieldRef<GuestHermit, LocalizedString> Decline = AccessTools.FieldRefAccess<GuestHermit, LocalizedString>("stringCancel");
	/// <summary>
	/// WaitForMap reads the dialogue box so it can hold off while a box is still visible.
	/// </summary>
	private static readonly AccessTools.FieldRef<DialogueManager, DialogueBox> ActiveBox = AccessTools.FieldRefAccess<DialogueManager, DialogueBox>("dialogueBox");
	private static readonly AccessTools.FieldRef<UIOverlayMerchant, UIEffectKeywordDictionary> Keywords = AccessTools.FieldRefAccess<UIOverlayMerchant, UIEffectKeywordDictionary>("keywordDictionary");
	/// <summary>
	/// On repeat screens this is overwritten with the current eligible count, and
	/// RepeatRerollAvailability reads it back to decide whether rerolling is possible.
	/// </summary>
	private static readonly AccessTools.FieldRef<UIOverlayMerchant, int> PossibleItemAmount = AccessTools.FieldRefAccess<UIOverlayMerchant, int>("m_PossibleItemAmount");
	/// <summary>
	/// Comparing this callback with ResolveRecruitment tells a repeat screen apart from other uses
	/// of the merchant overlay.
	/// </summary>
	private static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<int, ResourceAmount[]>> MerchantCallback = AccessTools.FieldRefAccess<UIOverlayMerchant, Action<int, ResourceAmount[]>>("m_Callback");
	private static ConfigEntry<bool> enableRepeatVisits;
	private static ConfigEntry<int> interval, firstReturnDay, recruitChoices;
	/// <summary>
	/// This scene already has a parked guest, so a second queue in it is blocked and a later
	/// Destroy of that same guest is skipped.
	/// </summary>
	private static GameManager queuedScene;
	private static GameObject retainedGuest;
	/// <summary>
	/// This card's details view was opened from a repeat screen, so focus can return to it.
	/// </summary>
	private static UICardUnit inspectedCard;
	private void Awake()
	{
		string gameVersion = Application.version;
		// Version compares each component as an integer, so "0.8.071" becomes 0.8.71. A game
		// version of 0.8.1 is older and logs nothing, 0.9.0 is newer and warns, and an unparseable
		// string also warns.
		if (!Version.TryParse(gameVersion, out Version version) ||
			version > new Version("0.8.071")) Logger.LogWarning(
			"Super Fantasy Kingdom " + gameVersion +
			" is untested for this mod. Last tested on 0.8.071. " +
			"If you encounter an issue while playing with this mod, report it at " +
			"https://weekly-hermit.example/issues");

		enableRepeatVisits = Config.Bind("Schedule", "EnableRepeatVisits", true,
			"Allow additional Hermit visits in standard runs.");
		interval = Config.Bind("Schedule", "IntervalDays", 7,
			new ConfigDescription("Days between repeat visits in a standard run.",
			new AcceptableValueRange<int>(1, 365)));
		// The range only keeps values within 0–365; Schedule.IsRepeat decides what 0, 1 and 2
		// mean.
		firstReturnDay = Config.Bind("Schedule", "FirstReturnDay", 0,
			new ConfigDescription("First repeat day (3–365). Use 0 for Day 2 plus the interval. Values 1 and 2 also use automatic timing.",
			new AcceptableValueRange<int>(0, 365)));
		// The cap is 3, and RefillShortOffer checks for fewer than 3 choices to detect a short
		// offer.
		recruitChoices = Config.Bind("Recruitment", "RecruitChoices", 3,
			new ConfigDescription("Maximum candidates per repeat visit, including its rerolls.",
			new AcceptableValueRange<int>(1, 3)));
		Checkpoint.Log = Logger;
		harmony = new Harmony(PluginId);
		harmony.PatchAll(typeof(WeeklyHermitPlugin).Assembly);
	}
	/// <summary>
	/// Unpatching and clearing the statics means no parked guest, scene or card stays referenced
	/// afterwards.
	/// </summary>
	private void OnDestroy()
	{
		harmony?.UnpatchSelf();
		queuedScene = null;
		retainedGuest = null;
		inspectedCard = null;
	}
	[HarmonyPatch(typeof(GuestHermit), "OnLoad")]
	private static class HermitLoad
	{
		/// <summary>
		/// Each Object.Destroy call in the hermit's OnLoad becomes a ReleaseOrQueue call with the
		/// same argument.
		/// </summary>
		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			Action<Object> destroy = Object.Destroy;
			Action<Object> release = ReleaseOrQueue;
			return Transpilers.MethodReplacer(instructions, destroy.Method, release.Method);
		}
		static void ReleaseOrQueue(Object target)
		{
			int day = DaytimeManager.Instance.CurrentDay();
			GameManager scene = GameManager.Instance;
			// A repeated Destroy of the guest already parked in this scene is ignored, so the
			// waiting coroutine still finds it alive.
			if (scene == queuedScene && target == retainedGuest) return;
			if (target is GameObject guest && Schedule.IsRepeat(day, interval.Value,
				MainManager.Instance.IsChallenge(), enableRepeatVisits.Value,
				firstReturnDay.Value) && !Checkpoint.Resolved &&
				scene != queuedScene && guest.TryGetComponent(
				out GuestHermit hermit))
			{
				queuedScene = scene;
				retainedGuest = guest;
				// The guest is deactivated rather than destroyed, which keeps its GuestHermit
				// usable by WaitForMap.
				guest.SetActive(false);
				scene.StartCoroutine(WaitForMap(scene, day, hermit));
			}
			else Object.Destroy(target);
		}
	}
	[HarmonyPatch(typeof(GuestHermit), "OnDialogOver")]
	private static class NativeEncounter
	{
		/// <summary>
		/// With eligible recruits the hermit's own ending runs. With none, the base Guest ending
		/// runs instead and the hermit's version is skipped.
		/// </summary>
		static bool Prefix(GuestHermit __instance, bool b)
		{
			if (EligibleUnits(__instance).Count > 0) return true;
			NativeDialogue.Complete(__instance, b);
			return false;
		}
	}
	[HarmonyPatch]
	private static class NativeDialogue
	{
		/// <summary>
		/// Harmony fills this stub with the unpatched body of Guest.OnDialogOver, so it can be
		/// called directly on a hermit. NoInlining keeps callers bound to the filled stub.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[HarmonyReversePatch(HarmonyReversePatchType.Original)]
		[HarmonyPatch(typeof(Guest), "OnDialogOver")]
		internal static void Complete(Guest instance, bool b) => throw new
			NotSupportedException("Reverse patch was not installed.");
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "GenerateUnits")]
	private static class NativeDraw
	{
		/// <summary>
		/// Allowed is non-null only while the original GenerateUnits runs for a hermit reroll, and
		/// NativeEligibility uses it to restrict CheckUnit.
		/// </summary>
		internal static HashSet<string> Allowed;

		/// <summary>
		/// __state saves the previous set, and Allowed is cleared before EligibleUnits runs so
		/// those CheckUnit calls are not narrowed. Repeat offers target a RepeatOffer, not a
		/// GuestHermit, so they pass through unchanged.
		/// </summary>
		static bool Prefix(Func<Unit> ___m_GetUnitCallback, bool reroll,
			out HashSet<string> __state)
		{
			__state = Allowed;
			Allowed = null;
			if (!reroll || ___m_GetUnitCallback?.Target is not GuestHermit hermit)
				return true;
			List<Unit> eligible = EligibleUnits(hermit);
			if (eligible.Count == 0)
			{
				OverlayManager.Instance.CloseOverlay(false);
				return false;
			}
			Allowed = new HashSet<string>(eligible.ConvertAll(unit =>
				unit.GetEntityIdentifier()), StringComparer.Ordinal);
			return true;
		}
		/// <summary>
		/// Harmony runs finalizers even when the original throws, so the saved set is put back.
		/// </summary>
		static void Finalizer(HashSet<string> __state) => Allowed = __state;
	}
	[HarmonyPatch(typeof(GuestHermit), "CheckUnit")]
	private static class NativeEligibility
	{
		/// <summary>
		/// A false return skips the original and leaves the result false; a true return lets the
		/// original decide. Blank keys always fail. While Allowed is set, unresolvable keys and
		/// units outside the set also fail, and the rest still face the original check.
		/// </summary>
		static bool Prefix(string __0)
		{
			if (string.IsNullOrWhiteSpace(__0)) return false;
			if (NativeDraw.Allowed == null) return true;
			Unit definition = AddressablesManager.Instance.GetUnit(__0);
			return definition && NativeDraw.Allowed.Contains(
				definition.GetEntityIdentifier());
		}
	}
	/// <summary>
	/// The merchant's draw delegate targets this object, which is the marker ActiveRepeatOffer
	/// looks for. The hermit is kept so eligibility can be re-read on each reroll.
	/// </summary>
	private sealed class RepeatOffer
	{
		private readonly GuestHermit hermit;
		internal readonly OfferDeck<Unit> Deck;
		internal RepeatOffer(GuestHermit hermit, OfferDeck<Unit> deck)
		{
			this.hermit = hermit;
			Deck = deck;
		}
		internal Unit Draw() => Deck.Draw();
		internal List<Unit> ReadEligible() => EligibleUnits(hermit);
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "Init")]
	private static class ResetRecruitSpacing
	{
		/// <summary>
		/// The merchant screen is reused, so spacing is switched off at every Init; WaitForMap
		/// binds it again after Display.
		/// </summary>
		static void Prefix(UIOverlayMerchant __instance)
		{
			RecruitCardSpacing spacing = __instance.GetComponent<RecruitCardSpacing>();
			if (spacing) spacing.enabled = false;
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "AddUnit")]
	private static class CompareRecruits
	{
		static void Postfix(UIOverlayMerchant __instance, UnitBase unit,
			GameObject __result)
		{
			if (__result && MerchantCallback(__instance) == ResolveRecruitment)
				RecruitCardPresentation.Apply(__result.GetComponent<UICardUnit>(), unit);
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "Reroll", new[] { typeof(bool),
		typeof(bool), typeof(bool), typeof(bool) })]
	private static class RefreshRepeatPool
	{
		// Only inventory-changing rerolls of a repeat offer are handled here. If the deck refuses
		// a store reroll, the button is disabled and the original is skipped. Otherwise the deck
		// reshuffles from the current eligible list before the original draws.
		static bool Prefix(UIOverlayMerchant __instance, bool doChangeInventory,
			bool storeReroll, Func<Unit> ___m_GetUnitCallback)
		{
			if (!doChangeInventory) return true;
			RepeatOffer offer = ActiveRepeatOffer(__instance, ___m_GetUnitCallback);
			if (offer == null) return true;
			List<Unit> eligible = offer.ReadEligible();
			PossibleItemAmount(__instance) = eligible.Count;
			if (storeReroll && !offer.Deck.CanReroll(eligible.Count))
			{
				DisableReroll(__instance);
				return false;
			}
			offer.Deck.Shuffle(eligible);
			return true;
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "UpdateRerollsLeft")]
	private static class RepeatRerollAvailability
	{
		/// <summary>
		/// This runs after the game recounts rerolls, so the deck's limit overrides any reroll the
		/// game would still allow.
		/// </summary>
		static void Postfix(UIOverlayMerchant __instance, Func<Unit> ___m_GetUnitCallback,
			int ___m_PossibleItemAmount)
		{
			RepeatOffer offer = ActiveRepeatOffer(__instance, ___m_GetUnitCallback);
			if (offer != null && !offer.Deck.CanReroll(___m_PossibleItemAmount))
				DisableReroll(__instance);
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "Banish")]
	private static class RefillShortOffer
	{
		/// <summary>
		/// With fewer than three choices, once every chosen card is banned, a reroll refills the
		/// screen. storeReroll is false here, so RefreshRepeatPool skips the CanReroll check.
		/// </summary>
		static void Postfix(UIOverlayMerchant __instance, Func<Unit> ___m_GetUnitCallback,
			List<string> ___m_ChosenUnits, int ___m_Bans)
		{
			RepeatOffer offer = ActiveRepeatOffer(__instance, ___m_GetUnitCallback);
			if (offer != null && offer.Deck.Choices < 3 && ___m_Bans ==
				___m_ChosenUnits.Count) __instance.Reroll(true, false, false, true);
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), "AddBuyButton")]
	private static class BindPurchase
	{
		static void Postfix(UIOverlayMerchant __instance, UICard spawned, Transform __result)
		{
			if (spawned is UICardUnit && MerchantCallback(__instance) ==
				ResolveRecruitment)
				spawned.gameObject.AddComponent<RecruitPurchase>().Button =
					__result.GetComponent<Button>();
		}
	}
	[HarmonyPatch(typeof(UICardUnit), "Details")]
	private static class InspectRecruit
	{
		/// <summary>
		/// An inactive card means Details has opened its view. Only then, and only on a repeat
		/// screen, is the card remembered and a footer attached. Passing true lets the merchant be
		/// found while the card is inactive.
		/// </summary>
		static void Postfix(UICardUnit __instance)
		{
			UIOverlayMerchant merchant = __instance.GetComponentInParent<
				UIOverlayMerchant>(true);
			if (!merchant || __instance.gameObject.activeInHierarchy ||
				MerchantCallback(merchant) != ResolveRecruitment) return;
			inspectedCard = __instance;
			OverlayManager overlays = OverlayManager.Instance;
			UIUnitDetails details = overlays.GetOverlaySelection()
				.GetComponentInChildren<UIUnitDetails>();
			if (details) details.gameObject.AddComponent<RecruitDetailsFooter>()
				.Bind(overlays);
		}
	}
	[HarmonyPatch(typeof(OverlayManager), "ShowBackup")]
	private static class ReturnToRecruit
	{
		/// <summary>
		/// Once the card is visible again, the gamepad selects its stored buy button, falling back
		/// to the card's own button. The reference is cleared in every case.
		/// </summary>
		static void Postfix()
		{
			if (inspectedCard && inspectedCard.gameObject.activeInHierarchy)
			{
				RecruitPurchase marker = inspectedCard.GetComponent<RecruitPurchase>();
				Button button = marker ? marker.Button : inspectedCard.GetCardButton();
				if (button && button.isActiveAndEnabled && button.IsInteractable())
					GamepadManager.Instance.SetGameObjectToSelect(
						button.gameObject, true);
			}
			inspectedCard = null;
		}
	}
	/// <summary>
	/// This ignores its arguments and resolves the checkpoint, and its identity is also the marker
	/// for repeat screens.
	/// </summary>
	private static void ResolveRecruitment(int id, ResourceAmount[] costs) =>
		Checkpoint.Resolve();
	private static RepeatOffer ActiveRepeatOffer(UIOverlayMerchant merchant,
		Func<Unit> draw) => MerchantCallback(merchant) == ResolveRecruitment &&
		draw?.Target is RepeatOffer offer ? offer : null;
	/// <summary>
	/// The reroll button is found by a fixed child path and its CanvasGroup is dimmed and made
	/// unclickable.
	/// </summary>
	private static void DisableReroll(UIOverlayMerchant screen)
	{
		CanvasGroup button = screen.transform.Find("Panel/Buttons/Reroll/Button")
			.GetComponent<CanvasGroup>();
		button.blocksRaycasts = false;
		button.interactable = false;
		button.alpha = 0.6f;
	}
	/// <summary>
	/// CheckUnit is bound to this hermit, so its patched check runs for each key. The implicit bool
	/// turns a missing Unity object into a real null. The last filter keeps only units whose race
	/// differs from the player's, is not None, and that UnitManager would accept.
	/// </summary>
	private static List<Unit> EligibleUnits(GuestHermit hermit)
	{
		var checkUnit = AccessTools.MethodDelegate<Func<string, bool>>(
			AccessTools.DeclaredMethod(typeof(GuestHermit), "CheckUnit"), hermit);
		UnlockedUnitsManager unlocked = UnlockedUnitsManager.Instance;
		Races race = RaceManager.Instance.GetRace();
		return RecruitmentPool.Read<Unit>(unlocked.GetUnlocked(),
			unlocked.GetBannedUnits(), key =>
			{
				Unit definition = AddressablesManager.Instance.GetUnit(key);
				return definition ? definition : null;
			}, unit => unit.GetEntityIdentifier(), checkUnit,
			unit => unit.GetRace() != race && unit.GetRace() != Races.None &&
				UnitManager.Instance.CanAddUnit(unit, false, false));
	}
	/// <summary>
	/// Each pass waits for the end of the frame. The coroutine quits if the hermit is gone, the
	/// scene unloads, the game ends or the day changes, and it proceeds once MapHandoff allows.
	/// </summary>
	private static IEnumerator WaitForMap(GameManager scene, int day,
		GuestHermit hermit)
	{
		var handoff = new MapHandoff();
		var afterUpdates = new WaitForEndOfFrame();
		while (true)
		{
			yield return afterUpdates;
			if (!hermit || scene.IsUnloading() || scene.IsGameOver() ||
				DaytimeManager.Instance.CurrentDay() != day) yield break;
			DialogueManager dialogue = DialogueManager.Instance;
			DialogueBox dialogueBox = ActiveBox(dialogue);
			// The map counts as available only when the game is running, not force-paused, not in
			// a cutscene, shows no dialogue or visible box, and allows world interaction.
			bool available = scene.IsGameRunning() && !scene.IsForcedPause() &&
				!GameCamera.Instance.IsCutscene() && !dialogue.IsInDialogue() &&
				(!dialogueBox || !dialogueBox.gameObject.activeInHierarchy) &&
				UIManager.Instance.IsWorldInteractable();
			OverlayManager overlays = OverlayManager.Instance;
			if (handoff.CanOpen(available,
				WorldManager.Instance.GetGuest() != null, overlays.IsOpen(),
				overlays.HasMinimizedOverlay())) break;
		}
		var getUnitCost = AccessTools.MethodDelegate<Func<Unit, ResourceAmount[]>>(
			AccessTools.DeclaredMethod(typeof(GuestHermit), "GetPrice"), hermit);
		List<Unit> eligible = EligibleUnits(hermit);
		// Eligibility is re-read after the wait, and nothing opens if no recruit qualifies.
		if (eligible.Count == 0) yield break;
		var offer = new RepeatOffer(hermit, new OfferDeck<Unit>(scene.GetSeed(),
			day, eligible, recruitChoices.Value));
		UIOverlayMerchant screen = OverlayManager.Instance.GetMerchantScreen();
		screen.Init(Title(hermit).GetLocalizedString());
		screen.SetActor(hermit.GetDialogueCollection().GetActor());
		screen.SetText(Description(hermit).GetLocalizedString());
		// Init runs first and resets the reused screen. The callback set next is what the AddUnit
		// and AddBuyButton patches check when Units creates the cards.
		screen.SetUseCardSelectCallback(true);
		screen.SetCallback(ResolveRecruitment);
		// Bans are disabled, and every card is drawn through offer.Draw.
		screen.CanBan(0, "", "", "");
		screen.Units(offer.Draw, getUnitCost, true, true);
		PossibleItemAmount(screen) = eligible.Count;
		screen.AllowReroll(null, null, 0);
		// Declining records the race event and resolves the checkpoint, so ReleaseOrQueue queues
		// no further visit.
		screen.SetCancel(Decline(hermit).GetLocalizedString(), _ =>
		{
			RaceDataManager.Instance.AddRaceEvent(RaceEvent.StraightEnding_ENDLESS);
			Checkpoint.Resolve();
		}, false);
		screen.Display();
		(screen.GetComponent<RecruitCardSpacing>() ??
			screen.gameObject.AddComponent<RecruitCardSpacing>())
			.Bind(Keywords(screen));
	}
}
/// <summary>
/// This marker sits on a repeat-screen unit card and holds its buy button, which ReturnToRecruit
/// reselects.
/// </summary>
sealed class RecruitPurchase : MonoBehaviour
{
	internal Button Button;
}

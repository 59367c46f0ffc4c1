// The v0.1.0 plugin, an older version kept out of the build (see README); v0.1.8 is src/GuestHermit.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace WeeklyHermit
{
    /// <summary>
    /// The GUID also names the Harmony instance, so UnpatchSelf removes only these patches. All
    /// patch classes share the static fields below, because Harmony patches are static.
    /// </summary>
    [BepInPlugin(PluginId, "Weekly Hermit", "0.1.0")]
    public sealed class WeeklyHermitPlugin : BaseUnityPlugin
    {
        private const string PluginId = "calsatro.superfantasykingdom.weeklyhermit";
        /// <summary>
        /// Field accessors read the hermit's private title, description and decline strings, so the
        /// repeat offer shows the hermit's own texts.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuestHermit, LocalizedString> Title = AccessTools.FieldRefAccess<GuestHermit, LocalizedString>("stringTitle");
        private static readonly AccessTools.FieldRef<GuestHermit, LocalizedString> Description = AccessTools.FieldRefAccess<GuestHermit, LocalizedString>("stringDesc");
        private static readonly AccessTools.FieldRef<GuestHermit, LocalizedString> Decline = AccessTools.FieldRefAccess<GuestHermit, LocalizedString>("stringCancel");
        /// <summary>
        /// WaitForMap reads the private dialogue box, so a box still visible after the dialogue
        /// flag clears keeps the map counted as busy.
        /// </summary>
        private static readonly AccessTools.FieldRef<DialogueManager, DialogueBox> ActiveBox = AccessTools.FieldRefAccess<DialogueManager, DialogueBox>("dialogueBox");
        /// <summary>
        /// The merchant's private callback identifies the plugin's repeat screen. A new delegate to
        /// the static ResolveRecruitment compares equal to the one passed to SetCallback, because
        /// delegates compare by target and method.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<int, ResourceAmount[]>> MerchantCallback = AccessTools.FieldRefAccess<UIOverlayMerchant, Action<int, ResourceAmount[]>>("m_Callback");

        private Harmony harmony;
        /// <summary>
        /// These fields are static so the static patch classes can read them. BepInEx clamps the
        /// value to 1–365 through the acceptable range.
        /// </summary>
        private static ConfigEntry<int> interval;
        /// <summary>
        /// These fields hold the scene whose hermit is being kept and the kept hermit. Together
        /// they allow one retention per scene and make a repeated Destroy of that hermit in that
        /// scene do nothing.
        /// </summary>
        private static GameManager queuedScene;
        private static GameObject retainedGuest;
        /// <summary>
        /// This is the card whose details view is open on the repeat screen. ReturnToRecruit
        /// consumes it and clears it on every ShowBackup.
        /// </summary>
        private static UICardUnit inspectedCard;

        private void Awake()
        {
            interval = Config.Bind("Schedule", "IntervalDays", 7, new ConfigDescription("Days between repeat visits after Day 2 in a standard run.", new AcceptableValueRange<int>(1, 365)));
            Checkpoint.Log = Logger;
            harmony = new Harmony(PluginId);
            // PatchAll applies every [HarmonyPatch] class in the assembly, including the reverse
            // patch in NativeDialogue.
            harmony.PatchAll(typeof(WeeklyHermitPlugin).Assembly);
        }

        private void OnDestroy()
        {
            // The statics are cleared so that a plugin started again does not treat an old scene,
            // hermit or card as its own.
            if (harmony != null) harmony.UnpatchSelf();
            queuedScene = null;
            retainedGuest = null;
            inspectedCard = null;
        }

        [HarmonyPatch(typeof(GuestHermit), "OnLoad")]
        static class HermitLoad
        {
            /// <summary>
            /// Every call to Object.Destroy(Object) inside OnLoad becomes a call to ReleaseOrQueue
            /// with the same argument. The delegates select that exact one-argument overload, and
            /// both methods share its signature, as MethodReplacer needs.
            /// </summary>
            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
            {
                Action<UnityEngine.Object> destroy = UnityEngine.Object.Destroy;
                Action<UnityEngine.Object> guard = ReleaseOrQueue;
                return Transpilers.MethodReplacer(instructions, destroy.Method, guard.Method);
            }

            private static void ReleaseOrQueue(UnityEngine.Object target)
            {
                int day = DaytimeManager.Instance.CurrentDay();
                GameManager scene = GameManager.Instance;
                // OnLoad destroying the same kept hermit again in the same scene is ignored, so
                // the hermit stays alive.
                if (scene == queuedScene && target == retainedGuest) return;

                GameObject guestObject = target as GameObject;
                GuestHermit hermit;
                // The hermit is kept only when all of these hold: the target is a GameObject with
                // a GuestHermit, Schedule marks the day as a repeat visit for the interval and
                // challenge mode, the checkpoint is unresolved, and this scene has not already
                // kept one. ReferenceEquals tests only that the cast succeeded.
                if (!ReferenceEquals(guestObject, null) && Schedule.IsRepeat(day, interval.Value, MainManager.Instance.IsChallenge()) && !Checkpoint.Resolved
                    && scene != queuedScene && guestObject.TryGetComponent(out hermit))
                {
                    queuedScene = scene;
                    retainedGuest = guestObject;
                    // The hermit is hidden instead of destroyed. The wait runs as a coroutine of
                    // the scene's GameManager, so it ends when that component is destroyed. Every
                    // other case destroys the target, as the call in OnLoad did.
                    guestObject.SetActive(false);
                    scene.StartCoroutine(WaitForMap(scene, day, hermit));
                }
                else UnityEngine.Object.Destroy(target);
            }
        }

        [HarmonyPatch(typeof(GuestHermit), "OnDialogOver")]
        static class NativeEncounter
        {
            static bool Prefix(GuestHermit __instance, bool b)
            {
                // With eligible units, the game's own recruit ending runs. With none, it is
                // skipped and only the base Guest ending runs, so no empty recruit screen opens.
                if (WeeklyHermitPlugin.EligibleUnits(__instance).Count != 0) return true;
                NativeDialogue.Complete(__instance, b);
                return false;
            }
        }

        [HarmonyPatch]
        static class NativeDialogue
        {
            /// <summary>
            /// Harmony replaces this body with a copy of Guest.OnDialogOver. Calling it runs the
            /// base class's code directly, bypassing the GuestHermit override. NoInlining keeps
            /// callers from inlining the throwing body.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            [HarmonyReversePatch]
            [HarmonyPatch(typeof(Guest), "OnDialogOver")]
            internal static void Complete(Guest instance, bool b)
            {
                throw new NotSupportedException("Reverse patch was not installed.");
            }
        }

        [HarmonyPatch(typeof(UIOverlayMerchant), "GenerateUnits")]
        static class NativeDraw
        {
            /// <summary>
            /// While this set is non-null, NativeEligibility limits the hermit's CheckUnit to these
            /// identifiers. It is set only during a reroll of the game's own hermit screen.
            /// </summary>
            internal static HashSet<string> Allowed;

            static bool Prefix(Func<Unit> ___m_GetUnitCallback, bool reroll, out HashSet<string> __state)
            {
                // The previous set is saved and cleared first, so EligibleUnits below computes
                // candidates with the unrestricted CheckUnit. The finalizer restores the saved set
                // even if GenerateUnits throws.
                __state = Allowed;
                Allowed = null;
                // The filter applies only to a reroll whose draw callback belongs to a
                // GuestHermit. The plugin's own screen draws through its deck, so the filter never
                // applies to it.
                if (!reroll || !(___m_GetUnitCallback?.Target is GuestHermit hermit)) return true;

                var candidates = WeeklyHermitPlugin.EligibleUnits(hermit);
                if (candidates.Count == 0)
                {
                    // When no unit is eligible anymore, the reroll closes the screen instead of
                    // drawing.
                    OverlayManager.Instance.CloseOverlay(false);
                    return false;
                }

                Allowed = new HashSet<string>(candidates.ConvertAll(delegate(Unit unit) { return unit.GetEntityIdentifier(); }), StringComparer.Ordinal);
                return true;
            }

            static void Finalizer(HashSet<string> __state) { Allowed = __state; }
        }

        [HarmonyPatch(typeof(GuestHermit), "CheckUnit")]
        static class NativeEligibility
        {
            static bool Prefix(string __0)
            {
                // A prefix returning false skips CheckUnit without setting __result, so CheckUnit
                // returns false. Returning true lets the game's own check still decide. A key
                // passes only when it resolves to a unit in Allowed and the game's check also
                // accepts it.
                if (string.IsNullOrWhiteSpace(__0)) return false;
                if (NativeDraw.Allowed == null) return true;
                Unit resolved = AddressablesManager.Instance.GetUnit(__0);
                return resolved && NativeDraw.Allowed.Contains(resolved.GetEntityIdentifier());
            }
        }

        [HarmonyPatch(typeof(UIOverlayMerchant), "Reroll", new Type[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
        static class FinishReroll
        {
            static void Postfix(UIOverlayMerchant __instance, int ___m_PossibleItemAmount)
            {
                // After a reroll on the repeat screen, the merchant's current possible-item count
                // is applied again through SetPossibleItemAmount.
                if (MerchantCallback(__instance) == new Action<int, ResourceAmount[]>(ResolveRecruitment)) __instance.SetPossibleItemAmount(___m_PossibleItemAmount);
            }
        }

        [HarmonyPatch(typeof(UIOverlayMerchant), "AddBuyButton")]
        static class BindPurchase
        {
            static void Postfix(UIOverlayMerchant __instance, UICard spawned, Transform __result)
            {
                // Each unit card on the repeat screen records its buy button, so ReturnToRecruit
                // can select it after the details view closes.
                if (spawned is UICardUnit && MerchantCallback(__instance) == new Action<int, ResourceAmount[]>(ResolveRecruitment))
                    spawned.gameObject.AddComponent<RecruitPurchase>().Button = __result.GetComponent<Button>();
            }
        }

        [HarmonyPatch(typeof(UICardUnit), "Details")]
        static class InspectRecruit
        {
            static void Postfix(UICardUnit __instance)
            {
                UIOverlayMerchant merchant = __instance.GetComponentInParent<UIOverlayMerchant>(true);
                // After Details, the card is inactive in the hierarchy because the details view
                // replaced the merchant overlay. GetComponentInParent(true) still finds the
                // inactive merchant, and the card is remembered only for the repeat screen.
                if (merchant && !__instance.gameObject.activeInHierarchy && MerchantCallback(merchant) == new Action<int, ResourceAmount[]>(ResolveRecruitment)) inspectedCard = __instance;
            }
        }

        [HarmonyPatch(typeof(OverlayManager), "ShowBackup")]
        static class ReturnToRecruit
        {
            static void Postfix()
            {
                // This runs only when the remembered card is visible again. The buy button is
                // chosen, or the card's own button for a card without RecruitPurchase, and it is
                // selected only if it is active, enabled and interactable.
                if (inspectedCard && inspectedCard.gameObject.activeInHierarchy)
                {
                    RecruitPurchase purchase = inspectedCard.GetComponent<RecruitPurchase>();
                    Button target = purchase ? purchase.Button : inspectedCard.GetCardButton();
                    if (target && target.isActiveAndEnabled && target.IsInteractable()) GamepadManager.Instance.SetGameObjectToSelect(target.gameObject, true);
                }
                inspectedCard = null;
            }
        }

        private static IEnumerator WaitForMap(GameManager scene, int day, GuestHermit hermit)
        {
            var handoff = new MapHandoff();
            var afterUpdates = new WaitForEndOfFrame();
            while (true)
            {
                // Each check runs after the frame's updates. The wait ends without an offer if the
                // hermit is gone, the scene is unloading or over, or the day has changed.
                yield return afterUpdates;
                if (!hermit || scene.IsUnloading() || scene.IsGameOver() || DaytimeManager.Instance.CurrentDay() != day) yield break;

                DialogueManager dialogue = DialogueManager.Instance;
                DialogueBox activeBox = ActiveBox(dialogue);
                // The map counts as available only while the game runs unpaused, no cutscene or
                // dialogue is active, the dialogue box is hidden and the world accepts input.
                // MapHandoff weighs this together with the guest and overlay state.
                bool mapAvailable = scene.IsGameRunning() && !scene.IsForcedPause() && !GameCamera.Instance.IsCutscene()
                    && !dialogue.IsInDialogue() && (!activeBox || !activeBox.gameObject.activeInHierarchy) && UIManager.Instance.IsWorldInteractable();
                OverlayManager overlays = OverlayManager.Instance;
                if (handoff.CanOpen(mapAvailable, WorldManager.Instance.GetGuest() != null, overlays.IsOpen(), overlays.HasMinimizedOverlay())) break;
            }

            // The hermit's private GetPrice, bound to this hermit, prices each card.
            var eligibility = AccessTools.MethodDelegate<Func<Unit, ResourceAmount[]>>(AccessTools.DeclaredMethod(typeof(GuestHermit), "GetPrice"), hermit);
            // Candidates are computed again when the screen opens, because the pool may have
            // changed while waiting. An empty pool opens nothing.
            var candidates = EligibleUnits(hermit);
            if (candidates.Count == 0) yield break;

            OfferDeck<Unit> deck = new OfferDeck<Unit>(scene.GetSeed(), day, candidates);
            UIOverlayMerchant merchant = OverlayManager.Instance.GetMerchantScreen();
            merchant.Init(Title(hermit).GetLocalizedString());
            merchant.SetActor(((Guest)hermit).GetDialogueCollection().GetActor());
            merchant.SetText(Description(hermit).GetLocalizedString());
            // With the card-select callback on, a purchase calls ResolveRecruitment. That callback
            // also identifies this screen to the patches above.
            merchant.SetUseCardSelectCallback(true);
            merchant.SetCallback(new Action<int, ResourceAmount[]>(ResolveRecruitment));
            // No card may be banned on this screen.
            merchant.CanBan(0, "", "", "");
            merchant.Units(deck.Draw, eligibility, true, true);
            merchant.AllowReroll(null, delegate(UIOverlayMerchant current)
            {
                // A reroll reshuffles the deck from a freshly computed pool and resets the
                // possible-item count, so the reroll button follows the current pool size.
                var replacement = EligibleUnits(hermit);
                deck.Shuffle(replacement);
                current.SetPossibleItemAmount(replacement.Count);
            }, 0);
            merchant.SetPossibleItemAmount(candidates.Count);
            merchant.SetCancel(Decline(hermit).GetLocalizedString(), delegate(UIOverlayMerchant current)
            {
                // Declining records the hermit race event and resolves the checkpoint, so
                // ReleaseOrQueue keeps no further hermit.
                RaceDataManager.Instance.AddRaceEvent(RaceEvent.GUEST_HERMIT);
                Checkpoint.Resolve();
            }, false);
            merchant.Display();
        }

        private static void ResolveRecruitment(int id, ResourceAmount[] costs)
        {
            // Buying resolves the checkpoint just as declining does.
            Checkpoint.Resolve();
        }

        private static List<Unit> EligibleUnits(GuestHermit hermit)
        {
            // The hermit's private CheckUnit is bound here. Calls go through NativeEligibility, so
            // an active Allowed set also restricts this pool.
            Func<string, bool> allowsCharacter = AccessTools.MethodDelegate<Func<string, bool>>(AccessTools.DeclaredMethod(typeof(GuestHermit), "CheckUnit"), hermit);
            UnlockedUnitsManager unlocked = UnlockedUnitsManager.Instance;
            Races visitRace = RaceManager.Instance.GetRace();
            return RecruitmentPool.Read(unlocked.GetUnlocked(), unlocked.GetBannedUnits(), delegate(string key)
            {
                Unit unit = AddressablesManager.Instance.GetUnit(key);
                // A missing or destroyed unit becomes a plain null before it reaches
                // RecruitmentPool.
                return unit ? unit : null;
            }, delegate(Unit unit)
            {
                return unit.GetEntityIdentifier();
            }, allowsCharacter, delegate(Unit unit)
            {
                // A unit qualifies only if it is not of the player's race, not GUILD, and the army
                // can still take it.
                return unit.GetRace() != visitRace && unit.GetRace() != Races.GUILD && UnitManager.Instance.CanAddUnit(unit, false, false);
            });
        }
    }

    /// <summary>
    /// This marker component holds the buy button of a card on the repeat screen, which
    /// BindPurchase sets and ReturnToRecruit reads.
    /// </summary>
    internal sealed class RecruitPurchase : MonoBehaviour
    {
        internal Button Button;

    }
}

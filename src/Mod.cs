/*
 * Records whether the day's Hermit decision was resolved by keeping an empty marker file whose
 * name is a hash of the save's identity. It also supplies helpers for the visit: a filtered and
 * sorted candidate pool, a seeded deck that deals a limited number of offers, a schedule of repeat
 * days, and a gate for opening the map. The Load prefix sets the resolved day from the marker, and
 * the GenerateGameData postfix writes the marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SuperFantasyKingdom;

namespace WeeklyHermit
{
    internal static class Checkpoint
    {
        /// <summary>
        /// Zero means nothing is resolved. Load stores the saved day plus one, so a marker makes
        /// Resolved true when the current day is one past the saved day.
        /// </summary>
        private static int resolvedDay;
        internal static ManualLogSource Log;

        internal static bool Resolved
        {
            get { return resolvedDay == DaytimeManager.Instance.CurrentDay(); }
        }

        internal static void Resolve() { resolvedDay = DaytimeManager.Instance.CurrentDay(); }

        private static string Marker(GameData data)
        {
            // Every field joined here feeds the hash, so a change to the profile, run, day,
            // last-played value or hash gives a different file name, and an older marker no longer
            // matches.
            string identity = string.Join("|", new string[]
            {
                SettingsManager.Instance.GetProfile(), data.runID, data.kingdom, data.day.ToString(),
                data.lastPlayed, data.hash
            });
            string name = Helper.GenerateHash(identity) + ".done";
            return Path.Combine(Path.Combine(Paths.ConfigPath, "WeeklyHermit"), Path.Combine("checkpoints", name));
        }

        [HarmonyPatch(typeof(GameDataManager), "Load")]
        static class Load
        {
            /// <summary>
            /// Harmony injects the manager's m_GameData field. A null save, or one without a
            /// marker, resets the resolved day to 0.
            /// </summary>
            static void Prefix(GameData ___m_GameData) { resolvedDay = ___m_GameData != null && File.Exists(Marker(___m_GameData)) ? ___m_GameData.day + 1 : 0; }
        }

        [HarmonyPatch(typeof(GameDataManager), "GenerateGameData")]
        static class Save
        {
            static void Postfix(GameData __result)
            {
                // The marker is written only for a save whose day is one before the resolved day,
                // mirroring Load. For example, resolving on day 10 writes the marker when a day-9
                // save is generated.
                if (__result == null || resolvedDay == 0 || __result.day + 1 != resolvedDay) return;
                try
                {
                    string marker = Marker(__result);
                    Directory.CreateDirectory(Path.GetDirectoryName(marker));
                    // The empty using block creates the file, or leaves an existing one, without
                    // writing anything. The file's existence alone is the record.
                    using (File.Open(marker, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) { }
                }
                catch (IOException exception) { Log.LogWarning("Could not record the saved Hermit decision: " + exception.Message); }
                catch (UnauthorizedAccessException exception) { Log.LogWarning("Could not record the saved Hermit decision: " + exception.Message); }
            }
        }
    }

    internal static class RecruitmentPool
    {
        internal static List<T> Read<T>(IEnumerable<string> unlocked, IEnumerable<string> banned, Func<string, T> lookup, Func<T, string> identifier, Func<string, bool> hermitAllows, Func<T, bool> merchantAllows) where T : class
        {
            var blocked = new HashSet<string>(StringComparer.Ordinal);

            // A banned key blocks both itself and the identifier it resolves to, so a ban given by
            // alias also removes the canonical entry.
            foreach (string key in banned)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                blocked.Add(key);
                T alias = lookup(key);
                if (alias != null) blocked.Add(identifier(alias));
            }

            var accepted = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<T>();

            foreach (string key in unlocked)
            {
                if (string.IsNullOrWhiteSpace(key) || blocked.Contains(key)) continue;
                T item = lookup(key);
                if (item == null) continue;

                string id = identifier(item);
                // The accepted set keeps only the first unlocked key that reaches each identifier,
                // so several aliases yield one item.
                if (string.IsNullOrWhiteSpace(id) || blocked.Contains(id) || accepted.Contains(id)) continue;

                // An alias is looked up again by its identifier, so the stored item is the one the
                // identifier itself resolves to, and that item must report the same identifier.
                if (id != key) item = lookup(id);
                if (item == null || identifier(item) != id) continue;
                if (!hermitAllows(key) || (id != key && !hermitAllows(id)) || !merchantAllows(item)) continue;

                accepted.Add(id);
                result.Add(item);
            }

            // Sorting by identifier makes the result independent of the order of unlocked keys.
            result.Sort(delegate(T left, T right)
            {
                return StringComparer.Ordinal.Compare(identifier(left), identifier(right));
            });

            return result;
        }
    }

    internal sealed class MapHandoff
    {
        private int clearFrames;

        internal bool CanOpen(bool mapAvailable, bool guestActive, bool overlayOpen, bool overlayMinimized)
        {
            // Any blocking condition resets the count, so the map opens only on the second
            // consecutive clear call, and a single clear call never opens it.
            if (!mapAvailable || guestActive || overlayOpen || overlayMinimized) clearFrames = 0;
            else clearFrames++;
            return clearFrames >= 2;
        }
    }

    internal static class Schedule
    {
        internal static bool IsRepeat(int day, int interval, bool challenge, bool enabled, int firstReturnDay)
        {
            // With interval 7 and a first return day below 3, visits fall on days 9, 16, 23 and so
            // on. A first return day of 3 or more is the first visit, and the interval counts on
            // from it. Disabled visits, challenge runs and intervals of zero or less never count.
            if (!enabled || challenge || interval <= 0) return false;
            int first = firstReturnDay >= 3 ? firstReturnDay : 2 + interval;
            // With a first return day of 5 and an interval of 7, visits fall on days 5, 12, 19 and
            // so on.
            return day >= first && (day - first) % interval == 0;
        }
    }

    internal sealed class OfferDeck<T> where T : class
    {
        private readonly System.Random random;
        private List<T> cards;
        private int next;
        internal readonly int Choices;

        internal OfferDeck(int runSeed, int day, List<T> candidates, int choices)
        {
            Choices = choices;
            // The seed mixes the run seed with the day, and unchecked lets the multiplication
            // wrap, so the same run and day repeat the same order.
            random = new System.Random(unchecked(runSeed * 397 ^ day));
            Shuffle(candidates);
        }

        internal void Shuffle(List<T> candidates)
        {
            // The caller's list is shuffled in place and kept, not copied.
            cards = candidates;
            next = 0;
            // This is a Fisher–Yates shuffle. Later calls continue the same random sequence, so
            // each reshuffle differs yet stays reproducible.
            for (int index = cards.Count - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                T value = cards[index];
                cards[index] = cards[other];
                cards[other] = value;
            }
        }

        internal T Draw()
        {
            // Returns null once every card, or Choices cards since the last shuffle, is drawn.
            return next < cards.Count && next < Choices ? cards[next++] : null;
        }

        /// <summary>
        /// A reroll could show another card only when more are available than one shuffle draws.
        /// </summary>
        internal bool CanReroll(int available) { return available > Choices; }
    }
}

/*
 * Keeps a ledger of contribution transfers on a ChapterState and moves each one through reserve,
 * then commit or cancel. Reserve checks identity and amount, and replays a stored receipt when the
 * same id comes back with the same request. Otherwise it records a "reserved" transfer, trimmed to
 * what the project still needs. Commit credits a transfer to the grove decision, the per-character
 * treasury total or the per-project count, then marks it "committed". Remaining subtracts both
 * credited and pending amounts, so overlapping reservations cannot oversubscribe a project.
 */
using System;
using System.Linq;

namespace FenraTro
{
    public static class ContributionRules
    {
        /// <summary>
        /// Counts receipts of every status; Reserve and Cancel both refuse to add past it, and
        /// nothing here removes entries.
        /// </summary>
        public const int ReceiptLimit = 4096;
        /// <summary>
        /// Pending receipts hold back Remaining and block a second reservation by the same player
        /// and character.
        /// </summary>
        public static bool Pending(ContributionTransfer t) =>
            t.Status == "reserved" || t.Status == "applying";
        /// <summary>
        /// Any non-grove target returns 0, and callers use that as their "not a grove target" test.
        /// </summary>
        public static int GroveCost(string target) =>
            target == "grove:preserve" ? 30 : target == "grove:replant" ? 20 : 0;
        /// <summary>
        /// Grove targets must be paid in full, so "grove:replant" with Wood accepts exactly 20;
        /// treasury needs at least 2 Coins.
        /// </summary>
        public static bool ValidAmount(string target, string resource, int amount)
        {
            int cap = Cap(target, resource);
            return amount > 0 && amount <= cap &&
                (target != "treasury" || amount >= 2) &&
                (GroveCost(target) == 0 || amount == cap);
        }
        /// <summary>
        /// Caps a single transfer, not the project total; a 0 here makes ValidAmount reject the
        /// resource outright.
        /// </summary>
        public static int Cap(string target, string resource)
        {
            if (GroveCost(target) > 0)
                return resource == "Wood" ? GroveCost(target) : 0;
            if (target == "treasury") return resource == "Coins" ? 100 : 0;
            if (ChapterRules.Required(target, resource) <= 0) return 0;
            return resource == "Wood" ? 500 : resource == "Stone" ? 250 : 100;
        }
        public static int Remaining(ChapterState town, string target, string resource)
        {
            // A missing key leaves done at 0.
            town.Contributions.TryGetValue(target + ":" + resource, out int done);
            // Summed as long so many pending amounts cannot overflow int before the subtraction.
            long pending = town.Deposits.Transfers.Values
                .Where(t => Pending(t) && t.Target == target && t.Resource == resource)
                .Sum(t => (long)t.Amount);
            // Example: required 500, done 300 and pending 150 give 50; an overshoot clamps to 0.
            return (int)Math.Max(0L,
                ChapterRules.Required(target, resource) - done - pending);
        }
        public static ContributionTransfer Reserve(ChapterState town, string id,
            string player, long character, string target, string resource, int requested)
        {
            // Ids must be 32 hex digits, the GUID "N" format.
            if (!Guid.TryParseExact(id, "N", out _) || string.IsNullOrEmpty(player) || character == 0)
                throw new InvalidOperationException("Invalid contribution identity.");
            // Replay path: it returns the stored receipt whatever its status, so a retried request
            // never creates a second transfer, while any differing field throws.
            if (town.Deposits.Transfers.TryGetValue(id, out var existing))
            {
                if (existing.Player != player || existing.Character != character ||
                    existing.Target != target || existing.Resource != resource ||
                    existing.Requested != requested)
                    throw new InvalidOperationException("Contribution identity does not match its original request.");
                return existing;
            }
            if (!ValidAmount(target, resource, requested))
                throw new InvalidOperationException("This material or amount is not offered by the project.");
            // Checked only for new ids, so replays still succeed when the ledger is full.
            if (town.Deposits.Transfers.Count >= ReceiptLimit)
                throw new InvalidOperationException("The contribution ledger needs archival review before accepting more transfers.");
            if (town.Deposits.Transfers.Values.Any(t =>
                Pending(t) && t.Player == player && t.Character == character))
                throw new InvalidOperationException("Finish your pending contribution before starting another.");
            bool grove = GroveCost(target) > 0;
            // Only one grove decision is ever taken, and only one grove reservation may be pending
            // at a time.
            if (grove && town.Story.GroveBranch != null)
                throw new InvalidOperationException("The town has already chosen how to care for the grove.");
            if (grove && town.Deposits.Transfers.Values.Any(t =>
                Pending(t) && GroveCost(t.Target) > 0))
                throw new InvalidOperationException("Another settler is confirming the town's grove decision.");
            // Project amounts are trimmed, e.g. requested 100 with 40 remaining reserves 40.
            // Requested stays on the receipt for replay matching, while Amount is what Commit
            // credits.
            int amount = grove || target == "treasury" ? requested : Math.Min(requested, Remaining(town, target, resource));
            if (amount <= 0)
                throw new InvalidOperationException("The remaining materials are already supplied or reserved by another settler.");
            var transfer = new ContributionTransfer
            {
                Id = id, Player = player, Character = character, Target = target,
                Resource = resource, Requested = requested, Amount = amount
            };
            town.Deposits.Transfers.Add(id, transfer);
            return transfer;
        }
        public static bool Commit(ChapterState town, ContributionTransfer transfer,
            long decisionTicks = 0)
        {
            // The caller must pass the ledger's own object; a copy with the same id is rejected.
            if (!town.Deposits.Transfers.TryGetValue(transfer.Id, out var current) ||
                !ReferenceEquals(current, transfer))
                throw new InvalidOperationException("Unknown contribution receipt.");
            // A repeated commit returns false and credits nothing twice.
            if (transfer.Status == "committed") return false;
            if (!Pending(transfer))
                throw new InvalidOperationException("A cancelled contribution cannot be credited.");
            if (GroveCost(transfer.Target) > 0)
            {
                // The default decisionTicks of 0 always fails here, so grove commits need an
                // explicit positive value.
                if (town.Story.GroveBranch != null || decisionTicks <= 0 ||
                    !ValidAmount(transfer.Target, transfer.Resource, transfer.Amount))
                    throw new InvalidOperationException("The grove decision needs a matching, fully funded reservation.");
                // Strips the six-character "grove:" prefix, leaving "preserve" or "replant".
                string branch = transfer.Target.Substring(6);
                town.Story.GroveBranch = branch;
                town.Story.GroveAuthor = transfer.Player;
                town.Story.GroveOrder = transfer.Id;
                town.Story.GroveDecisionTicks = decisionTicks;
                town.Grove[transfer.Character] = new GroveChoice { Branch = branch };
                StoryRules.Credit(town.Story, "rb_07_grove", transfer.Player);
            }
            else if (transfer.Target == "treasury")
            {
                town.TreasuryFunding.TryGetValue(transfer.Character, out int paid);
                // checked makes an overflow throw before Status changes, so the transfer stays
                // pending.
                town.TreasuryFunding[transfer.Character] = checked(paid + transfer.Amount);
            }
            else
            {
                string key = transfer.Target + ":" + transfer.Resource;
                town.Contributions.TryGetValue(key, out int done);
                // Rechecks against the current requirement, because it may have changed since the
                // reservation was trimmed.
                if ((long)done + transfer.Amount > ChapterRules.Required(transfer.Target, transfer.Resource))
                    throw new InvalidOperationException("The project changed while a contribution was reserved; review the matched ledger.");
                town.Contributions[key] = checked(done + transfer.Amount);
            }
            // Set only after crediting succeeded, so a throw above leaves the receipt retryable.
            transfer.Status = "committed";
            return true;
        }
        public static ContributionTransfer Cancel(ChapterState town, string id, string player,
            long character, string target, string resource, int requested)
        {
            if (!Guid.TryParseExact(id, "N", out _) || string.IsNullOrEmpty(player) || character == 0)
                throw new InvalidOperationException("Invalid contribution identity.");
            // Only requests Reserve would accept can be cancelled or tombstoned.
            if (!ValidAmount(target, resource, requested))
                throw new InvalidOperationException("Invalid cancellation amount.");
            if (town.Deposits.Transfers.TryGetValue(id, out var existing))
            {
                if (existing.Player != player || existing.Character != character ||
                    existing.Target != target || existing.Resource != resource ||
                    existing.Requested != requested)
                    throw new InvalidOperationException("Cancellation identity does not match its request.");
                // Applying or committed receipts are returned unchanged, so callers must inspect
                // Status.
                if (existing.Status == "reserved") existing.Status = "cancelled";
                return existing;
            }
            if (town.Deposits.Transfers.Count >= ReceiptLimit)
                throw new InvalidOperationException("The contribution ledger needs archival review.");
            // Tombstone for an unseen id: a later Reserve with the same request replays this
            // cancelled receipt, and Commit refuses it.
            var transfer = new ContributionTransfer
            {
                Id = id, Player = player, Character = character, Target = target,
                Resource = resource, Requested = requested, Amount = 0,
                Status = "cancelled"
            };
            town.Deposits.Transfers.Add(id, transfer);
            return transfer;
        }
    }
}

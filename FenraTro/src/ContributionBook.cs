/*
 * Holds the server ledger: a book with a random epoch whose transfers are keyed by request Id and
 * carry amounts, status, treasury identity and a pre-delivery snapshot.
 */
using System;
using System.Collections.Generic;

namespace FenraTro
{
    /// <summary>Character-owned idempotency records stored in the shared server ledger.</summary>
    public sealed class ContributionBook
    {
        public string Epoch=Guid.NewGuid().ToString("N"); public Dictionary<string,ContributionTransfer> Transfers=new Dictionary<string,ContributionTransfer>();
    }
    public sealed class ContributionTransfer
    {
        public string Id,Player,Target,Resource,Treasury,Before;
        public long Character; public int Amount,Requested; public string Status="reserved";
    }
}

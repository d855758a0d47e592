// Stand-in for the Parbad online-payment package: the in-memory record of requested payments, with the test hook MarkPaid.
namespace Parbad.StandIn;

/// <summary>
/// Every payment requested through the stand-in IOnlinePayment in this process. A payment counts as
/// paid only after a test's own call to <see cref="MarkPaid"/>: no setting, start option or HTTP
/// request does that.
/// </summary>
public static class PaymentLedger
{
    /// <summary>The query-string or form field that carries the tracking number back on the callback.</summary>
    public const string TrackingNumberField = "trackingNumber";

    private static readonly object Gate = new();
    private static readonly Dictionary<long, Entry> Entries = new();

    /// <summary>
    /// Marks a requested payment as paid at the gateway, so that the next VerifyAsync for it
    /// succeeds. Returns false for a tracking number that was never requested.
    /// </summary>
    public static bool MarkPaid(long trackingNumber)
    {
        lock (Gate)
        {
            if (!Entries.TryGetValue(trackingNumber, out Entry entry))
                return false;
            entry.IsPaid = true;
            return true;
        }
    }

    /// <summary>Looks up a requested payment.</summary>
    internal static bool TryGet(long trackingNumber, out Entry entry)
    {
        lock (Gate)
        {
            return Entries.TryGetValue(trackingNumber, out entry);
        }
    }

    /// <summary>Adds a new payment under a fresh random tracking number at or above <paramref name="minimum"/>.</summary>
    internal static Entry Add(long minimum, decimal amount, Func<long, string> gatewayUrlOf)
    {
        lock (Gate)
        {
            long trackingNumber;
            do
            {
                // Random over a wide range so numbers do not repeat those of earlier runs stored in
                // the program's database.
                trackingNumber = minimum + Random.Shared.NextInt64(0, 1_000_000_000_000L);
            } while (Entries.ContainsKey(trackingNumber));

            var entry = new Entry { TrackingNumber = trackingNumber, Amount = amount, GatewayUrl = gatewayUrlOf(trackingNumber) };
            Entries.Add(trackingNumber, entry);
            return entry;
        }
    }

    /// <summary>
    /// Verifies a payment: succeeds once, and only for a payment marked paid. On success the payment
    /// gets a transaction code and counts as verified from then on.
    /// </summary>
    internal static VerifyOutcome Verify(long trackingNumber, out Entry entry)
    {
        lock (Gate)
        {
            if (!Entries.TryGetValue(trackingNumber, out entry))
                return VerifyOutcome.Unknown;
            if (entry.IsVerified)
                return VerifyOutcome.AlreadyVerified;
            if (!entry.IsPaid)
                return VerifyOutcome.NotPaid;

            entry.IsVerified = true;
            entry.TransactionCode = Random.Shared.NextInt64(1_000_000_000L, 10_000_000_000L).ToString();
            return VerifyOutcome.Verified;
        }
    }

    internal enum VerifyOutcome
    {
        Unknown,
        NotPaid,
        AlreadyVerified,
        Verified,
    }

    /// <summary>A requested payment as the stand-in gateway knows it; amounts as sent (Rials for ZarinPal).</summary>
    internal sealed class Entry
    {
        public long TrackingNumber;
        public decimal Amount;
        public string GatewayUrl;
        public bool IsPaid;
        public bool IsVerified;
        public string TransactionCode;
    }
}

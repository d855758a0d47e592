// Stand-in for the Parbad online-payment package: the in-memory record of requested payments, with the test hook MarkPaid.
namespace Parbad.StandIn;

/// <summary>A requested payment as the stand-in gateway knows it (a copy; changing it changes nothing).</summary>
public sealed class PaymentRecord
{
    public long TrackingNumber { get; init; }

    /// <summary>The invoice amount as sent (Rials for ZarinPal).</summary>
    public decimal Amount { get; init; }

    public string CallbackUrl { get; init; }
    public string GatewayName { get; init; }
    public string GatewayUrl { get; init; }
    public string Description { get; init; }

    /// <summary>True once a test has called <see cref="PaymentLedger.MarkPaid"/>.</summary>
    public bool IsPaid { get; init; }

    /// <summary>True once VerifyAsync has answered Succeed.</summary>
    public bool IsVerified { get; init; }

    public string TransactionCode { get; init; }
}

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
    public static bool TryGet(long trackingNumber, out PaymentRecord record)
    {
        lock (Gate)
        {
            record = Entries.TryGetValue(trackingNumber, out Entry entry) ? entry.ToRecord() : null;
            return record != null;
        }
    }

    /// <summary>Finds the payment whose gateway address (Descriptor.Url) is <paramref name="gatewayUrl"/>.</summary>
    public static bool TryGetByGatewayUrl(string gatewayUrl, out PaymentRecord record)
    {
        lock (Gate)
        {
            Entry entry = Entries.Values.FirstOrDefault(e => string.Equals(e.GatewayUrl, gatewayUrl, StringComparison.Ordinal));
            record = entry?.ToRecord();
            return record != null;
        }
    }

    /// <summary>
    /// The address the gateway sends the buyer back to: the invoice's callback URL with
    /// "trackingNumber=N" added to its query string. Null for an unknown tracking number.
    /// </summary>
    public static string CallbackUrlFor(long trackingNumber)
    {
        lock (Gate)
        {
            if (!Entries.TryGetValue(trackingNumber, out Entry entry))
                return null;
            return AddTrackingNumber(entry.CallbackUrl, trackingNumber);
        }
    }

    internal static string AddTrackingNumber(string callbackUrl, long trackingNumber)
    {
        var builder = new UriBuilder(callbackUrl);
        string query = builder.Query.TrimStart('?');
        string field = $"{TrackingNumberField}={trackingNumber}";
        builder.Query = query.Length == 0 ? field : query + "&" + field;
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>Adds a new payment under a fresh random tracking number at or above <paramref name="minimum"/>.</summary>
    internal static PaymentRecord Add(long minimum, decimal amount, string callbackUrl, string gatewayName,
        string description, Func<long, string> gatewayUrlOf)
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

            var entry = new Entry
            {
                TrackingNumber = trackingNumber,
                Amount = amount,
                CallbackUrl = callbackUrl,
                GatewayName = gatewayName,
                GatewayUrl = gatewayUrlOf(trackingNumber),
                Description = description,
            };
            Entries.Add(trackingNumber, entry);
            return entry.ToRecord();
        }
    }

    /// <summary>
    /// Verifies a payment: succeeds once, and only for a payment marked paid. On success the payment
    /// gets a transaction code and counts as verified from then on.
    /// </summary>
    internal static VerifyOutcome Verify(long trackingNumber, out PaymentRecord record)
    {
        lock (Gate)
        {
            if (!Entries.TryGetValue(trackingNumber, out Entry entry))
            {
                record = null;
                return VerifyOutcome.Unknown;
            }

            if (entry.IsVerified)
            {
                record = entry.ToRecord();
                return VerifyOutcome.AlreadyVerified;
            }

            if (!entry.IsPaid)
            {
                record = entry.ToRecord();
                return VerifyOutcome.NotPaid;
            }

            entry.IsVerified = true;
            entry.TransactionCode = Random.Shared.NextInt64(1_000_000_000L, 10_000_000_000L).ToString();
            record = entry.ToRecord();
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

    private sealed class Entry
    {
        public long TrackingNumber;
        public decimal Amount;
        public string CallbackUrl;
        public string GatewayName;
        public string GatewayUrl;
        public string Description;
        public bool IsPaid;
        public bool IsVerified;
        public string TransactionCode;

        public PaymentRecord ToRecord() => new()
        {
            TrackingNumber = TrackingNumber,
            Amount = Amount,
            CallbackUrl = CallbackUrl,
            GatewayName = GatewayName,
            GatewayUrl = GatewayUrl,
            Description = Description,
            IsPaid = IsPaid,
            IsVerified = IsVerified,
            TransactionCode = TransactionCode,
        };
    }
}

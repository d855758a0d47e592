// Stand-in for the Kavenegar SMS package: KavenegarApi.Send appends "receptor<TAB>message" to outbox/sms.log instead of sending a text.
using StandIns.Outbox;

namespace Kavenegar;

/// <summary>
/// Nothing leaves the machine: every message becomes one line of outbox/sms.log under the working
/// directory, "receptor&lt;TAB&gt;message", with backslash, tab, CR and LF in the text written as
/// \\, \t, \r and \n. People and tests read sign-in codes from that file.
/// </summary>
public class KavenegarApi
{
    /// <summary>The key is accepted and not used.</summary>
    public KavenegarApi(string apiKey)
    {
    }

    public Task Send(string sender, string receptor, string message)
    {
        if (string.IsNullOrWhiteSpace(receptor))
            throw new ArgumentException("A receptor is required.", nameof(receptor));

        OutboxWriter.Append("sms.log", receptor, message);
        return Task.CompletedTask;
    }
}

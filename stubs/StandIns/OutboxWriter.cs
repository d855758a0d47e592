// Shared helper of the stand-ins for the Kavenegar and FirebaseAdmin packages: appends lines to outbox/*.log.
using System.Text;

namespace StandIns.Outbox;

/// <summary>
/// Appends one line per message to a file under "outbox/" in the current working directory.
/// Field values are escaped (backslash, tab, CR, LF) so that each message stays on one line and
/// its fields stay tab-separated.
/// </summary>
internal static class OutboxWriter
{
    private static readonly object Gate = new();

    public static void Append(string fileName, params string[] fields)
    {
        string line = string.Join('\t', fields.Select(Escape)) + "\n";
        lock (Gate)
        {
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "outbox");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, fileName), line, new UTF8Encoding(false));
        }
    }

    private static string Escape(string value)
    {
        if (value == null)
            return "";
        return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
    }
}

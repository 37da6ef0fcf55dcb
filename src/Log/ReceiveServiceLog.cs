/*
 * Writes DEBUG or ERROR lines to the console through one shared instance, stamped with local time
 * to the millisecond.
 */
namespace Server.Module.ReceiveService.Log;

public class ReceiveServiceLog
{
    public static ReceiveServiceLog Instance { get; } = new();

    public void Debug(string message) => Write("DEBUG", message);

    public void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) =>
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
}

/*
 * Process-wide state: the arguments ConfigManager reads, and the stop flag that StateManager.Stop
 * sets and the loops check.
 */
namespace IxnoMex.ELog.Program;

public static class Globals
{
    public static string[] CommandLineArguments { get; set; }
    public static bool Terminating { get; set; }
}

namespace LantaRia.Desktop;

internal static class EngineProgram
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--update-preflight")
        {
            // The self-test runs in a fresh temporary folder, so it never touches the user's store.
            var folder = Directory.CreateTempSubdirectory("lantaria-preflight-").FullName;
            try { SoftwareChecks.Run(folder); }
            catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
            finally { Directory.Delete(folder, true); }
            File.WriteAllText(args[1], "{\"healthy\":true,\"spoolFormat\":1}");
            return 0;
        }
        if (args.Length > 0 && args[0] == "--hardware-soak")
        {
            // HardwareSoak.Run checks its options before its own try, with messages meant for the user;
            // a --seconds that is not a number falls through to the refusal of a bad command below.
            try { return await HardwareSoak.Run(args); }
            catch (ArgumentException error) { Console.Error.WriteLine(error.Message); return 1; }
            catch (Exception error) when (error is FormatException or OverflowException) { }
        }
        if (args.Length > 0) { Console.Error.WriteLine("Недопустимая команда запуска."); return 1; }
        return EngineService.Run();
    }
}

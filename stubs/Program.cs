// Starts the stand-ins (stubs/): the Tally stand-in and the Elvolia stand-in, side by side on 127.0.0.1.
namespace GarleRia.Stubs;

public static class Program
{
    /// <summary>
    /// Options: --tally-port N (9000), --elvolia-port N (9100), --data FILE (demo-company.json beside
    /// the program), --give-tally HOST:PORT (the Tally address Elvolia hands the connector; none by default),
    /// --delay-ms N (how long Tally takes to answer, 100 by default).
    /// </summary>
    public static int Main(string[] args)
    {
        string Opt(string name, string def)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
        }
        var dataPath = Opt("--data", Path.Combine(AppContext.BaseDirectory, "demo-company.json"));
        var tally = new TallyStub(TallyData.Load(dataPath)) { DelayMs = int.Parse(Opt("--delay-ms", "100")) };
        tally.Start(int.Parse(Opt("--tally-port", "9000")));
        var elvolia = new ElvoliaStub();
        var give = Opt("--give-tally", "");
        if (give.Contains(':'))
        {
            elvolia.TallyHost = give[..give.LastIndexOf(':')];
            elvolia.TallyPort = int.Parse(give[(give.LastIndexOf(':') + 1)..]);
        }
        elvolia.Start(int.Parse(Opt("--elvolia-port", "9100")));
        Console.WriteLine($"Tally stand-in on http://127.0.0.1:{tally.Port}/ answering from {dataPath}");
        Console.WriteLine($"Elvolia stand-in on http://127.0.0.1:{elvolia.Port}/");
        Console.WriteLine($"Pairing code: {elvolia.IssueCode()}");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
        done.Wait();
        return 0;
    }
}

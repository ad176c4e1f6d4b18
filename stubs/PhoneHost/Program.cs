// Stand-in for the phone: runs the app and reads the person's commands, one a line, from standard
// input (see README). The phone keeps its storage in PHONE_HOME, else in the temp folder.
using PhoneHost;

// Unless told otherwise, the app talks to the server stand-in on this machine, never to the
// address written in AppConfig.
foreach (var setting in new[] { "TAXI_API_URL", "TAXI_UPDATE_URL" })
    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(setting)))
        Environment.SetEnvironmentVariable(setting, "http://127.0.0.1:5080");

var home = Environment.GetEnvironmentVariable("PHONE_HOME") is { Length: > 0 } path
    ? path
    : Path.Combine(Path.GetTempPath(), "taxi-phone");
using var phone = new Phone(home, Console.Out);
phone.Run("screen");
while (Console.ReadLine() is { } line && line.Trim() != "quit")
    phone.Run(line);

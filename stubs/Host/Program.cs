// Stand-in for Elbelio's WinUI head entry point (src/WinUI/App.xaml.cs, started by Windows): opens
// Elbelio headless and prints the page it shows, then answers each question the app asks ("? ...")
// with the next line of standard input, until standard input closes.
using Elbelio.Host;

using var host = new HeadlessHost { Print = Console.WriteLine, WaitForAnswers = true };
host.Open();
Console.WriteLine("Page: " + host.Page?.GetType().Name);
new Thread(() =>
{
    while (Console.ReadLine() is { } line) host.Answers.Enqueue(line);
    host.WaitForAnswers = false;
}) { IsBackground = true }.Start();
while (host.WaitForAnswers) host.Pump(TimeSpan.FromMilliseconds(100));

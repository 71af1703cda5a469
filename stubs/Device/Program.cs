// The console device: wires standard input and output to a Phone.
using System;
using System.Threading;

var i = Array.IndexOf(args, "--data");
var phone = new Device.Phone(i >= 0 && i + 1 < args.Length ? args[i + 1] : null);
var gate = new object();
bool busy = false;
phone.Start();
Console.WriteLine(phone.Screen());
new Thread(() =>
{
    while (true)
    {
        Thread.Sleep(100);
        lock (gate) if (!busy && phone.ScreenIfChanged() is string s) Console.WriteLine(s);
    }
}) { IsBackground = true }.Start();
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    if (line.Trim() == "") continue;
    lock (gate) busy = true;
    var output = phone.Execute(line);
    lock (gate) { Console.WriteLine(output); busy = false; }
}

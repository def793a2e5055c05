// Stand-in for the game client. Started, it appends its working folder to <exe name>.log there
// (Wow.exe.log, or Launcher.exe.log for a copy named so) and exits.
using System;
using System.IO;

class Wow
{
    static void Main()
    {
        File.AppendAllText(AppDomain.CurrentDomain.FriendlyName + ".log", Environment.CurrentDirectory + Environment.NewLine);
    }
}

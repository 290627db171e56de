// Stand-in for the player program that `playerExe` names, which is not part of this project.
// A small WinForms window that shows its arguments and writes them, with its working folder, to
// player-run.txt there. It exits when closed, or after --exit-after=SECONDS with --exit-code=N.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static class Player
{
    static int Main(string[] args)
    {
        // Written aside and moved, so that a reader never sees the file half written.
        File.WriteAllLines("player-run.tmp", new[] { Environment.CurrentDirectory }.Concat(args));
        File.Move("player-run.tmp", "player-run.txt");
        Func<string, string> Option = name => args.Where(a => a.StartsWith(name + "=")).Select(a => a.Substring(name.Length + 1)).LastOrDefault();
        int exitCode = int.Parse(Option("--exit-code") ?? "0");
        var form = new Form { Text = "Player", Width = 640, Height = 480 };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = string.Join(Environment.NewLine, args) });
        if (Option("--exit-after") is string seconds)
        {
            var timer = new Timer { Interval = Math.Max(1, (int)(double.Parse(seconds) * 1000)) };
            timer.Tick += (s, e) => form.Close();
            timer.Start();
        }
        Application.Run(form);
        return exitCode;
    }
}

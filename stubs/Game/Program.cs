// A stand-in for the game, Mamluk.exe, which the launcher installs and starts. It says what the
// launcher gave it, to standard output and to started.txt beside it, and ends.
using System;
using System.IO;

static class Program {
  static void Main() {
    string said = "MAMLUK_ACCOUNT=" + Environment.GetEnvironmentVariable("MAMLUK_ACCOUNT") + "\n"
      + "MAMLUK_DEVICE_TOKEN=" + Environment.GetEnvironmentVariable("MAMLUK_DEVICE_TOKEN") + "\n"
      + "MAMLUK_LAUNCHER=" + Environment.GetEnvironmentVariable("MAMLUK_LAUNCHER") + "\n"
      + "folder=" + Environment.CurrentDirectory + "\n";
    Console.Write(said);
    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), said);
  }
}

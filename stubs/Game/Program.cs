// Stand-in for the game itself (SkyFire Arena is another program, not part of this repository).
// It writes the launcher token it was started with into launcher-token.txt in its working
// folder and stays up until it is closed or killed, so Play and the installer's
// close-the-game step meet a real process inside the game folder.

string token = Environment.GetEnvironmentVariable("DALVENEX_LAUNCHER_TOKEN") ?? "";
File.WriteAllText("launcher-token.txt", token);
Console.WriteLine($"SkyFireArena stand-in running from {Environment.CurrentDirectory}, token {token}");
Thread.Sleep(Timeout.Infinite);

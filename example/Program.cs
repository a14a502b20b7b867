// The start: BepInEx loads the plug-in into the game, the game reaches its connect screen, hosts
// a room and a level, and a player joins late and sends what a joining game sends; on the next
// level another does. The plug-in's log goes to the console as it runs; the messages the joiners
// were sent are listed at the end.
//
//   dotnet run --project example [-- --bepinex DIR] [--plugin GUID]... [--fixesplus] [--load-only]
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using LateJoin;
using LateJoin.Example;
using Photon.Pun;
using UnityEngine;

string root = Path.Combine(Path.GetTempPath(), "latejoin-example", "BepInEx");
bool loadOnly = false;
Boot.LayOut(root);
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--bepinex" && i + 1 < args.Length) Boot.LayOut(root = args[++i]);
    else if (args[i] == "--plugin" && i + 1 < args.Length)
        Chainloader.PluginInfos[args[++i]] = new BepInEx.PluginInfo();
    else if (args[i] == "--fixesplus") Boot.Load<FixesPlus.FixesPlusPlugin>();
    else if (args[i] == "--load-only") loadOnly = true;
}

Boot.Load<Plugin>();
if (Plugin.Instance == null || loadOnly) return;
Boot.ConnectScreen();
// A second visit to the connect screen applies nothing more.
Boot.ConnectScreen();

var game = Game.Hosting("Example room", "Host");
game.StartLevel();
Engine.Run(5f);

// Ann joins late, plays, dies and leaves; then she joins again.
const ulong AnnSteam = 76561190000000002;
var ann = game.LateJoiner("Ann", AnnSteam);
game.FinishedJoining(ann);
Engine.Run(5f);
game.Rpc(ann, game.Avatars[ann.ActorNumber], nameof(PlayerAvatar.PlayerDeathRPC), 0);
Engine.Run(1f);
game.Leave(ann);
Engine.Run(2f);

int before = Wire.Log.Count;
var again = game.LateJoiner("Ann", AnnSteam);
game.FinishedJoining(again);
Engine.Run(10f);
var toAnn = Wire.Log.Skip(before).Where(r => r.Reaches(again.ActorNumber)).ToList();

// Ann leaves; the host moves on to the next level, where Bob joins late.
game.Leave(again);
game.Run.ChangeLevel(true, false);
// A server refuses a join to a closed room: Bob enters once the gate has opened it again.
Engine.RunUntil(() => game.Room.IsOpen);
before = Wire.Log.Count;
var bob = game.LateJoiner("Bob", 76561190000000003);
game.FinishedJoining(bob);
Engine.Run(10f);

Console.WriteLine();
Console.WriteLine($"Messages sent to {again.NickName} on her second join (actor {again.ActorNumber}):");
foreach (var r in toAnn) Console.WriteLine("  " + r);
Console.WriteLine($"Messages sent to {bob.NickName} on {game.Run.levelCurrent.name} (actor {bob.ActorNumber}):");
foreach (var r in Wire.Log.Skip(before).Where(r => r.Reaches(bob.ActorNumber))) Console.WriteLine("  " + r);

// The start: plays the host's part. BepInEx loads the core plugin and Display Everything; a player puts each item
// (all, or those named) up on a horizontal and a wall stand of its own, all in one frame; the engine runs frames
// until every stand is fitted; then each item is taken off, and last the plugin is unloaded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using static Example.World;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var items = args.Length > 0 ? args : Items;
Build();
var loader = Load();

var stands = new List<(string item, ItemStand stand, bool accepted, bool waited)>();
var x = 0f;
foreach (var item in items)
    foreach (var kind in new[] { Flat, Wall })
    {
        var stand = Place(kind, new Vector3(x += 2f, 0, 0));
        var accepted = PutUp(stand, item);
        stands.Add((item, stand, accepted, Waiting(stand)));
    }

var frames = 0;
while (stands.Any(s => Waiting(s.stand)) && frames < 100)
{
    Engine.RunFrame();
    frames++;
}
Console.WriteLine($"Put up in one frame; fitted after {frames} more frame(s).");

foreach (var (item, stand, accepted, waited) in stands)
{
    var line = $"{stand.name.Replace("(Clone)", ""),-10} {item,-10} ";
    if (!accepted || Shown(stand) == null)
    {
        Console.WriteLine(line + "refused");
        continue;
    }
    var box = Size(stand);
    Console.WriteLine(line + $"accepted, {(Ours(stand, item) ? "ours" : "the game's")}{(waited ? ", waited a frame" : "")}; " +
        $"size {box.size}, centre {box.center - stand.GetAttach(null).position} from the attach point, bottom {box.min.y:F2}; " +
        $"pegs {(PegsDrawn(stand) ? "drawn" : "hidden")}, pedestal {(Stretched(stand) ? "stretched" : "as built")}");
}

Console.WriteLine("Taken off:");
foreach (var (item, stand, accepted, _) in stands.Where(s => s.accepted))
{
    stand.SetVisualItem(0);
    Console.WriteLine($"{stand.name.Replace("(Clone)", ""),-10} {item,-10} pegs {(PegsDrawn(stand) ? "drawn" : "hidden")}, " +
        $"pedestal {(Stretched(stand) ? "stretched" : "as built")}");
}

UnityEngine.Object.Destroy(loader);
var again = Place(Flat, new Vector3(x + 2f, 0, 0));
Console.WriteLine($"Plugin unloaded: {Wood} on a new {Flat} is {(PutUp(again, Wood) ? "accepted" : "refused")}, as the game answers.");

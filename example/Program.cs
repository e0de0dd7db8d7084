// The start: the host's part and no more. Builds the game world, loads the plugin as the mod loader
// would, then plays equip, swing, chained swing, overhead, switch hand and stow, running frames between.
using System;
using Host;
using UnityEngine;

World.Build();
World.LoadPlugin<BonkTogether.Plugin>();
Engine.Run(0.5);

Engine.Tap(KeyCode.F2);                     // equip
Engine.Run(1);
Engine.Tap(KeyCode.Mouse0);                 // swing
Engine.Run(0.3);
Engine.Tap(KeyCode.Mouse0);                 // chained follow-up
Engine.Run(1.5);
Engine.Tap(KeyCode.Mouse0, 0.3);            // hold, then release: overhead
Engine.Run(1.5);
Engine.Tap(KeyCode.F3);                     // switch hand
Engine.Run(0.5);
Engine.Tap(KeyCode.F2);                     // stow
Engine.Run(0.5);

Console.WriteLine();
Console.WriteLine("Played by the bat's audio sources:");
foreach (var (source, clip, volume) in Engine.PlayedAudio)
	Console.WriteLine($"  {source.name}: {clip.name} at volume {volume:0.00}");

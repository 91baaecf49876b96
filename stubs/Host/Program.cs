/*
 * Stand-in for the game that hosts BepInEx. `Host <BepInEx folder>` loads the plug-ins under
 * <folder>/plugins through the chainloader and runs frames, taking one command a line from
 * standard input between frames:
 *   match FILE      load a match; FILE has one player a line (see MatchPlayer.Parse)
 *   leave           leave the match
 *   frames N        run N frames before the next command
 *   key NAME        hold a key (a KeyCode name) down in the next frame
 *   labels          print each billboard's element tree with the style properties set
 *   panel           print the GUI controls drawn in the last frame, numbered
 *   click N         click control N (toggle or button) in the next frame
 *   set N VALUE     give control N (slider or text field) a value in the next frame
 *   quit            unload the plug-ins and exit (so does the end of the input)
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Unity.IL2CPP;
using FM.Match;
using FM.Match.PlayerBillboard;
using UnityEngine;
using UnityEngine.UIElements;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Host <BepInEx folder>");
    return 2;
}

var plugins = IL2CPPChainloader.LoadPlugins(Path.GetFullPath(args[0]));
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        commands.Add(line);
    }
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

bool running = true;
while (running && !commands.IsCompleted)
{
    if (!commands.TryTake(out string? command))
    {
        Frames.Run(1);
        continue;
    }
    string[] words = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "match":
                MatchScene.Load(File.ReadAllLines(command.Trim().Substring(6).Trim())
                    .Where(l => l.Trim().Length > 0).Select(MatchPlayer.Parse).ToList());
                break;
            case "leave":
                MatchScene.Leave();
                break;
            case "frames":
                Frames.Run(int.Parse(words[1]));
                break;
            case "key":
                Input.PressInNextFrame(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "labels":
                PrintLabels();
                break;
            case "panel":
                for (int i = 0; i < GUILayout.Drawn.Count; i++)
                {
                    var c = GUILayout.Drawn[i];
                    Console.WriteLine($"{i + 1}. {c.Kind} \"{c.Text}\" {c.Value}".TrimEnd());
                }
                break;
            case "click":
                GUILayout.Click(int.Parse(words[1]));
                break;
            case "set":
                GUILayout.Set(int.Parse(words[1]), words[2]);
                break;
            case "quit":
                running = false;
                break;
            default:
                Console.WriteLine("unknown command: " + command);
                break;
        }
    }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is IOException || ex is ArgumentException)
    {
        Console.WriteLine($"{command}: {ex.Message}");
    }
}

foreach (var plugin in plugins)
{
    plugin.Unload();
}
return 0;

static void PrintLabels()
{
    var billboards = UnityEngine.Object.FindAnyObjectByType<PlayerBillboardsComponent>();
    if (billboards is null)
    {
        Console.WriteLine("no match loaded");
        return;
    }
    var list = billboards.m_billboardsData.m_billboardsData;
    for (int i = 0; i < list.Count; i++)
    {
        Console.WriteLine($"billboard {i + 1} (uid {list[i].MatchCharacter?._ID_k__BackingField})");
        Print(list[i].BindingRoot!, 1);
    }
}

static void Print(VisualElement element, int depth)
{
    string line = $"{new string(' ', depth * 2)}{element.GetType().Name} \"{element.name}\"";
    if (element is TextElement text)
    {
        line += $" text=\"{text.text}\"";
    }
    if (element is Image { image: not null } image)
    {
        line += $" image={image.image.width}x{image.image.height}";
    }
    Console.WriteLine(line + string.Concat(element.style.SetProperties.Select(p => $" {p.Key}={p.Value}")));
    for (int i = 0; i < element.childCount; i++)
    {
        Print(element.hierarchy.ElementAt(i), depth + 1);
    }
}

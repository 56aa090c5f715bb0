// The host's part: a run of the game (the example and the tests drive one). It starts each player's
// game as an instance (GameInstance), shares one room relay (Relay) and one Steam world between
// them, advances every instance frame by frame on the virtual clock, and takes the host's commands,
// one line each; Execute returns what the command shows.
//
//   start NAME [MOD ...]     a new player's game (or the same player's again after `NAME quit`,
//                            on the same files), with these bridged mods' stand-ins (by name or
//                            GUID, "all" for every one; their hard dependencies come along)
//   frames N  |  wait S      advance every game N frames / S seconds of the virtual clock
//   room                     the relay's rooms: name, master, actors
//   players                  the running games: name, Steam id, actor, room
//   NAME host LOBBY          opens the server list, Create New, types the name, confirms
//   NAME join OTHER|LOBBY    opens the server list and clicks the room's row (OTHER's room); a
//                            room not listed there is joined through Steam, as through an invite
//                            (its Steam lobby first); where Steam refuses, by the room's name
//   NAME invite OTHER        Steam's invite: OTHER may then enter NAME's Steam lobby whatever its type
//   NAME leave               leaves the room (the lobby page's Leave, else the game's own leave)
//   NAME key K[+K...]        presses and releases keys (KeyCode names; Enter, Esc, Ctrl, Shift, Alt)
//                            (the game binds spectate next to Mouse0, previous to Mouse1, its mute
//                            toggle to M)
//   NAME hold K S            holds a key down for S seconds (S scrolls a menu page down, W up)
//   NAME click LABEL         clicks the button with this caption on the active UI
//   NAME type TEXT           types text (Input.inputString of the next frame)
//   NAME mouse X Y           moves the mouse (screen pixels from bottom left)
//   NAME scroll N            turns the mouse wheel N notches (up positive, down negative)
//   NAME screen              the active UI as indented text
//   NAME pages               the menu's open pages, bottom to top
//   NAME log                 the log lines written since the last `log`
//   NAME state               what the game shows (level, players, health, ...)
//   NAME files | file PATH   the files of the player's work folder / one file's text
//   NAME level TO            host: shop, level, lobby, lobbymenu, mainmenu, next, arena
//   NAME dies | revive | hurt N      (acted by the room's host)
//   NAME grab OTHER|OBJECT | release | tumble [on|off]
//   NAME break VALUABLE VALUE        host: a valuable takes a hit
//   NAME friend OTHER | unfriend OTHER   Steam friends (both ways)
//   NAME quit                the game closes (OnApplicationQuit, disconnect); `start NAME` again
//   NAME takehost | flood N | destroy OTHER | announce STEAMID | voiceas OTHER   a cheat: makes
//                            itself host; sends N RPCs at once; destroys OTHER's avatar (event 204);
//                            announces another Steam id as its own; speaks through OTHER's character
//   NAME ghost               NAME's game hangs in the room: its avatar is gone from every other game
// Blank lines and lines starting with # do nothing; unknown or malformed commands say so and change
// nothing. Each player action is followed by frames of the whole run so it takes effect: one after
// type and mouse, two after a key (pressed, released), a few after a click (a page opening) and
// after a game event (dies, grab, ...: so it has reached every player).
//
// For tests: new Runner() (a temp run folder, deleted on Dispose unless KEEP_RUN is set; or a
// folder of your own, kept), Execute(line) and LastOk, this["Alice"] (a GameInstance: AllLog(),
// TakeLog(), WorkFolder, LocalAppData, SteamId, Call/Get/Run into the game), Net(instance) (in a
// room, actor, host, room name), Screen(instance), Pages(instance), Click(instance, label),
// Frames(n), Wait(s), FramesUntil(condition, seconds) and Relay.Rooms().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Host
{
    public sealed class Runner : IDisposable
    {
        const ulong FirstSteamId = 76561198000000001UL;
        const int EventFrames = 5;

        readonly List<GameInstance> instances = new List<GameInstance>();
        readonly Dictionary<string, ulong> steamIds = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<ulong, HashSet<ulong>> friends = new Dictionary<ulong, HashSet<ulong>>();
        readonly Dictionary<string, object> steamWorld = new Dictionary<string, object>();
        readonly bool tempFolder;

        public Relay Relay { get; } = new Relay();
        public string RunFolder { get; }
        public string BinFolder { get; }
        public float FrameSeconds { get; }
        public int ScreenWidth { get; set; } = 1920;
        public int ScreenHeight { get; set; } = 1080;
        // The OS language of the games started from now on (a SystemLanguage name; null: English).
        public string SystemLanguage { get; set; }
        public bool LastOk { get; private set; }
        public IReadOnlyList<GameInstance> Instances => instances;

        public Runner(string runFolder = null, float frameSeconds = 1f / 30f, string binFolder = null)
        {
            tempFolder = runFolder == null;
            RunFolder = runFolder ?? Path.Combine(Path.GetTempPath(), "sharepermissions-run-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(RunFolder);
            BinFolder = binFolder ?? AppContext.BaseDirectory;
            FrameSeconds = frameSeconds;
        }

        public GameInstance this[string name] => Find(name) ?? throw new KeyNotFoundException("no player " + name);

        public GameInstance Find(string name) => instances.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        // ---- the clock ----

        public void Frames(int n)
        {
            for (int f = 0; f < n; f++)
                foreach (var inst in instances.ToArray())
                    inst.Run(() =>
                    {
                        GameInstance.Invoke(inst.Need("Steamworks.SteamClient"), null, "RunCallbacks", new object[0]);
                        GameInstance.Invoke(inst.Need("UnityEngine.StandInLoop"), null, "Frame", new object[] { FrameSeconds });
                    });
        }

        public void Wait(double seconds) => Frames((int)Math.Ceiling(seconds / FrameSeconds - 1e-6));

        // Runs frames until the condition holds (checked after each frame), at most this long.
        public bool FramesUntil(Func<bool> done, double maxSeconds)
        {
            int max = (int)Math.Ceiling(maxSeconds / FrameSeconds);
            for (int f = 0; f < max; f++)
            {
                if (done()) return true;
                Frames(1);
            }
            return done();
        }

        // ---- commands ----

        static readonly string[] Globals = { "start", "frames", "wait", "room", "players", "help" };

        public string Execute(string line)
        {
            var output = new StringBuilder();
            LastOk = true;
            try
            {
                Dispatch((line ?? "").Trim(), output);
            }
            catch (CommandError e)
            {
                LastOk = false;
                output.AppendLine(e.Message);
            }
            catch (Exception e)
            {
                LastOk = false;
                output.AppendLine("failed: " + e);
            }
            return output.ToString().TrimEnd('\r', '\n');
        }

        sealed class CommandError : Exception { public CommandError(string m) : base(m) { } }

        static CommandError Error(string m) => new CommandError(m);

        void Dispatch(string line, StringBuilder o)
        {
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return;
            string word = First(line, out string rest);
            switch (word.ToLowerInvariant())
            {
                case "start": Start(rest, o); return;
                case "frames":
                    if (!int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 0) throw Error("malformed: frames N (a whole number)");
                    Frames(n);
                    o.AppendLine($"{n} frames");
                    return;
                case "wait":
                    if (!double.TryParse(rest.TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) || s < 0) throw Error("malformed: wait S (seconds)");
                    Wait(s);
                    o.AppendLine($"{s.ToString(CultureInfo.InvariantCulture)} s");
                    return;
                case "room": Room(o); return;
                case "players": Players(o); return;
                case "help": o.AppendLine(Help); return;
            }
            var inst = Find(word);
            if (inst == null) throw Error($"unknown command: {line} (no player {word}; try help)");
            string verb = First(rest, out string arg);
            PlayerCommand(inst, verb.ToLowerInvariant(), arg, o);
        }

        const string Help =
            "start NAME [MOD ...] | frames N | wait S | room | players\n" +
            "NAME host LOBBY | join OTHER|LOBBY | leave | key K[+K] | hold K S | click LABEL | type TEXT | mouse X Y | scroll N\n" +
            "NAME screen | pages | log | state | files | file PATH | quit\n" +
            "NAME level TO | dies | revive | hurt N | grab OTHER|OBJECT | release | tumble [on|off] | break VALUABLE VALUE | friend OTHER | unfriend OTHER | invite OTHER\n" +
            "NAME takehost | flood N | destroy OTHER | announce STEAMID | voiceas OTHER | ghost";

        static string First(string line, out string rest)
        {
            line = line.Trim();
            int sp = line.IndexOf(' ');
            rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            return sp < 0 ? line : line.Substring(0, sp);
        }

        // ---- start ----

        void Start(string args, StringBuilder o)
        {
            var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) throw Error("malformed: start NAME [MOD ...]");
            string name = words[0];
            if (!name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-') || Globals.Contains(name.ToLowerInvariant()))
                throw Error($"malformed: {name} cannot name a player (letters, digits, - and _; not a command)");
            if (Find(name) != null) throw Error($"{name} is already playing");

            // A player started before (and quit) comes back with the same Steam id and files.
            string known = steamIds.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (known != null) name = known;
            ulong steamId = known != null ? steamIds[known] : FirstSteamId + (ulong)steamIds.Count;
            var inst = new GameInstance(name, steamId, Path.Combine(RunFolder, name), BinFolder);

            var available = inst.Plugins();
            var mod = available.FirstOrDefault(p => p.Assembly == "SharePermissions");
            var others = available.Where(p => p.Assembly != "SharePermissions").ToList();
            var chosen = new List<(string Guid, string Name, string Assembly, string TypeName, string[] Needs)>();
            foreach (var want in words.Skip(1))
            {
                var found = want.Equals("all", StringComparison.OrdinalIgnoreCase) ? others
                    : others.Where(p => p.Name.Equals(want, StringComparison.OrdinalIgnoreCase) || p.Guid.Equals(want, StringComparison.OrdinalIgnoreCase)).ToList();
                if (found.Count == 0)
                    throw Error($"unknown mod {want} (there are: {string.Join(", ", others.Select(p => p.Name))})");
                foreach (var p in found) if (!chosen.Contains(p)) chosen.Add(p);
            }
            // Hard dependencies come along (as a mod manager installs them), the mod's too.
            var roots = chosen.ToList();
            if (mod.Assembly != null) roots.Add(mod);
            void AddNeeds((string Guid, string Name, string Assembly, string TypeName, string[] Needs) p)
            {
                foreach (var guid in p.Needs)
                {
                    var dep = others.FirstOrDefault(x => x.Guid == guid);
                    if (dep.Assembly == null || chosen.Contains(dep)) continue;
                    chosen.Add(dep);
                    AddNeeds(dep);
                }
            }
            foreach (var p in roots) AddNeeds(p);
            var plugins = chosen.Append(mod).Where(p => p.Assembly != null).Select(p => inst.Assembly(p.Assembly).GetType(p.TypeName, true)).ToList();

            steamIds[name] = steamId;
            instances.Add(inst);
            try
            {
                if (SystemLanguage != null) inst.Call("UnityEngine.StandInLoop", "SetSystemLanguage", SystemLanguage);
                inst.Boot(Relay, steamWorld, plugins, ScreenWidth, ScreenHeight);
                inst.Call("Steamworks.SteamHost", "SetFriends", FriendsOf(inst.SteamId).ToArray());
            }
            catch
            {
                instances.Remove(inst);
                throw;
            }
            o.AppendLine($"{name} started: Steam id {steamId}, plug-ins {string.Join(", ", chosen.Select(p => p.Name).Append(mod.Assembly != null ? mod.Name : "(the mod's Plugin is missing)"))}");
            o.AppendLine($"  work folder {inst.WorkFolder}");
            Frames(1);
        }

        HashSet<ulong> FriendsOf(ulong steamId)
        {
            if (!friends.TryGetValue(steamId, out var set)) friends[steamId] = set = new HashSet<ulong>();
            return set;
        }

        // ---- what the host reads ----

        void Room(StringBuilder o)
        {
            var rooms = Relay.Rooms();
            if (rooms.Length == 0) { o.AppendLine("no rooms"); return; }
            foreach (var r in rooms)
            {
                o.AppendLine($"room {r.Name}: master {r.MasterClientId}, {(r.IsOpen ? "open" : "closed")}, {(r.IsVisible ? "visible" : "hidden")}, max {r.MaxPlayers}");
                var custom = r.Properties.Where(kv => kv.Key is string).Select(kv => $"{kv.Key}={Show(kv.Value)}").ToList();
                if (custom.Count > 0) o.AppendLine("  properties: " + string.Join(", ", custom));
                foreach (var a in r.Actors)
                {
                    var props = a.Properties.Where(kv => kv.Key is string).Select(kv => $"{kv.Key}={Show(kv.Value)}").ToList();
                    o.AppendLine($"  actor {a.ActorNumber} {a.NickName} ({a.Label}, user {a.UserId})" + (props.Count > 0 ? " " + string.Join(", ", props) : ""));
                }
            }
        }

        static string Show(object v) => v switch
        {
            null => "null",
            string s => s,
            IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => $"{k}={Show(d[k])}")) + "}",
            IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Show)) + "]",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        void Players(StringBuilder o)
        {
            if (instances.Count == 0) { o.AppendLine("no players"); return; }
            foreach (var inst in instances)
            {
                var (inRoom, actor, master, room) = Net(inst);
                o.AppendLine($"{inst.Name}: Steam id {inst.SteamId}, " + (inRoom ? $"actor {actor} in {room}{(master ? " (host)" : "")}" : "not in a room"));
            }
        }

        // The player's place on the network: in a room, actor number, master client, room name.
        public (bool InRoom, int Actor, bool Master, string Room) Net(GameInstance inst) => inst.Run(() =>
        {
            var pn = inst.Need("Photon.Pun.PhotonNetwork");
            bool inRoom = (bool)GameInstance.Member(pn, null, "InRoom");
            if (!inRoom) return (false, 1, false, null);
            var local = GameInstance.Member(pn, null, "LocalPlayer");
            var room = GameInstance.Member(pn, null, "CurrentRoom");
            return (true, (int)GameInstance.Member(local, "ActorNumber"), (bool)GameInstance.Member(pn, null, "IsMasterClient"),
                (string)GameInstance.Member(room, "Name"));
        });

        bool InLobby(GameInstance inst) => inst.Run(() => (bool)GameInstance.Member(inst.Need("Photon.Pun.PhotonNetwork"), null, "InLobby"));

        public string[] Pages(GameInstance inst) =>
            inst.Type("MenuManager") == null ? new string[0] : (string[])inst.Call("MenuManager", "OpenPages");

        public string Screen(GameInstance inst) => inst.Run(() =>
        {
            var sb = new StringBuilder();
            ScreenWalker.Walk(inst, sb);
            return sb.ToString();
        });

        // ---- player commands ----

        void PlayerCommand(GameInstance inst, string verb, string arg, StringBuilder o)
        {
            string who = inst.Name;
            switch (verb)
            {
                case "host": Host(inst, arg, o); return;
                case "join": Join(inst, arg, o); return;
                case "leave": Leave(inst, o); return;
                case "key": Key(inst, arg, o); return;
                case "hold": Hold(inst, arg, o); return;
                case "click":
                    if (arg.Length == 0) throw Error("malformed: NAME click LABEL");
                    if (!Click(inst, arg)) throw Error($"{who}: no button \"{arg}\" on the screen");
                    Frames(EventFrames);
                    o.AppendLine($"{who} clicked {arg}");
                    return;
                case "scroll":
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float notches)) throw Error("malformed: NAME scroll N (notches, up positive)");
                    inst.Call("UnityEngine.StandInLoop", "Scroll", notches);
                    Frames(1);
                    o.AppendLine($"{who} scrolled {arg}");
                    return;
                case "type":
                    if (arg.Length == 0) throw Error("malformed: NAME type TEXT");
                    inst.Call("UnityEngine.StandInLoop", "Type", arg);
                    Frames(1);
                    o.AppendLine($"{who} typed {arg}");
                    return;
                case "mouse":
                {
                    var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (xy.Length != 2 || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                        throw Error("malformed: NAME mouse X Y");
                    inst.Call("UnityEngine.StandInLoop", "MouseMove", x, y);
                    Frames(1);
                    o.AppendLine($"{who}'s mouse at {x}, {y}");
                    return;
                }
                case "screen":
                    NoArg(arg, "screen");
                    o.AppendLine($"{who}'s screen (pages: {string.Join(" > ", Pages(inst))})");
                    o.Append(Indent(Screen(inst)));
                    return;
                case "pages":
                    NoArg(arg, "pages");
                    foreach (var p in Pages(inst)) o.AppendLine(p);
                    return;
                case "log":
                    NoArg(arg, "log");
                    var lines = inst.TakeLog();
                    if (lines.Length == 0) o.AppendLine("(no new log lines)");
                    foreach (var l in lines) o.AppendLine(l);
                    return;
                case "state":
                    NoArg(arg, "state");
                    foreach (var l in (string[])inst.Call("GameWorld", "State")) o.AppendLine(l);
                    return;
                case "files":
                    NoArg(arg, "files");
                    foreach (var f in Directory.GetFiles(inst.WorkFolder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        o.AppendLine($"{Path.GetRelativePath(inst.WorkFolder, f)} ({new FileInfo(f).Length} bytes)");
                    return;
                case "file":
                {
                    if (arg.Length == 0) throw Error("malformed: NAME file PATH (relative to the work folder; see NAME files)");
                    string path = Path.GetFullPath(Path.Combine(inst.WorkFolder, arg));
                    if (!path.StartsWith(Path.GetFullPath(inst.WorkFolder), StringComparison.Ordinal) || !File.Exists(path))
                        throw Error($"{who}: no file {arg}");
                    o.Append(File.ReadAllText(path));
                    return;
                }
                case "level":
                {
                    var to = arg.ToLowerInvariant();
                    if (!new[] { "shop", "level", "lobby", "lobbymenu", "mainmenu", "next", "arena" }.Contains(to))
                        throw Error("malformed: NAME level shop|level|lobby|lobbymenu|mainmenu|next|arena");
                    if (!(bool)inst.Call("GameWorld", "ChangeLevel", to))
                        throw Error($"{who}: the level cannot change to {to} now (only the host, not while changing level; lobby only from the shop)");
                    FramesUntil(() => !Restarting(inst), 15);
                    Frames(1);
                    o.AppendLine($"{who}: {((string[])inst.Call("GameWorld", "State"))[0]}");
                    return;
                }
                case "dies":
                case "die":
                    NoArg(arg, verb);
                    OnHost(inst, "Die", o, $"{who} died");
                    return;
                case "revive":
                case "revived":
                    NoArg(arg, verb);
                    OnHost(inst, "Revive", o, $"{who} is revived");
                    return;
                case "hurt":
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int damage) || damage <= 0) throw Error("malformed: NAME hurt N");
                    OnHost(inst, "Hurt", o, $"{who} took {damage} damage", damage);
                    return;
                case "grab":
                {
                    if (arg.Length == 0) throw Error("malformed: NAME grab OTHER|OBJECT");
                    var other = Find(arg);
                    string target = other != null ? Net(other).Actor.ToString(CultureInfo.InvariantCulture) : arg;
                    if (!(bool)inst.Call("GameWorld", "Grab", Net(inst).Actor, target)) throw Error($"{who} cannot grab {arg}");
                    Frames(EventFrames);
                    o.AppendLine($"{who} grabs {arg}");
                    return;
                }
                case "release":
                    NoArg(arg, verb);
                    if (!(bool)inst.Call("GameWorld", "Release", Net(inst).Actor)) throw Error($"{who} holds nothing");
                    Frames(EventFrames);
                    o.AppendLine($"{who} lets go");
                    return;
                case "tumble":
                {
                    var a = arg.ToLowerInvariant();
                    if (a != "" && a != "on" && a != "off") throw Error("malformed: NAME tumble [on|off]");
                    if (!(bool)inst.Call("GameWorld", "Tumble", Net(inst).Actor, a != "off")) throw Error($"{who} cannot tumble now");
                    Frames(EventFrames);
                    o.AppendLine($"{who} tumble {(a == "off" ? "off" : "on")}");
                    return;
                }
                case "break":
                {
                    int sp = arg.LastIndexOf(' ');
                    if (sp < 0 || !float.TryParse(arg.Substring(sp + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                        throw Error("malformed: NAME break VALUABLE VALUE");
                    string valuable = arg.Substring(0, sp).Trim();
                    if (!(bool)inst.Call("GameWorld", "Break", valuable, value)) throw Error($"{who}: cannot break {valuable} (the host breaks; is it there?)");
                    Frames(EventFrames);
                    o.AppendLine($"{valuable} lost {value}");
                    return;
                }
                case "friend":
                case "unfriend":
                {
                    var other = Find(arg);
                    ulong id = other?.SteamId ?? (steamIds.TryGetValue(arg, out ulong known) ? known : 0);
                    if (id == 0) throw Error($"malformed: NAME {verb} OTHER (a player of this run)");
                    if (other == inst) throw Error($"{who} cannot {verb} themself");
                    if (verb == "friend") { FriendsOf(inst.SteamId).Add(id); FriendsOf(id).Add(inst.SteamId); }
                    else { FriendsOf(inst.SteamId).Remove(id); FriendsOf(id).Remove(inst.SteamId); }
                    inst.Call("Steamworks.SteamHost", "SetFriends", FriendsOf(inst.SteamId).ToArray());
                    other?.Call("Steamworks.SteamHost", "SetFriends", FriendsOf(id).ToArray());
                    Frames(EventFrames);
                    o.AppendLine(verb == "friend" ? $"{who} and {arg} are Steam friends" : $"{who} and {arg} are no longer Steam friends");
                    return;
                }
                case "invite":
                {
                    var other = Find(arg) ?? throw Error("malformed: NAME invite OTHER (a running player)");
                    if (other == inst) throw Error($"{who} cannot invite themself");
                    inst.Call("Steamworks.SteamHost", "Invite", other.SteamId);
                    Frames(1);
                    o.AppendLine($"{who} invites {other.Name} through Steam");
                    return;
                }
                case "takehost":
                    NoArg(arg, verb);
                    if (!(bool)inst.Call("GameWorld", "TakeHost")) throw Error($"{who} cannot take the host role (in a room, not the host?)");
                    Frames(EventFrames);
                    o.AppendLine($"{who} made themself the host");
                    return;
                case "flood":
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count <= 0) throw Error("malformed: NAME flood N");
                    if (!(bool)inst.Call("GameWorld", "Flood", count)) throw Error($"{who} has no avatar in a room to send from");
                    Frames(EventFrames);
                    o.AppendLine($"{who} sent {count} RPCs");
                    return;
                case "destroy":
                {
                    var other = Find(arg) ?? throw Error("malformed: NAME destroy OTHER (a player of this run)");
                    if (!(bool)inst.Call("GameWorld", "DestroyAvatar", Net(other).Actor)) throw Error($"{who} sees no avatar of {other.Name}");
                    Frames(EventFrames);
                    o.AppendLine($"{who} sent a destroy of {other.Name}'s avatar");
                    return;
                }
                case "voiceas":
                {
                    var other = Find(arg) ?? throw Error("malformed: NAME voiceas OTHER (a player of this run)");
                    if (!(bool)inst.Call("GameWorld", "VoiceAs", Net(other).Actor)) throw Error($"{who} has no voice or sees no character of {other.Name}");
                    Frames(EventFrames);
                    o.AppendLine($"{who}'s voice claims {other.Name}'s character");
                    return;
                }
                case "announce":
                    if (!ulong.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out _)) throw Error("malformed: NAME announce STEAMID");
                    if (!(bool)inst.Call("GameWorld", "Announce", arg)) throw Error($"{who} has no avatar in a room");
                    Frames(EventFrames);
                    o.AppendLine($"{who} announces Steam id {arg}");
                    return;
                case "ghost":
                {
                    NoArg(arg, verb);
                    var (inRoom, actor, _, room) = Net(inst);
                    if (!inRoom) throw Error($"{who} is not in a room");
                    foreach (var i in instances.Where(i => i != inst && Net(i).Room == room)) i.Call("GameWorld", "Vanish", actor);
                    Frames(EventFrames);
                    o.AppendLine($"{who}'s avatar is gone from every other game in {room}");
                    return;
                }
                case "quit":
                    NoArg(arg, verb);
                    inst.Run(() =>
                    {
                        GameInstance.Invoke(inst.Need("UnityEngine.StandInLoop"), null, "Quit", new object[0]);
                        GameInstance.Invoke(inst.Need("Photon.Pun.PhotonNetwork"), null, "Disconnect", new object[0]);
                        GameInstance.Invoke(inst.Need("UnityEngine.StandInLoop"), null, "Frame", new object[] { FrameSeconds });
                    });
                    instances.Remove(inst);
                    Frames(1);
                    o.AppendLine($"{who} quit the game");
                    return;
                default:
                    throw Error($"unknown command: {who} {verb} {arg}".TrimEnd() + " (try help)");
            }
        }

        static void NoArg(string arg, string verb)
        {
            if (arg.Length > 0) throw Error($"malformed: NAME {verb} takes nothing after it");
        }

        static string Indent(string text) =>
            string.Concat(text.Split('\n').Where(l => l.Length > 0).Select(l => "  " + l.TrimEnd('\r') + "\n"));

        bool Restarting(GameInstance inst) => inst.Run(() =>
        {
            var run = GameInstance.Member(inst.Need("RunManager"), null, "instance");
            return run != null && (bool)GameInstance.Member(run, "restarting");
        });

        // A game event the room's host acts on (a death, a revive, damage), for this player.
        void OnHost(GameInstance inst, string entry, StringBuilder o, string done, params object[] more)
        {
            var (inRoom, actor, _, room) = Net(inst);
            var host = inst;
            if (inRoom)
            {
                host = instances.FirstOrDefault(i => { var n = Net(i); return n.InRoom && n.Master && n.Room == room; })
                    ?? throw Error($"no host in {inst.Name}'s room");
            }
            var args = new object[] { actor }.Concat(more).ToArray();
            if (!(bool)host.Call("GameWorld", entry, args)) throw Error($"{inst.Name}: {entry.ToLowerInvariant()} refused (not in a level, already so, or no avatar)");
            Frames(EventFrames);
            o.AppendLine(done);
        }

        // ---- keys and clicks ----

        static readonly Dictionary<string, string> KeyAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Enter"] = "Return", ["Esc"] = "Escape", ["Ctrl"] = "LeftControl", ["Control"] = "LeftControl",
            ["Shift"] = "LeftShift", ["Alt"] = "LeftAlt", ["Del"] = "Delete",
        };

        void Hold(GameInstance inst, string arg, StringBuilder o)
        {
            var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !double.TryParse(parts[1].TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) || s <= 0)
                throw Error("malformed: NAME hold K S (a KeyCode name, seconds)");
            string k = KeyAliases.TryGetValue(parts[0], out string alias) ? alias : parts[0];
            if (!Enum.TryParse(inst.Need("UnityEngine.KeyCode"), k, true, out object key) || int.TryParse(k, out _))
                throw Error($"unknown key {parts[0]}");
            inst.Call("UnityEngine.StandInLoop", "Key", key.ToString(), true);
            Wait(s);
            inst.Call("UnityEngine.StandInLoop", "Key", key.ToString(), false);
            Frames(1);
            o.AppendLine($"{inst.Name} held {key} for {s.ToString(CultureInfo.InvariantCulture)} s");
        }

        void Key(GameInstance inst, string arg, StringBuilder o)
        {
            if (arg.Length == 0 || arg.Contains(' ')) throw Error("malformed: NAME key K[+K...] (KeyCode names)");
            var keyCode = inst.Need("UnityEngine.KeyCode");
            var keys = new List<string>();
            foreach (var part in arg.Split('+'))
            {
                string k = KeyAliases.TryGetValue(part, out string alias) ? alias : part;
                if (k.Length == 0 || !Enum.TryParse(keyCode, k, true, out object parsed) || int.TryParse(k, out _))
                    throw Error($"unknown key {part}");
                keys.Add(parsed.ToString());
            }
            foreach (var k in keys) inst.Call("UnityEngine.StandInLoop", "Key", k, true);
            foreach (var k in Enumerable.Reverse(keys)) inst.Call("UnityEngine.StandInLoop", "Key", k, false);
            Frames(2);
            o.AppendLine($"{inst.Name} pressed {string.Join("+", keys)}");
        }

        // Clicks the button with this caption: the game's own way first (a MenuButton on the page
        // that takes input, or a plain Button), else any button on the screen whose caption or text
        // matches, else a MenuLib pop-up page's button. False when there is none.
        public bool Click(GameInstance inst, string label) => inst.Run(() =>
        {
            var manager = inst.Type("MenuManager");
            if (manager != null && (bool)GameInstance.Invoke(manager, null, "Click", new object[] { label })) return true;
            string want = ScreenWalker.Plain(label);
            var walker = ScreenWalker.Walk(inst, null);
            var hit = walker.Buttons.LastOrDefault(b => string.Equals(ScreenWalker.Plain(b.Caption), want, StringComparison.OrdinalIgnoreCase))
                ?? walker.Buttons.LastOrDefault(b => string.Equals(ScreenWalker.Plain(b.AllText), want, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return false;
            var type = hit.Target.GetType();
            if (type.Name == "REPOPopupPage") return (bool)GameInstance.Invoke(type, hit.Target, "Click", new object[] { hit.Caption });
            for (var t = type; t != null; t = t.BaseType)
                if (t.Name == "MenuButton") { GameInstance.Invoke(type, hit.Target, "OnSelect", new object[0]); return true; }
            var onClick = GameInstance.Member(hit.Target, "onClick");
            GameInstance.Invoke(onClick.GetType(), onClick, "Invoke", new object[0]);
            return true;
        });

        // ---- host and join ----

        void Host(GameInstance inst, string lobby, StringBuilder o)
        {
            if (lobby.Length == 0) throw Error("malformed: NAME host LOBBY");
            if (Net(inst).InRoom) throw Error($"{inst.Name} is already in a room");
            OpenServerList(inst);
            if (!FramesUntil(() => InLobby(inst), 10)) throw Error($"{inst.Name}: the server list did not reach Photon's lobby");
            Frames(2);
            if (!Click(inst, "Create New")) throw Error($"{inst.Name}: no Create New button (pages: {string.Join(" > ", Pages(inst))})");
            Frames(3);
            inst.Call("UnityEngine.StandInLoop", "Type", lobby);
            Frames(2);
            if (!Net(inst).InRoom && !Click(inst, "Confirm")) { inst.Call("UnityEngine.StandInLoop", "Key", "Return", true); inst.Call("UnityEngine.StandInLoop", "Key", "Return", false); }
            if (!FramesUntil(() => Net(inst).InRoom, 10)) throw Error($"{inst.Name}: no room made (pages: {string.Join(" > ", Pages(inst))})");
            FramesUntil(() => LobbyShown(inst), 10);
            Frames(2);
            var net = Net(inst);
            o.AppendLine($"{inst.Name} hosts {net.Room} (actor {net.Actor}; pages: {string.Join(" > ", Pages(inst))})");
        }

        // Opens the server list from the main menu (reopens it when it is open off Photon's lobby).
        void OpenServerList(GameInstance inst)
        {
            if (ServerListOpen(inst))
            {
                if (InLobby(inst)) return;
                Click(inst, "Back");
                Frames(EventFrames);
            }
            if (!Click(inst, "Server List")) throw Error($"{inst.Name}: no Server List button (pages: {string.Join(" > ", Pages(inst))})");
        }

        bool ServerListOpen(GameInstance inst) => Pages(inst).Any(p => p.StartsWith("* ") && p.Contains("Server List"));

        bool LobbyShown(GameInstance inst) => Pages(inst).Any(p => p.Contains("Lobby") && p.Contains("[Active]"));

        void Join(GameInstance inst, string target, StringBuilder o)
        {
            if (target.Length == 0) throw Error("malformed: NAME join OTHER|LOBBY");
            if (Net(inst).InRoom) throw Error($"{inst.Name} is already in a room");
            string room = target;
            var other = Find(target);
            if (other != null)
            {
                var n = Net(other);
                if (!n.InRoom) throw Error($"{other.Name} is not in a room");
                room = n.Room;
            }
            OpenServerList(inst);
            if (!FramesUntil(() => InLobby(inst), 10)) throw Error($"{inst.Name}: the server list did not reach Photon's lobby");
            string how = "";
            if (!FramesUntil(() => Click(inst, room), 5))
            {
                // Not listed (hidden, or the list is searched): through Steam, as an invite does (the
                // Steam lobby first, then its room); where Steam refuses, by the room's name.
                var listed = Relay.Rooms().FirstOrDefault(r => r.Name == room);
                ulong lobbyId = 0;
                bool steam = listed != null && listed.Properties.TryGetValue("steamLobby", out object lobbyText)
                    && ulong.TryParse(lobbyText as string, out lobbyId)
                    && inst.Run(() =>
                    {
                        var manager = GameInstance.Member(inst.Need("SteamLobbyManager"), null, "instance");
                        return manager != null && (bool)GameInstance.Invoke(manager.GetType(), manager, "JoinThroughSteam", new object[] { lobbyId, room });
                    });
                how = steam ? " (not on the server list: joined through Steam, as through an invite)"
                    : " (not on the server list, and Steam refused: joined by the room's name)";
                if (!steam) inst.Call("Photon.Pun.PhotonNetwork", "JoinRoom", room);
            }
            if (!FramesUntil(() => Net(inst).InRoom, 10)) throw Error($"{inst.Name}: could not join {room}{how} (pages: {string.Join(" > ", Pages(inst))})");
            FramesUntil(() => LobbyShown(inst), 10);
            Frames(2);
            var net = Net(inst);
            o.AppendLine($"{inst.Name} joined {net.Room}{how} (actor {net.Actor}; pages: {string.Join(" > ", Pages(inst))})");
        }

        void Leave(GameInstance inst, StringBuilder o)
        {
            if (!Net(inst).InRoom) throw Error($"{inst.Name} is not in a room");
            bool clicked = LobbyShown(inst) && Click(inst, "Leave");
            if (!clicked) inst.Call("MenuPrefabs", "LeaveToMainMenu");
            if (!FramesUntil(() => !Net(inst).InRoom, 10)) throw Error($"{inst.Name}: still in the room");
            Frames(2);
            o.AppendLine($"{inst.Name} left the room (pages: {string.Join(" > ", Pages(inst))})");
        }

        public void Dispose()
        {
            foreach (var inst in instances.ToArray())
            {
                try { inst.Call("UnityEngine.StandInLoop", "Quit"); } catch { }
            }
            instances.Clear();
            if (tempFolder && Environment.GetEnvironmentVariable("KEEP_RUN") == null)
            {
                try { Directory.Delete(RunFolder, true); } catch { }
            }
        }
    }
}

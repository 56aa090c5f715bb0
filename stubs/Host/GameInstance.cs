// The host's part: one player's game, as an instance in its own AssemblyLoadContext. The context
// holds its own copies of the stand-ins (UnityEngine, Photon, Steamworks, BepInEx, Assembly-CSharp,
// the other mods' stand-ins) and of the mod (SharePermissions), loaded by path from the running
// program's folder, so every static is per player; 0Harmony, Host itself and the BCL come from the
// default context. The instance has its own work folder (BepInEx root, persistent data, the local
// application data the mod keeps its private files in), Steam id and name.
//
// Every call into the instance goes through Enter(): one instance runs at a time (a process-wide
// lock, so parallel tests cannot interleave), with XDG_DATA_HOME (LocalApplicationData on Linux and
// macOS) pointing at the instance's own folder and the instance's context as the contextual
// reflection context (Type.GetType("X, MenuLib") resolves in the instance). While an instance is
// entered, AppDomain.GetAssemblies() lists only its own copies besides the shared assemblies, so a
// scan "for the first assembly that defines X" cannot pick another player's copy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using HarmonyLib;

namespace Host
{
    public sealed class GameInstance
    {
        // The host's stand-ins every instance loads a copy of. The plug-ins (the mod, the other mods'
        // stand-ins: every DLL of the folder that references BepInEx) are copied too, and so is any
        // other DLL of the program's folder they ask for, except the shared ones.
        internal static readonly string[] HostAssemblies = { "UnityEngine", "Photon", "Steamworks", "BepInEx", "Assembly-CSharp" };
        internal static readonly string[] SharedAssemblies = { "0Harmony", "Host" };
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> ownNames =
            new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(HostAssemblies.ToDictionary(n => n, n => true));

        static readonly object gate = new object();
        [ThreadStatic] static GameInstance current;
        static GameInstance lastEntered;

        readonly InstanceContext context;
        readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        object unityLog;
        int logRead;

        public string Name { get; }
        public ulong SteamId { get; }
        public string WorkFolder { get; }
        public string BepInExRoot => Path.Combine(WorkFolder, "BepInEx");
        public string PersistentDataPath => Path.Combine(WorkFolder, "persistent");
        public string LocalAppData => Path.Combine(WorkFolder, "localappdata");
        public string LogFile => Path.Combine(BepInExRoot, "LogOutput.log");
        public bool Booted { get; private set; }
        internal AssemblyLoadContext Context => context;

        readonly string binFolder;

        internal GameInstance(string name, ulong steamId, string workFolder, string binFolder)
        {
            this.binFolder = binFolder;
            Name = name;
            SteamId = steamId;
            WorkFolder = workFolder;
            AssemblyFilter.Install();
            context = new InstanceContext(name, binFolder);
        }

        // ---- entering the instance ----

        public T Run<T>(Func<T> call)
        {
            lock (gate)
            {
                var before = current;
                string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                current = this;
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
                if (lastEntered != this) { lastEntered = this; HarmonyNames.Forget(); }
                try
                {
                    using (context.EnterContextualReflection())
                    {
                        try { return call(); }
                        finally { PumpUnityLog(); }
                    }
                }
                finally
                {
                    current = before;
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", before != null ? before.LocalAppData : xdg);
                }
            }
        }

        public void Run(Action call) => Run<object>(() => { call(); return null; });

        internal static GameInstance Current => current;

        // ---- reflection into the instance ----

        public Assembly Assembly(string name) => context.LoadFromAssemblyName(new AssemblyName(name));

        // A type of the instance by full name ("UnityEngine.StandInLoop", "GameWorld"), or null.
        public Type Type(string fullName)
        {
            if (types.TryGetValue(fullName, out var t)) return t;
            foreach (var asm in HostAssemblies.Select(Assembly).Concat(context.Assemblies))
            {
                t = asm.GetType(fullName, false);
                if (t != null) break;
            }
            return types[fullName] = t;
        }

        // Calls a static method of the instance (by name and argument count) inside the instance.
        public object Call(string typeName, string method, params object[] args) =>
            Run(() => Invoke(Need(typeName), null, method, args));

        // Reads a static property or field of the instance.
        public object Get(string typeName, string member) => Run(() => Member(Need(typeName), null, member));

        internal Type Need(string typeName) =>
            Type(typeName) ?? throw new InvalidOperationException($"{Name}: the game has no {typeName}");

        internal static object Invoke(Type type, object target, string method, object[] args)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | (target == null ? BindingFlags.Static : BindingFlags.Instance);
            MethodInfo found = null;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(flags | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == method && Fits(m, args));
            if (found == null) throw new MissingMethodException(type.FullName, method);
            var ps = found.GetParameters();
            object[] actual = args;
            if (ps.Length > 0 && ps[^1].GetCustomAttribute<ParamArrayAttribute>() != null
                && !(args.Length == ps.Length && (args[^1] == null || ps[^1].ParameterType.IsInstanceOfType(args[^1]))))
            {
                var rest = Array.CreateInstance(ps[^1].ParameterType.GetElementType(), args.Length - ps.Length + 1);
                for (int i = 0; i < rest.Length; i++) rest.SetValue(args[ps.Length - 1 + i], i);
                actual = args.Take(ps.Length - 1).Append(rest).ToArray();
            }
            else if (args.Length < ps.Length)
                actual = args.Concat(ps.Skip(args.Length).Select(p => p.DefaultValue)).ToArray();
            try { return found.Invoke(target, actual); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static bool Fits(MethodInfo m, object[] args)
        {
            if (m.IsGenericMethodDefinition) return false;
            var ps = m.GetParameters();
            bool paramsLast = ps.Length > 0 && ps[^1].GetCustomAttribute<ParamArrayAttribute>() != null;
            if (args.Length > ps.Length && !paramsLast) return false;
            if (args.Length < ps.Length - (paramsLast ? 1 : 0) && !ps.Skip(args.Length).All(p => p.HasDefaultValue || p.GetCustomAttribute<ParamArrayAttribute>() != null)) return false;
            for (int i = 0; i < Math.Min(args.Length, ps.Length); i++)
            {
                if (args[i] == null) continue;
                var want = ps[i].ParameterType;
                if (want.IsInstanceOfType(args[i])) continue;
                if (paramsLast && i == ps.Length - 1 && want.GetElementType().IsInstanceOfType(args[i])) continue;
                return false;
            }
            return true;
        }

        // A property or field (public or not, static when target is null) up the type's bases.
        internal static object Member(Type type, object target, string name)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | (target == null ? BindingFlags.Static : BindingFlags.Instance);
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, flags | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(target);
                var f = t.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
            }
            throw new MissingMemberException(type.FullName, name);
        }

        internal static object Member(object target, string name) => Member(target.GetType(), target, name);

        internal static bool TryMember(object target, string name, out object value)
        {
            value = null;
            if (target == null) return false;
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, flags | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) { value = p.GetValue(target); return true; }
                var f = t.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (f != null) { value = f.GetValue(target); return true; }
            }
            return false;
        }

        // ---- boot ----

        // Boots the game as the game does: Steam, the relay hook, the chainloader with the chosen
        // plug-ins (the bridged mods' stand-ins first, then the mod's Plugin), then the game itself,
        // which shows the main menu.
        internal void Boot(Relay relay, Dictionary<string, object> steamWorld, IEnumerable<Type> plugins, int screenWidth, int screenHeight)
        {
            Directory.CreateDirectory(BepInExRoot);
            Directory.CreateDirectory(PersistentDataPath);
            Directory.CreateDirectory(LocalAppData);
            Run(() =>
            {
                Invoke(Need("UnityEngine.StandInLoop"), null, "SetPersistentDataPath", new object[] { PersistentDataPath });
                Invoke(Need("UnityEngine.StandInLoop"), null, "SetScreen", new object[] { screenWidth, screenHeight });
                Invoke(Need("Steamworks.SteamHost"), null, "Start", new object[] { SteamId, Name, steamWorld });
                Invoke(Need("Photon.Realtime.StandInRelay"), null, "Attach", new object[] { relay, Name });
                Invoke(Need("BepInEx.Bootstrap.Chainloader"), null, "Start", new object[] { BepInExRoot, plugins.ToArray() });
                Invoke(Need("GameWorld"), null, "Boot", new object[0]);
            });
            Booted = true;
        }

        // The plug-in classes this instance can load: every [BepInPlugin] type of the other mods'
        // stand-ins and of the mod, read from the DLLs' metadata, so that a plug-in that is not
        // chosen is never loaded (the mod's bridges scan the loaded assemblies for another mod's
        // types). (GUID, Name, assembly, type, hard dependency GUIDs)
        internal List<(string Guid, string Name, string Assembly, string TypeName, string[] Needs)> Plugins()
        {
            var list = new List<(string, string, string, string, string[])>();
            foreach (var asmName in PluginAssemblies(binFolder))
            {
                using var stream = File.OpenRead(Path.Combine(binFolder, asmName + ".dll"));
                using var pe = new System.Reflection.PortableExecutable.PEReader(stream);
                var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
                foreach (var handle in md.TypeDefinitions)
                {
                    var type = md.GetTypeDefinition(handle);
                    string[] plugin = null;
                    var needs = new List<string>();
                    foreach (var ah in type.GetCustomAttributes())
                    {
                        var attr = md.GetCustomAttribute(ah);
                        if (attr.Constructor.Kind != System.Reflection.Metadata.HandleKind.MemberReference) continue;
                        var ctor = md.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)attr.Constructor);
                        if (ctor.Parent.Kind != System.Reflection.Metadata.HandleKind.TypeReference) continue;
                        string attrName = md.GetString(md.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)ctor.Parent).Name);
                        var blob = md.GetBlobReader(attr.Value);
                        blob.ReadUInt16(); // the prolog
                        if (attrName == "BepInPlugin")
                            plugin = new[] { blob.ReadSerializedString(), blob.ReadSerializedString() };
                        else if (attrName == "BepInDependency")
                        {
                            string guid = blob.ReadSerializedString();
                            if (blob.ReadInt32() == 1) needs.Add(guid); // DependencyFlags.HardDependency
                        }
                    }
                    if (plugin == null) continue;
                    string ns = md.GetString(type.Namespace);
                    string typeName = (ns.Length > 0 ? ns + "." : "") + md.GetString(type.Name);
                    list.Add((plugin[0], plugin[1], asmName, typeName, needs.ToArray()));
                }
            }
            return list;
        }

        // The names of the plug-in assemblies of the program's folder: the DLLs that reference
        // BepInEx (read from their metadata, without loading them).
        internal static string[] PluginAssemblies(string bin)
        {
            lock (pluginAssemblies)
            {
                if (pluginAssemblies.TryGetValue(bin, out var known)) return known;
                var found = new List<string>();
                foreach (var path in Directory.GetFiles(bin, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
                {
                    try
                    {
                        using var stream = File.OpenRead(path);
                        using var pe = new System.Reflection.PortableExecutable.PEReader(stream);
                        if (!pe.HasMetadata) continue;
                        var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
                        if (!md.IsAssembly) continue;
                        string self = md.GetString(md.GetAssemblyDefinition().Name);
                        if (Array.IndexOf(HostAssemblies, self) >= 0 || Array.IndexOf(SharedAssemblies, self) >= 0) continue;
                        if (md.AssemblyReferences.Any(r => md.GetString(md.GetAssemblyReference(r).Name).StartsWith("xunit", StringComparison.Ordinal))) continue;
                        if (md.AssemblyReferences.Any(r => md.GetString(md.GetAssemblyReference(r).Name) == "BepInEx")) found.Add(self);
                    }
                    catch (BadImageFormatException) { }
                }
                // The other mods' stand-ins first, the mod last (its plug-in loads after theirs).
                return pluginAssemblies[bin] = found.OrderBy(n => n == "SharePermissions").ToArray();
            }
        }

        static readonly Dictionary<string, string[]> pluginAssemblies = new Dictionary<string, string[]>();

        // ---- the log ----

        // Unity's Debug lines go into the BepInEx log as "Unity Log", as BepInEx does in the game.
        void PumpUnityLog()
        {
            var loop = Type("UnityEngine.StandInLoop");
            if (loop == null) return;
            var lines = (string[])Invoke(loop, null, "TakeLog", new object[0]);
            if (lines.Length == 0) return;
            if (unityLog == null)
            {
                var logger = Type("BepInEx.Logging.Logger");
                if (logger == null) return;
                unityLog = Invoke(logger, null, "CreateLogSource", new object[] { "Unity Log" });
            }
            foreach (var line in lines)
            {
                string level = "Info", text = line;
                int close = line.IndexOf("] ", StringComparison.Ordinal);
                if (line.StartsWith("[") && close > 0) { level = line.Substring(1, close - 1); text = line.Substring(close + 2); }
                string method = level == "Warning" ? "LogWarning" : level == "Error" || level == "Exception" ? "LogError" : "LogInfo";
                Invoke(unityLog.GetType(), unityLog, method, new object[] { text });
            }
        }

        // The log lines written since the last call.
        public string[] TakeLog() => Run(() =>
        {
            var logger = Type("BepInEx.Logging.Logger");
            if (logger == null) return new string[0];
            var lines = (List<string>)Member(logger, null, "Lines");
            var fresh = lines.Skip(logRead).ToArray();
            logRead = lines.Count;
            return fresh;
        });

        // Every log line of the instance so far.
        public string[] AllLog() => Run(() =>
        {
            var logger = Type("BepInEx.Logging.Logger");
            return logger == null ? new string[0] : ((List<string>)Member(logger, null, "Lines")).ToArray();
        });

        public override string ToString() => Name;

        // ---- the load context ----

        sealed class InstanceContext : AssemblyLoadContext
        {
            readonly string bin;

            public InstanceContext(string name, string bin) : base("game " + name) { this.bin = bin; }

            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name == null || Array.IndexOf(SharedAssemblies, name.Name) >= 0) return null;
                string path = Path.Combine(bin, name.Name + ".dll");
                if (!File.Exists(path)) return null;
                ownNames[name.Name] = true;
                return LoadFromAssemblyPath(path);
            }
        }

        // Harmony builds each patched method through MonoMod, which turns type and member names
        // back into reflection objects through process-wide caches keyed by name
        // (MonoMod.Utils.ReflectionHelper): a second instance patching its own copy of a method
        // would get the first instance's UnityEngine, Photon, ... types in its patched body (and
        // fail at run time with a type mismatch). The caches are emptied whenever another
        // instance is entered, so names resolve again, in the entered instance.
        static class HarmonyNames
        {
            static readonly System.Collections.IDictionary[] caches = Find();

            static System.Collections.IDictionary[] Find()
            {
                var helper = typeof(Harmony).Assembly.GetType("MonoMod.Utils.ReflectionHelper", false);
                if (helper == null) return new System.Collections.IDictionary[0];
                return new[] { "AssemblyCache", "AssembliesCache", "ResolveReflectionCache" }
                    .Select(n => helper.GetField(n, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) as System.Collections.IDictionary)
                    .Where(d => d != null).ToArray();
            }

            public static void Forget()
            {
                foreach (var cache in caches)
                    lock (cache) cache.Clear();
            }
        }

        // While an instance is entered, the list of loaded assemblies leaves out the other
        // instances' copies (and the default context's copies of the instance assemblies).
        static class AssemblyFilter
        {
            static int installed;

            public static void Install()
            {
                if (Interlocked.Exchange(ref installed, 1) == 1) return;
                var harmony = new Harmony("Host.AssemblyFilter");
                var postfix = new HarmonyMethod(typeof(AssemblyFilter).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(typeof(AppDomain).GetMethod(nameof(AppDomain.GetAssemblies), System.Type.EmptyTypes), postfix: postfix);
            }

            static void Postfix(ref Assembly[] __result)
            {
                var inst = current;
                if (inst == null) return;
                __result = __result.Where(a =>
                {
                    var ctx = AssemblyLoadContext.GetLoadContext(a);
                    if (ctx == inst.context) return true;
                    if (ctx is InstanceContext) return false;
                    return !ownNames.ContainsKey(a.GetName().Name ?? "");
                }).ToArray();
            }
        }
    }
}

// Stand-in for the Torritix client agent framework, which can't be had: only the members that
// the plug-in uses. The registry types work on Mono's real Microsoft.Win32.Registry. Mono loses
// changes to a key while two handles on it are open at once, so every user of the registry in
// this process opens and closes its keys under a lock on Registry.LocalMachine.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common.Annotations
{
    public enum PluginOrderGroupType { Subagent }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name, PluginOrderGroupType orderGroup)
        {
            Id = id;
            Name = name;
            OrderGroup = orderGroup;
        }
        public string Id { get; }
        public string Name { get; }
        public PluginOrderGroupType OrderGroup { get; }
        public string? Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DescriptorAttribute : Attribute { public string? Description { get; set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublisherAttribute : Attribute
    {
        public string? Name { get; set; }
        public string? Website { get; set; }
        public string? Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute { public string? Id { get; set; } }
}

namespace Torritix.Client.Framework.Common.PluginConditions
{
    /// <summary>A plug-in's condition; this base stands for one that is neither running nor in error.</summary>
    public class PluginCondition { }
    public class PluginRunningCondition : PluginCondition { }
    public class PluginErrorCondition : PluginCondition { }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgentPlugin : IDisposable
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public class AgentPluginInfo
    {
        public string? PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string? PluginVersion { get; set; }
        public string? PluginApiVersion { get; set; }
        public string? PluginDescription { get; set; }
    }

    public interface IAgent
    {
        IPluginManager PluginManager { get; }
        ILog CreateLogger(string logId, Type type);
    }

    public interface IPluginManager
    {
        /// <summary>The plug-in of type T, or null.</summary>
        Task<T?> FindPluginByTypeAsync<T>() where T : class;
    }

    public interface ILog
    {
        void Info(string message);
        void Trace(string message);
        void Error(string message);
        void Error(Exception exception, string message);
    }

    public interface IFrameworkPluginConditionNotification
    {
        event EventHandler PluginConditionChangeHandler;
        Task<PluginCondition> CurrentConditionAsync();
    }

    public interface IRegistryLocalMachine
    {
        string Hive { get; }
        bool SubKeyExists(string path);
        void CreateSubKey(string path);
        int GetRegKeyInt(string path, string name, int defaultValue);
        void DeleteValue(string path, string name, bool registrySetter);
    }

    public interface IRegistryWatcher : IDisposable
    {
        event EventHandler Changed;
        void Start();
    }
}

namespace Torritix.Client.Framework.Common
{
    public static class FrameworkPluginIds
    {
        public const string LegacyPluginId = "{00000000-0000-0000-0000-000000000001}";
    }

    public sealed class RegistryWrapper : IRegistryLocalMachine
    {
        public static IRegistryLocalMachine LocalMachine { get; } = new RegistryWrapper();

        public string Hive => Registry.LocalMachine.Name;

        public bool SubKeyExists(string path)
        {
            lock (Registry.LocalMachine)
                using (var key = Registry.LocalMachine.OpenSubKey(path)) return key != null;
        }

        public void CreateSubKey(string path)
        {
            lock (Registry.LocalMachine) Registry.LocalMachine.CreateSubKey(path).Dispose();
        }

        public int GetRegKeyInt(string path, string name, int defaultValue)
        {
            lock (Registry.LocalMachine)
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                    return key?.GetValue(name) is int value ? value : defaultValue;
        }

        public void DeleteValue(string path, string name, bool registrySetter)
        {
            lock (Registry.LocalMachine)
                using (var key = Registry.LocalMachine.OpenSubKey(path, true))
                    key?.DeleteValue(name, false);
        }
    }

    /// <summary>
    /// Mono has no registry change notification, so this looks at the key's values a few times a
    /// second and raises Changed when they differ from what it last saw.
    /// </summary>
    public sealed class RegistryWatcherWrapper : IRegistryWatcher
    {
        private const int PeriodMs = 200;
        private readonly string _subKey;
        private Timer? _timer;
        private string _lastSeen = "";

        /// <param name="keyPath">HKEY_LOCAL_MACHINE, the one hive served, then the key's path, after '/' or '\'.</param>
        public RegistryWatcherWrapper(string keyPath)
        {
            _subKey = keyPath.Substring(keyPath.IndexOfAny(new[] { '/', '\\' }) + 1);
        }

        public event EventHandler? Changed;

        public void Start()
        {
            _lastSeen = Snapshot();
            _timer = new Timer(_ => Poll(), null, PeriodMs, PeriodMs);
        }

        private void Poll()
        {
            var seen = Snapshot();
            if (seen == _lastSeen) return;
            _lastSeen = seen;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private string Snapshot()
        {
            lock (Registry.LocalMachine)
                using (var key = Registry.LocalMachine.OpenSubKey(_subKey))
                    return key == null ? "" : string.Join("\n", key.GetValueNames().OrderBy(n => n).Select(n => n + "=" + key.GetValue(n)));
        }

        public void Dispose() => _timer?.Dispose();
    }
}

// Stand-in for the Torritix client agent, a host that can't be had: it holds the plug-ins it is
// made with, finds them by type and gives loggers that write to the console.
using System;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Agent
{
    public sealed class Agent : IAgent, IPluginManager
    {
        private readonly object[] _plugins;

        public Agent(params object[] plugins) => _plugins = plugins;

        public IPluginManager PluginManager => this;

        public ILog CreateLogger(string logId, Type type) => new ConsoleLog(logId);

        public Task<T?> FindPluginByTypeAsync<T>() where T : class => Task.FromResult<T?>(_plugins.OfType<T>().FirstOrDefault());
    }

    public sealed class ConsoleLog : ILog
    {
        private readonly string _logId;

        public ConsoleLog(string logId) => _logId = logId;

        public void Info(string message) => Write("INFO", message);
        public void Trace(string message) => Write("TRACE", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(Exception exception, string message) => Write("ERROR", message + " " + exception.Message);

        private void Write(string level, string message) => Console.WriteLine($"[{_logId}] {level} {message}");
    }
}

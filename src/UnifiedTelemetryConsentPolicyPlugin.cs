/*
 * Passes a telemetry consent policy value from the local-machine registry on to a separate consent
 * component, then deletes the value. Start makes sure the policy key exists and starts a watcher
 * on it. A background task then finds the ITelemetryConsentUpdate plugin, subscribes to its
 * condition changes and runs one read straight away. Each trigger (registry change, condition
 * change, first run) goes through RetrieveConsentAsync, which a one-slot semaphore lets run one
 * read at a time. Stop detaches the handlers, and Dispose also releases the watcher.
 */
#pragma warning disable CS0108 //The member hides the inherited member. Consider the use of the new keyword if hiding was intended.
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using NGA.Manager.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
#pragma warning restore CS0108


namespace NGA.TelemetryConsentPlugin
{
    /// <summary>
    /// This plugin gets the configuration update for GPO and notify UTIL agent
    /// </summary>
    [Plugin(PluginId, PluginName, PluginOrderGroupType.Subagent, Version = PluginVersion)]
    [Descriptor(Description = PluginDescription)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PluginRequires(Id = FrameworkPluginIds.LegacyPluginId)]
    public class UnifiedTelemetryConsentPolicyPlugin : IAgentPlugin
    {
        /// <summary>
        /// Logger id used by the one-argument constructor.
        /// </summary>
        private const string LogId = "UniTelConsPolPgn";
        private const string PluginName = "Unified Telemetry Consent Policy Plugin";
        private const string PluginVersion = "1.0.0";
        /// <summary>
        /// Parsed with new Guid in GetAgentPluginInfo, so it must stay a valid GUID string; the
        /// braced form parses.
        /// </summary>
        private const string PluginId = "{54C0A542-D1D5-4E66-9E74-D2E335619A8A}";
        private const string PluginDescription = "System level Unified Telemetry Consent Policy Plugin";
        private const string PublisherCompany = "Torritix Inc";
        private const string PublisherWebsite = "https://torritix.example";
        private const string PublisherSupport = "Contact DCF Team.";
        private const string UnifiedTelemetryConsentPolicyPath = @"SOFTWARE\Policies\Torritix\Telemetry";
        /// <summary>
        /// Name of the DWORD value under the policy key; only 0 and 1 are acted on.
        /// </summary>
        private const string UnifiedTelemetryConsentPolicyValue = "TelemetryConsent";
        /// <summary>
        /// Set only by OnStopPlugin, so a second stop returns early; nothing in this class clears
        /// it.
        /// </summary>
        private bool _pluginStopped;
        /// <summary>
        /// Found lazily by the start task or the condition handler. It stays null until the plugin
        /// manager returns a match, and reads are skipped while it is null.
        /// </summary>
        private ITelemetryConsentUpdate? _telemetryConsent;
        private readonly IAgent? _agent;
        private readonly ILog _log;
        readonly IRegistryLocalMachine _registryWrapper = RegistryWrapper.LocalMachine;
        private bool _disposed = false;
        private IRegistryWatcher? _registryWatcher;
        /// <summary>
        /// Initial and maximum count of 1 makes this an async mutex around the read, forward and
        /// delete sequence.
        /// </summary>
        private readonly SemaphoreSlim _retrieveLock = new SemaphoreSlim(1, 1);
        private bool PluginStopped
        {
            get => _pluginStopped;
            set
            {
                if (value != _pluginStopped)
                {
                    _pluginStopped = value;
                }
            }
        }

        public UnifiedTelemetryConsentPolicyPlugin(IAgent agent) :
            this(agent, LogId)
        {
        }

        public UnifiedTelemetryConsentPolicyPlugin(IAgent agent, string logId)
        {
            _agent = agent;
            // The agent is used here without a null check, so a null agent throws during
            // construction.
            _log = agent.CreateLogger(logId, typeof(UnifiedTelemetryConsentPolicyPlugin));
        }

        /// <summary>
        /// Watch for GP update for registry watcher
        /// </summary>
        private void InitializeRegistryWatcher()
        {
            try
            {
                // Creating the key first means the path given to the watcher exists before it
                // starts.
                if (!_registryWrapper.SubKeyExists(UnifiedTelemetryConsentPolicyPath))
                {
                    _log.Info("UnifiedTelemetryConsentPolicyPlugin - SOFTWARE\\Policies\\Torritix\\Telemetry does not exist");
                    _registryWrapper.CreateSubKey(UnifiedTelemetryConsentPolicyPath);
                    _log.Info("UnifiedTelemetryConsentPolicyPlugin - SOFTWARE\\Policies\\Torritix\\Telemetry, created sub key");
                    
                }
                // The watcher path is the hive name joined to the key path with a backslash. An
                // existing watcher is reused rather than replaced.
                _registryWatcher = _registryWatcher ?? new RegistryWatcherWrapper(System.IO.Path.Combine(RegistryWrapper.LocalMachine.Hive, UnifiedTelemetryConsentPolicyPath));
                _registryWatcher.Changed += OnWatcherChangedEvent;
                _registryWatcher.Start();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so OnStartPlugin still goes on to look up
                // the consent component.
                _log.Error(ex, "Exception occurred in InitializeRegistryWatcher ");
            }
        }

        /// <summary>
        /// Retrieve telemetry consent policy from GPO
        /// </summary>
        private async Task RetrieveConsentAsync(CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before logging and before taking the lock.
            cancellationToken.ThrowIfCancellationRequested();
            _log.Info($"RetrieveConsentAsync started");
            // This check sits outside the lock, so a null component returns without waiting on the
            // semaphore.
            if (_telemetryConsent == null)
            {
                _log.Error("RetrieveConsentAsync - _telemetryConsent is null");
                return;
            }

            // One read at a time, so a value that several triggers find is passed on and deleted once.
            await _retrieveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_registryWrapper.SubKeyExists(UnifiedTelemetryConsentPolicyPath))
                {
                    // int.MinValue is the default when the value is absent. Returning on it leaves
                    // the key untouched and does nothing.
                    int telemetryConsentValueRegistry = _registryWrapper.GetRegKeyInt(UnifiedTelemetryConsentPolicyPath, UnifiedTelemetryConsentPolicyValue,int.MinValue);
                    if (telemetryConsentValueRegistry == int.MinValue)
                    {
                        return;
                    }
                    _log.Info($"{nameof(RetrieveConsentAsync)} The user telemetry consent value from the registry: {telemetryConsentValueRegistry}");
                    // For example, 1 forwards true and 0 forwards false. A value of 2 is logged as
                    // invalid and stays in the registry, because the delete below is skipped.
                    if (telemetryConsentValueRegistry != 0 && telemetryConsentValueRegistry != 1)
                    {
                        _log.Info("RetrieveConsentAsync Invalid value found in the registry");
                        return;
                    }
                    await _telemetryConsent.UpdateTelemetryConsentAsync(telemetryConsentValueRegistry == 1, cancellationToken).ConfigureAwait(false);
                    // The delete runs only after the update completes. If the update throws, the
                    // value stays and a later trigger reads it again.
                    _registryWrapper.DeleteValue(UnifiedTelemetryConsentPolicyPath, UnifiedTelemetryConsentPolicyValue,registrySetter:true);
                    _log.Trace($"Successfully deleted the registry entry for {UnifiedTelemetryConsentPolicyPath}");
                }
            }
            finally
            {
                // Released in finally so the early returns and exceptions above also free the
                // slot.
                _retrieveLock.Release();
            }
        }

        private void TelemetryPluginConditionChangeHandler(object? sender, EventArgs e)
        {
            // Runs on the thread pool so the event source returns at once. A fault is logged
            // through the OnlyOnFaulted continuation, with GetBaseException unwrapping the
            // AggregateException.
            Task.Run(async () => 
            {
                if(_telemetryConsent == null)
                {
                    _telemetryConsent = await _agent.PluginManager.FindPluginByTypeAsync<ITelemetryConsentUpdate>().ConfigureAwait(false);
                }

                if (_telemetryConsent is IFrameworkPluginConditionNotification telConsent)
                {
                    var pluginCondition = await telConsent.CurrentConditionAsync().ConfigureAwait(false);
                    // Reads only while the component reports a running condition that is not an
                    // error condition. Other conditions wait for a later change event.
                    if ((pluginCondition is not PluginErrorCondition) && (pluginCondition is PluginRunningCondition))
                    {
                        await RetrieveConsentAsync().ConfigureAwait(false);
                    }
                }
            }).ContinueWith(t => _log.Error(t.Exception!.GetBaseException(), "Exception occurred in TelemetryPluginConditionChangeHandler "), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <inheritdoc/>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            // Built from the constants; the API version reuses the plugin version string.
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginApiVersion = PluginVersion,
                PluginDescription = PluginDescription,
            };
        }

        /// <inheritdoc/>
        public void OnStartPlugin()
        {
            _log.Info($"{nameof(OnStartPlugin)} started");
            // The watcher is set up synchronously before the background lookup starts, so registry
            // changes are handled even before the component is found.
            InitializeRegistryWatcher();
            Task.Run(async () => 
            {
                if(_telemetryConsent == null)
                {
                    _telemetryConsent = await _agent.PluginManager.FindPluginByTypeAsync<ITelemetryConsentUpdate>().ConfigureAwait(false);
                }
                if (_telemetryConsent is IFrameworkPluginConditionNotification telConsent)
                {
                    // Later condition changes of the consent component repeat the read, for
                    // example once it reaches its running state, until the plug-in stops.
                    telConsent.PluginConditionChangeHandler += TelemetryPluginConditionChangeHandler;
                }
                // One immediate call reads a value that is already present when the component is
                // already running, without waiting for a condition change.
                TelemetryPluginConditionChangeHandler(null, EventArgs.Empty);
            }).ContinueWith(t => _log.Error(t.Exception!.GetBaseException(), "Exception occurred in OnStartPlugin "), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <inheritdoc/>
        public void OnStopPlugin()
        {
            _log.Info($"{nameof(OnStopPlugin)} stopped");
            // Makes repeated stop calls harmless; the handlers are removed only once.
            if (PluginStopped)
            {
                _log.Info($"{nameof(OnStopPlugin)} {nameof(PluginStopped)} is already set, returning");
                return;
            }
            if (_registryWatcher != null)
            {
                // Stopping only detaches the handlers. The watcher itself is released in Dispose.
                _registryWatcher.Changed -= OnWatcherChangedEvent;
            }
            // Unsubscribing has an effect only if the lookup has already assigned the component.
            if (_telemetryConsent is IFrameworkPluginConditionNotification telConsent)
            {
                telConsent.PluginConditionChangeHandler -= TelemetryPluginConditionChangeHandler;
            }
            PluginStopped = true;
        }

        /// <summary>
        /// Watch for Registry
        /// </summary>
        private void OnWatcherChangedEvent(object? sender, EventArgs e)
        {
            // Each watcher notification triggers a full read. Several quick notifications queue on
            // the semaphore, and later ones find the value already deleted.
            _log.Trace($"RegistryWatcher event is raised now");
            // The read is started without waiting for it, so the watcher callback returns at once;
            // a failure is logged.
            RetrieveConsentAsync().ContinueWith(t => _log.Error(t.Exception!.GetBaseException(), "Exception occurred in OnWatcherChangedEvent "), TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Dispose method 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern: the work happens in Dispose(true), and finalization is
            // suppressed afterward.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Makes Dispose idempotent; a second call returns immediately.
            if (_disposed == true)
            {
                return;
            }
            // With disposing false, nothing is released and the object is only marked disposed.
            if (disposing == true)
            {
                if (_registryWatcher != null)
                {
                    // Due to multiple events from registry watcher
                    // we unhook the Changed event handler
                    _registryWatcher.Changed -= OnWatcherChangedEvent;
                    // The handler is removed before disposal, so a late notification cannot start
                    // a new read during or after disposal.
                    _registryWatcher.Dispose();
                }
                if (_telemetryConsent is IFrameworkPluginConditionNotification telConsent)
                {
                    telConsent.PluginConditionChangeHandler -= TelemetryPluginConditionChangeHandler;
                }
            }
            _disposed = true;
        }
    }
}

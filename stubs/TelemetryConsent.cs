// Stand-in for the agent's telemetry consent component, which can't be had: it records the consent
// it is given and reports the condition that the agent sets.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;

namespace NGA.Manager.Interfaces
{
    public interface ITelemetryConsentUpdate
    {
        Task UpdateTelemetryConsentAsync(bool consent, CancellationToken cancellationToken);
    }
}

namespace NGA.Manager
{
    public sealed class TelemetryConsentComponent : NGA.Manager.Interfaces.ITelemetryConsentUpdate, IFrameworkPluginConditionNotification
    {
        private PluginCondition _condition = new PluginCondition();

        /// <summary>Each consent given, in order.</summary>
        public ConcurrentQueue<bool> Consents { get; } = new ConcurrentQueue<bool>();

        public event EventHandler? PluginConditionChangeHandler;

        public Task UpdateTelemetryConsentAsync(bool consent, CancellationToken cancellationToken)
        {
            Consents.Enqueue(consent);
            Console.WriteLine($"Consent component: telemetry consent {consent}");
            return Task.CompletedTask;
        }

        public Task<PluginCondition> CurrentConditionAsync() => Task.FromResult(_condition);

        /// <summary>Sets the condition, as the agent does, and raises PluginConditionChangeHandler.</summary>
        public void SetCondition(PluginCondition condition)
        {
            _condition = condition;
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}

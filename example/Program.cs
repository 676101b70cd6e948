// The start: does the agent's part for the plug-in and no more. Each whole number read from
// standard input is written as the policy value, as Group Policy would.
using System;
using System.Threading;
using Microsoft.Win32;
using NGA.Manager;
using NGA.TelemetryConsentPlugin;
using Torritix.Client.Agent;
using Torritix.Client.Framework.Common.PluginConditions;

var consent = new TelemetryConsentComponent();
var plugin = new UnifiedTelemetryConsentPolicyPlugin(new Agent(consent));

var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginName} {info.PluginGuid} version {info.PluginVersion} API {info.PluginApiVersion}: {info.PluginDescription}");

plugin.OnStartPlugin();
consent.SetCondition(new PluginRunningCondition());

string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
{
    if (!int.TryParse(line.Trim(), out var value))
    {
        Console.WriteLine($"'{line}' is no number, skipped");
        continue;
    }
    lock (Registry.LocalMachine) // as the stand-ins do: see stubs/Framework.cs
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Torritix\Telemetry"))
            key.SetValue("TelemetryConsent", value, RegistryValueKind.DWord);
    Console.WriteLine($"Policy: TelemetryConsent = {value}");
    Thread.Sleep(1000); // gives the plug-in time to see each value, also when input is piped
}

plugin.OnStopPlugin();
plugin.Dispose();
Console.WriteLine("Stopped");

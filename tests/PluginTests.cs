/*
 * Tests the consent policy plug-in against the real local-machine registry and a consent component
 * that records each consent it is given. Each test starts and ends with the policy key deleted. It
 * drives the plug-in through start, stop and condition changes and writes the TelemetryConsent
 * DWORD. It then either polls until the value is gone and the expected consents are recorded, or
 * sleeps and checks that nothing changed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using NGA.Manager;
using NGA.TelemetryConsentPlugin;
using Torritix.Client.Agent;
using Torritix.Client.Framework.Common.PluginConditions;
using Xunit;

// All tests share one registry key, so they run one at a time (one class is one collection).
public sealed class PluginTests : IDisposable
{
    private const string PolicyPath = @"SOFTWARE\Policies\Torritix\Telemetry";
    private readonly TelemetryConsentComponent _consent = new TelemetryConsentComponent();
    private readonly UnifiedTelemetryConsentPolicyPlugin _plugin;

    /// <summary>
    /// The key is deleted before the plug-in is built, so a value left by an earlier test cannot be
    /// picked up on start.
    /// </summary>
    public PluginTests()
    {
        DeleteKey();
        _plugin = new UnifiedTelemetryConsentPolicyPlugin(new Agent(_consent));
    }

    public void Dispose()
    {
        // The plug-in is disposed before the key is deleted, so the next test starts with no key.
        _plugin.Dispose();
        DeleteKey();
    }

    // Each registry use takes the lock that the stand-ins take (see stubs/Framework.cs).
    private static void DeleteKey()
    {
        // Passing false means a missing key raises no exception, which matters when a test never
        // created it.
        lock (Registry.LocalMachine) Registry.LocalMachine.DeleteSubKeyTree(PolicyPath, false);
    }

    private static void Write(int value)
    {
        lock (Registry.LocalMachine)
            using (var key = Registry.LocalMachine.CreateSubKey(PolicyPath))
                key.SetValue("TelemetryConsent", value, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Returns null both when the key is missing and when the value is missing, and Applied relies
    /// on that.
    /// </summary>
    private static object? Value()
    {
        lock (Registry.LocalMachine)
            using (var key = Registry.LocalMachine.OpenSubKey(PolicyPath))
                return key?.GetValue("TelemetryConsent");
    }

    private static void WaitUntil(Func<bool> done)
    {
        // Polls every 20 ms for at most 5 seconds. The final Assert re-checks once, so a timeout
        // fails with the state at that moment.
        var watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        Assert.True(done());
    }

    // The value is gone once the component has been given these consents.
    private bool Applied(params bool[] consents) => Value() == null && _consent.Consents.SequenceEqual(consents);

    // Where nothing may happen: a few watcher periods pass first.
    private static void Settle() => Thread.Sleep(1000);

    [Fact]
    public void InfoNamesThePlugin()
    {
        var info = _plugin.GetAgentPluginInfo();
        Assert.Equal("Unified Telemetry Consent Policy Plugin", info.PluginName);
        Assert.Equal(new Guid("54C0A542-D1D5-4E66-9E74-D2E335619A8A"), info.PluginGuid);
        Assert.Equal("1.0.0", info.PluginVersion);
    }

    [Fact]
    public void StartCreatesMissingPolicyKey()
    {
        _plugin.OnStartPlugin();
        lock (Registry.LocalMachine)
            using (var key = Registry.LocalMachine.OpenSubKey(PolicyPath))
                Assert.NotNull(key);
    }

    [Fact]
    public void StartAppliesValueAlreadyThere()
    {
        Write(1);
        _consent.SetCondition(new PluginRunningCondition());
        _plugin.OnStartPlugin();
        WaitUntil(() => Applied(true));
    }

    [Fact]
    public void ValueWrittenWhileRunningIsApplied()
    {
        _consent.SetCondition(new PluginRunningCondition());
        _plugin.OnStartPlugin();
        Settle();
        Write(0);
        WaitUntil(() => Applied(false));
    }

    [Fact]
    public void ConditionChangeToRunningAppliesWaitingValue()
    {
        Write(1);
        _plugin.OnStartPlugin();
        Settle();
        // The condition is still the initial base one, neither running nor in error, so the value
        // must stay and no consent may be recorded.
        Assert.Equal(1, Value());
        Assert.Empty(_consent.Consents);
        _consent.SetCondition(new PluginRunningCondition());
        WaitUntil(() => Applied(true));
    }

    [Fact]
    public void StoppedPluginLeavesValuesAlone()
    {
        _consent.SetCondition(new PluginRunningCondition());
        _plugin.OnStartPlugin();
        Settle();
        _plugin.OnStopPlugin();
        Write(1);
        Settle();
        Assert.Equal(1, Value());
        Assert.Empty(_consent.Consents);
        // A second stop and a second Dispose, plus the one in the class's Dispose, check that
        // these calls can be repeated.
        _plugin.OnStopPlugin();
        _plugin.Dispose();
    }

    /// <summary>
    /// Only 0 and 1 are shown being applied, and these other numbers must be left untouched.
    /// </summary>
    [Theory]
    [InlineData(2)]
    [InlineData(-1)]
    public void InvalidValueStaysInPlace(int value)
    {
        Write(value);
        _consent.SetCondition(new PluginRunningCondition());
        _plugin.OnStartPlugin();
        Settle();
        Assert.Equal(value, Value());
        Assert.Empty(_consent.Consents);
    }

    [Fact]
    public void ComponentInErrorReadsNothing()
    {
        Write(1);
        _plugin.OnStartPlugin();
        // The error condition arrives after start, while a value is already waiting.
        _consent.SetCondition(new PluginErrorCondition());
        Settle();
        Assert.Equal(1, Value());
        Assert.Empty(_consent.Consents);
    }
}

/*
 * Checks AutoUpdateService against a fake backend that counts starts, checks and stops, and whose
 * start and check behaviour each test swaps in. The tests cover concurrent callers sharing one
 * initialization, a failed start being retried, check outcomes including a throwing check, and
 * Dispose stopping the backend once and blocking later starts.
 */
using NorleVex.Services;
using Xunit;

namespace NorleVex.Tests.Updates;

public class AutoUpdateServiceTests
{
    private sealed class FakeBackend : IUpdateBackend
    {
        public int Starts;
        public int Checks;
        public int Stops;
        public bool? LastSilent;
        /// <summary>
        /// Start and Check are replaceable delegates; by default they succeed and report UpToDate.
        /// </summary>
        public Func<Task> Start = () => Task.CompletedTask;
        public Func<Task<UpdateCheckOutcome>> Check = () => Task.FromResult(UpdateCheckOutcome.UpToDate);

        public Task InitializeAsync()
        {
            // Starts is counted before Start runs, so the delegate sees a count of 1 on the first
            // call.
            Interlocked.Increment(ref Starts);
            return Start();
        }

        public Task<UpdateCheckOutcome> CheckForUpdatesAsync(bool silent)
        {
            Checks++;
            LastSilent = silent;
            return Check();
        }

        public void Stop() => Stops++;
    }

    [Fact]
    public async Task Concurrent_callers_share_one_initialization()
    {
        // The gate keeps initialization pending, so both callers and the check all arrive before
        // it finishes.
        var gate = new TaskCompletionSource();
        var backend = new FakeBackend { Start = () => gate.Task };
        using var service = new AutoUpdateService(backend);

        var first = service.InitializeAsync();
        var second = service.InitializeAsync();
        var check = service.CheckForUpdatesAsync(silent: true);
        Assert.False(service.IsInitialized);
        gate.SetResult();
        await Task.WhenAll(first, second, check);
        // A call after success starts nothing new, so Starts stays at 1.
        await service.InitializeAsync();

        Assert.Same(first, second);
        Assert.Equal(1, backend.Starts);
        Assert.True(service.IsInitialized);
        Assert.Equal(1, backend.Checks);
    }

    [Fact]
    public async Task A_failed_start_is_retried_by_the_next_call()
    {
        var backend = new FakeBackend();
        // The first start fails because Starts is already 1 when the delegate runs; later starts
        // succeed.
        backend.Start = () => backend.Starts == 1
            ? Task.FromException(new InvalidOperationException("no feed"))
            : Task.CompletedTask;
        using var service = new AutoUpdateService(backend);

        // The failed start does not throw to the caller; the service just stays uninitialized.
        await service.InitializeAsync();
        Assert.False(service.IsInitialized);

        await service.InitializeAsync();
        Assert.True(service.IsInitialized);
        Assert.Equal(2, backend.Starts);
    }

    /// <summary>
    /// A throwing check is recorded as Failed instead of surfacing, and the silent flag reaches the
    /// backend unchanged.
    /// </summary>
    [Theory]
    [InlineData(false, "UpdateAvailable", "UpdateAvailable")]
    [InlineData(true, "UpToDate", "UpToDate")]
    [InlineData(false, null, "Failed")]
    public async Task The_check_outcome_is_recorded_and_a_throwing_check_is_Failed(
        bool silent, string? returned, string expected)
    {
        var backend = new FakeBackend
        {
            Check = () => returned is null
                ? Task.FromException<UpdateCheckOutcome>(new HttpRequestException("feed unreachable"))
                : Task.FromResult(Enum.Parse<UpdateCheckOutcome>(returned)),
        };
        using var service = new AutoUpdateService(backend);

        await service.CheckForUpdatesAsync(silent);

        Assert.Equal(Enum.Parse<UpdateCheckOutcome>(expected), service.LastCheckOutcome);
        Assert.Equal(silent, backend.LastSilent);
    }

    [Fact]
    public async Task After_Dispose_the_backend_is_stopped_once_and_never_started()
    {
        var backend = new FakeBackend();
        var service = new AutoUpdateService(backend);

        // Disposing twice stops the backend once, and an InitializeAsync after Dispose completes
        // without starting it.
        service.Dispose();
        service.Dispose();
        await service.InitializeAsync();

        Assert.Equal(1, backend.Stops);
        Assert.Equal(0, backend.Starts);
        Assert.False(service.IsInitialized);
    }
}

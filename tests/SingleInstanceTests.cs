using OBSALIX.Launcher.Services;

namespace OBSALIX.Launcher.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void A_second_launcher_of_the_same_channel_is_refused_until_the_first_lets_go()
    {
        Assert.True(SingleInstance.TryAcquire());
        try
        {
            // Another thread stands for a second launcher: the guard is held, it must give up.
            // A thread of its own: a task could be inlined onto this thread, which owns the guard.
            bool second = true;
            var other = new Thread(() => second = SingleInstance.TryAcquire());
            other.Start();
            other.Join();
            Assert.False(second);
        }
        finally
        {
            SingleInstance.Release();
        }
    }
}

using System.Threading;

// Helpers shared by the wait loops of ThreadControl.

internal static class Module1
{
    public static void Sleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }
}

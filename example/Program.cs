/*
 * Runs the ThreadControl singleton through one cycle: initialize, read device and cancel-flag
 * state through pointer out-parameters, deinitialize and dispose.
 */
using System;

// Opens devices 1..N (3 when no N is given), shows their state, then closes them again.

static unsafe class Program
{
    static void Main(string[] args)
    {
        // int.Parse throws on a non-numeric argument.
        int maxDevices = args.Length > 0 ? int.Parse(args[0]) : 3;
        ThreadControl tc = null;
        ThreadControl.GetInstance(ref tc);

        Console.WriteLine("Initialize(" + maxDevices + "): " + ThreadControl.Initialize(maxDevices));

        int max;
        // Operands are evaluated left to right, so max is filled before it is printed.
        Console.WriteLine("GetMaxDevices: " + tc.GetMaxDevices(&max) + ", " + max);
        for (int c = 1; c <= max; c++)
        {
            bool enabled;
            tc.GetEnabled(c, &enabled);
            Console.WriteLine("  device " + c + " enabled: " + enabled);
        }

        bool cancel;
        tc.SetGracefulCancelFlag(true);
        tc.GetGracefulCancelFlag(&cancel);
        Console.WriteLine("Graceful cancel flag: " + cancel);

        Console.WriteLine("DeInitialize: " + ThreadControl.DeInitialize());
        // After DeInitialize this reports the uninitialized error and a count of 0.
        Console.WriteLine("GetMaxDevices: " + tc.GetMaxDevices(&max) + ", " + max);

        tc.Dispose();
    }
}

/*
 * Exercises the ThreadControl singleton through its public accessors, pointer out-parameters and,
 * for one private method, reflection. Small static helpers turn each pointer or ref reply into a
 * return value. WhileHeldElsewhere parks a second thread on a lock so that timeout replies can be
 * checked. Every test that initializes also calls DeInitialize, and teardown tests that break the
 * instance run in throwaway AppDomains whose statics start fresh.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit;

// ThreadControl is a process-wide singleton: every test that opens devices closes them again.
public unsafe class ThreadControlTests
{
    static ThreadControl Tc
    {
        // GetInstance runs on every access, so after FreeMembers or Dispose the helpers reach the
        // replacement instance, not a cached one.
        get { ThreadControl tc = null; ThreadControl.GetInstance(ref tc); return tc; }
    }

    /// <summary>
    /// Returns the count and hands back the reply separately, since tests check both after
    /// teardown.
    /// </summary>
    static int MaxDevices(out tc_reply reply)
    {
        int n;
        reply = Tc.GetMaxDevices(&n);
        return n;
    }

    static bool Init(int i) { bool b; Tc.GetInit(i, &b); return b; }
    static bool Enabled(int i) { bool b; Tc.GetEnabled(i, &b); return b; }
    static bool ExitStatus(int i) { bool b; Tc.GetExitStatus(i, &b); return b; }
    static Thread Worker(int i) { Thread t = null; Tc.GetThread(i, ref t); return t; }

    // Runs body on this thread while another thread holds the lock that acquire takes.
    static void WhileHeldElsewhere(Func<bool> acquire, Action release, Action body)
    {
        var held = new ManualResetEventSlim();
        var done = new ManualResetEventSlim();
        // Acquire, the wait and release all run on the holder thread, so the thread that took the
        // lock is the one that frees it.
        var holder = new Thread(() => { Assert.True(acquire()); held.Set(); done.Wait(); release(); });
        holder.Start();
        held.Wait();
        // The finally lets the holder go and joins it even when an assertion in body throws, so
        // the lock is free for later tests.
        try { body(); }
        finally { done.Set(); holder.Join(); }
    }

    [Fact]
    public void Initialize_OpensEachDeviceOnALiveWorker()
    {
        try
        {
            Assert.Equal(tc_reply.TC_NO_ERROR, ThreadControl.Initialize(3));
            Assert.Equal(3, MaxDevices(out tc_reply reply));
            Assert.Equal(tc_reply.TC_NO_ERROR, reply);
            Assert.Equal(ThreadControl.SEL_ALL_DEVICES, Tc.GetDeviceIndex());
            for (int i = 1; i <= 3; i++)
                Assert.True(Init(i) && Enabled(i) && Worker(i).IsAlive, "device " + i);
            // Device 4 lies past the requested count of 3, so it stays closed.
            Assert.False(Init(4) || Enabled(4));
        }
        finally { ThreadControl.DeInitialize(); }
    }

    [Fact]
    public void DeInitialize_EndsEachWorkerAndResetsTheDevices()
    {
        Assert.Equal(tc_reply.TC_NO_ERROR, ThreadControl.Initialize(2));
        Thread[] workers = { Worker(1), Worker(2) };
        object device1 = null;
        Tc.GetLockRef(1, ref device1);
        var held = new ManualResetEventSlim();
        // This thread keeps device 1's lock for 200 ms, so DeInitialize starts while that lock is
        // taken elsewhere.
        new Thread(() => { lock (device1) { held.Set(); Thread.Sleep(200); } }).Start();
        held.Wait();    // the close of device 1 must wait for its lock, not give up

        Assert.Equal(tc_reply.TC_NO_ERROR, ThreadControl.DeInitialize());

        for (int i = 1; i <= 2; i++)
        {
            Assert.Equal(ThreadState.Stopped, workers[i - 1].ThreadState);    // ended, not aborted
            // ThreadProc sets the exit status true when it stops, so DeInitialize must reset it
            // after the worker ends.
            Assert.False(Init(i) || Enabled(i) || ExitStatus(i));
        }
        Assert.Equal(0, MaxDevices(out tc_reply reply));
        Assert.Equal(tc_reply.TC_ERR_UNINITLIALIZED, reply);
    }

    [Fact]
    public void Initialize_RefusesADeviceCountOutOfRange()
    {
        Assert.Equal(tc_reply.TC_ERR_INVALID_MAX_DEVICES, ThreadControl.Initialize(0));
        Assert.Equal(tc_reply.TC_ERR_INVALID_MAX_DEVICES, ThreadControl.Initialize(ThreadControl.MAX_DEVICES + 1));
    }

    [Fact]
    public void Initialize_Twice_ClosesTheFirstWorkersAndOpensNewOnes()
    {
        try
        {
            ThreadControl.Initialize(2);
            Thread[] first = { Worker(1), Worker(2) };

            // There is no DeInitialize between the two calls, so the second Initialize itself has
            // to stop the first workers.
            Assert.Equal(tc_reply.TC_NO_ERROR, ThreadControl.Initialize(2));

            for (int i = 1; i <= 2; i++)
            {
                Assert.Equal(ThreadState.Stopped, first[i - 1].ThreadState);
                Assert.NotSame(first[i - 1], Worker(i));
                Assert.True(Worker(i).IsAlive && Init(i) && Enabled(i));
            }
        }
        finally { ThreadControl.DeInitialize(); }
    }

    [Fact]
    public void ForcedReopen_ReplacesTheWorkerOfAnOpenDevice()
    {
        try
        {
            ThreadControl.Initialize(1);
            Thread old = Worker(1);
            // The method is private, so it is found by name; Invoke returns its tc_reply boxed as
            // object.
            MethodInfo reopen = typeof(ThreadControl).GetMethod("Local_ForcedReopenInstance",
                BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Equal(tc_reply.TC_NO_ERROR, reopen.Invoke(Tc, new object[] { 1 }));

            // The old worker has ended by the time the call returns.
            Assert.False(old.IsAlive);
            Assert.NotSame(old, Worker(1));
            Assert.True(Worker(1).IsAlive && Init(1) && Enabled(1));
            Thread renewed = Worker(1);
            Assert.Equal(tc_reply.TC_NO_ERROR, ThreadControl.DeInitialize());
            Assert.Equal(ThreadState.Stopped, renewed.ThreadState);
        }
        finally { ThreadControl.DeInitialize(); }
    }

    [Fact]
    public void GlobalLock_HeldElsewhere_TimesOutInitializeAndDeInitialize()
    {
        ThreadControl tc = Tc;
        // With a zero timeout the holder takes the global lock only if it is free.
        WhileHeldElsewhere(() => tc.GlobalTryLockAcquire(0), tc.GlobalLockRelease, () =>
        {
            Assert.Equal(tc_reply.TC_ERR_INIT_TIMEOUT, ThreadControl.Initialize(1));
            Assert.Equal(tc_reply.TC_ERR_DEINIT_TIMEOUT, ThreadControl.DeInitialize());
        });
        // Once the lock is released both calls succeed, so the timeouts left nothing behind that
        // blocks a later start.
        Assert.Equal(tc_reply.TC_NO_ERROR, ThreadControl.Initialize(1));
        Assert.Equal(tc_reply.TC_NO_ERROR, ThreadControl.DeInitialize());
    }

    [Fact]
    public void GracefulCancelFlag_IsSharedAcrossThreadsAndGuardedByTheCancelLock()
    {
        ThreadControl tc = Tc;
        // The finally clears the flag so that the shared singleton starts the next test with it
        // off.
        try
        {
            Assert.Equal(tc_reply.TC_NO_ERROR, tc.SetGracefulCancelFlag(true));
            bool seen = false;
            // Join makes sure the read on the other thread has finished before seen is checked.
            var reader = new Thread(() => { bool b; tc.GetGracefulCancelFlag(&b); seen = b; });
            reader.Start();
            reader.Join();
            Assert.True(seen);

            // While the cancel lock is held elsewhere, both setter and getter give up with a lock
            // timeout instead of blocking.
            WhileHeldElsewhere(() => tc.CancelTryLockAcquire(0), tc.CancelLockRelease, () =>
            {
                bool b;
                Assert.Equal(tc_reply.TC_ERR_LOCK_TIMEOUT, tc.SetGracefulCancelFlag(false));
                Assert.Equal(tc_reply.TC_ERR_LOCK_TIMEOUT, tc.GetGracefulCancelFlag(&b));
            });
        }
        finally { tc.SetGracefulCancelFlag(false); }
    }

    [Fact]
    public void DeviceCalls_TakeOnlyIndexesOneToMaxDevices()
    {
        ThreadControl tc = Tc;
        bool b;
        bool* p = &b;
        object lockRef = null;
        Thread thread = null;
        ThreadControl.FuncCall data = null;
        // One lambda per device accessor, each with a fixed argument, lets a single loop check
        // every range; no Initialize runs here, so the bounds come from MAX_DEVICES.
        Func<int, tc_reply>[] calls =
        {
            i => tc.GetLockRef(i, ref lockRef), i => tc.CreateNewLockObject(i),
            i => tc.GetStop(i, p), i => tc.SetStop(i, false),
            i => tc.GetRequest(i, p), i => tc.SetRequest(i, false),
            i => tc.GetExitStatus(i, p), i => tc.SetExitStatus(i, false),
            i => tc.GetFuncData(i, ref data),
            i => tc.GetEnabled(i, p), i => tc.SetEnabled(i, false),
            i => tc.GetInit(i, p), i => tc.SetInit(i, false),
            i => tc.GetThread(i, ref thread),
            i => tc.GetPrintStringResult(i, p), i => tc.SetPrintStringResult(i, false),
        };
        int max = ThreadControl.MAX_DEVICES;
        for (int c = 0; c < calls.Length; c++)
        {
            Assert.Equal(tc_reply.TC_NO_ERROR, calls[c](1));
            Assert.Equal(tc_reply.TC_NO_ERROR, calls[c](max));
            Assert.Equal(tc_reply.TC_ERR_INVALID_INDEX, calls[c](0));
            Assert.Equal(tc_reply.TC_ERR_INVALID_INDEX, calls[c](max + 1));
        }
        // A valid index with a null thread yields the null-thread error, and index 0 with a real
        // thread yields the index error.
        Assert.Equal(tc_reply.TC_ERR_NULL_THREAD, tc.SetThread(1, null));
        Assert.Equal(tc_reply.TC_ERR_INVALID_INDEX, tc.SetThread(0, Thread.CurrentThread));

        // Unlike the device calls, SetDevIndex accepts 0 and keeps the last accepted value, which
        // is max below.
        Assert.Equal(tc_reply.TC_NO_ERROR, tc.SetDevIndex(0));
        Assert.Equal(tc_reply.TC_NO_ERROR, tc.SetDevIndex(max));
        Assert.Equal(tc_reply.TC_ERR_INVALID_INDEX, tc.SetDevIndex(-1));
        Assert.Equal(tc_reply.TC_ERR_INVALID_INDEX, tc.SetDevIndex(max + 1));
        Assert.Equal(max, tc.GetDeviceIndex());
    }

    // FreeMembers and Dispose leave the singleton unusable, so each runs in an AppDomain of its own.
    static object InFreshDomain(CrossAppDomainDelegate body)
    {
        // Copying this domain's setup lets the new domain load the same assemblies, while its
        // statics, the singleton among them, start fresh.
        AppDomain domain = AppDomain.CreateDomain("teardown", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            // DoCallBack runs the static body inside the new domain; its result comes back only as
            // the string it stored with SetData.
            domain.DoCallBack(body);
            return domain.GetData("result");
        }
        finally { AppDomain.Unload(domain); }
    }

    // Reads the freed object, then initializes again on the singleton that replaces it.
    static void FreeMembersThenRead()
    {
        ThreadControl tc = Tc;
        int n;
        tc.FreeMembers();
        // These reads go through tc, the freed object, and are joined into one string for the
        // assertion.
        string read = tc.GetDeviceIndex() + " " + tc.GetMaxDevices(&n) + " " + n;
        AppDomain.CurrentDomain.SetData("result", read + " " + ThreadControl.Initialize(1) + " " + Enabled(1));
        ThreadControl.DeInitialize();
    }

    static void DisposeTwiceThenRead()
    {
        ThreadControl tc = Tc;
        int n;
        tc.Dispose();
        tc.Dispose();
        string read = tc.GetMaxDevices(&n) + " " + n;
        AppDomain.CurrentDomain.SetData("result", read + " " + ThreadControl.Initialize(1) + " " + Enabled(1));
        ThreadControl.DeInitialize();
    }

    [Fact]
    public void Teardown_ActsOnceWhileInitializedAndLetsInitializeStartAgain()
    {
        // After FreeMembers the index reads -1 and the count 0 with the uninitialized reply; a new
        // Initialize(1) then enables device 1 again.
        Assert.Equal("-1 TC_ERR_UNINITLIALIZED 0 TC_NO_ERROR True", InFreshDomain(FreeMembersThenRead));
        // A second Dispose gives the same readings, and Initialize still succeeds afterwards.
        Assert.Equal("TC_ERR_UNINITLIALIZED 0 TC_NO_ERROR True", InFreshDomain(DisposeTwiceThenRead));
    }
}

using System;
using System.Runtime.InteropServices;
using System.Threading;


// Class to control one worker thread per device index, guarded by a lock per device.
// Thread locking is implemented by device index so a single computer can interface multiple flash
// chips, whether they are all the same flash chip or different models.

public partial class ThreadControl : IDisposable
{
    //  Important parameters

    public static  int SEL_ALL_DEVICES = 0;
    /// <summary>
    /// Sizes every per-device array. Valid device indexes run from 1 to this value.
    /// </summary>
    public static  int MAX_DEVICES = 8;
    public static  bool initialized = false;
    public static  int global_debug_mode = 0;

    //  Thread timeout controls (ms)

    public static  int TC_INIT_TIMEOUT_MS = 1000;
    public static  int TC_REQUEST_LOCK_TIMEOUT_MS = 1000;
    public static  int TC_FN_ENTER_TIMEOUT_MS = 10000;          //unused
    public static  int TC_OPEN_LOCK_TIMEOUT_MS = 3000;

    //  Timeout delays for significant operations (sec)

    public static  int TC_OPEN_THREAD_SETUP_TIMEOUT_S = 10;
    public static  int TC_FN_CALL_ACQUIRE_TIMEOUT_S = 1;
    public static  int TC_CLOSE_SETUP_TIMEOUT_S = 10;
    public static  int TC_REOPEN_THREAD_DIE_TIMEOUT_S = 2;

    /// <summary>
    /// Values ending in _S are in seconds and are compared against elapsed TotalSeconds, or passed
    /// to Monitor.TryEnter times 1000. Values ending in _MS are passed straight to Monitor.TryEnter
    /// as milliseconds.
    /// </summary>
    public static  int TC_MAX_FN_TIMEOUT_S = 600;

    //  Singleton instance

    private static ThreadControl instance = null;
    private static readonly object instanceLock = new Object();

    // Thread local variables
    private object globalLock;
    private object cancelLock;
    private object[] locks;
    private bool[] stops;
    private bool[] requests;
    private bool[] enabled;
    private bool[] init;
    private Thread[] threads;
    private bool[] exitStatus;
    private bool[] printStringResult;
    private int dev_index;
    private bool cancel_flag;

    /// <summary>
    /// One reply slot per device, reset to TC_REPLY_DEFAULT in the constructor.
    /// </summary>
    public tc_reply[] fn_replies;

    // Function pointer entry

    public class FuncCall
    {
        public int funcId;
        public unsafe void*     param1;
        public unsafe void*     param2;
        public unsafe void*     param3;
        public unsafe void*     param4;
        public unsafe void*     param5;
        public tc_reply result;

        public unsafe FuncCall()
        {
            this.funcId = -1;
            this.param5 = null;
            this.param4 = null;
            this.param3 = null;
            this.param2 = null;
            this.param1 = null;
            this.result = tc_reply.TC_REPLY_DEFAULT;
        }
    }
    private FuncCall[] funcData;

    //  Interface

    public static int global_max_devices = 0;

    // Default Constructor
    // locks, stops, requests, enabled, init, exitStatus, funcData arrays are MAX_DEVICES wide; device index 1 maps to element 0.


    private unsafe ThreadControl()
    {
        //  Create the global lock
        this.globalLock = new Object();
        this.cancelLock = new Object();

        //  Create arrays

        this.locks = new Object[MAX_DEVICES];
        this.requests = new bool[MAX_DEVICES];
        this.stops = new bool[MAX_DEVICES];
        this.enabled = new bool[MAX_DEVICES];
        this.init = new bool[MAX_DEVICES];
        this.threads = new Thread[MAX_DEVICES];
        this.exitStatus = new bool[MAX_DEVICES];
        this.funcData = new FuncCall[MAX_DEVICES];
        this.printStringResult = new bool[MAX_DEVICES];
        this.fn_replies = new tc_reply[MAX_DEVICES];

        //  Set starting values

        this.dev_index = -1;

        // Every slot starts closed: a fresh lock, all flags false and an empty FuncCall. Threads
        // are only created by an open.
        for (int c = 0; c < MAX_DEVICES; c++)
        {
            //  Create a new lock for each device
            this.locks[c] = new Object();

            //  Set all values to initial conditions
            this.requests[c] = false;
            this.stops[c] = false;
            this.enabled[c] = false;
            this.init[c] = false;
            this.exitStatus[c] = false;
            this.funcData[c] = new FuncCall();
            this.printStringResult[c] = false;

            this.fn_replies[c] = tc_reply.TC_REPLY_DEFAULT;
        }
        initialized = true;

        //  Cancel flag
        this.cancel_flag = false;
    }

    // Dispose - for destroying the assigned objects just like any other object class

    private void DisposeMembers()
    {
        if (initialized)
        {
            // Always give back these base objects by calling Dispose on all of them
            if (this.globalLock is IDisposable)
                ((IDisposable)this.globalLock).Dispose();
            this.globalLock = null;
            if (this.cancelLock is IDisposable)
                ((IDisposable)this.cancelLock).Dispose();
            this.cancelLock = null;

            for (int c = 0; c < ThreadControl.MAX_DEVICES; c++)
            {
                if (this.locks[c] is IDisposable)
                    ((IDisposable)this.locks[c]).Dispose();
                this.locks[c] = null;

                if (this.funcData[c] is IDisposable)
                    ((IDisposable)this.funcData[c]).Dispose();
                this.funcData[c] = null;
            }
            this.threads = null;
            this.locks = null;
            this.requests = null;
            this.stops = null;
            this.enabled = null;
            this.init = null;
            this.funcData = null;
            this.exitStatus = null;
            this.printStringResult = null;

            initialized = false;
            if (instance == this)
                instance = null;
        }
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
            DisposeMembers();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    //  GetInstance - Call the class constructor (instantiates singleton)
    //      Return value from Class Constructor :)

    public static tc_reply GetInstance(ref ThreadControl retVal)
    {
        lock (instanceLock)
        {
            if (instance == null)
            {
                instance = new ThreadControl();
            }

            retVal = instance;
        }

        return tc_reply.TC_NO_ERROR;
    }
 
    /// <summary>
    /// Opens devices 1..maxDevices, which must be in the range 1..MAX_DEVICES. A previous
    /// initialization is torn down first. For example, with maxDevices 3 and device 2 failing, two
    /// devices open, global_max_devices becomes 3 (the highest index that opened) and dev_index
    /// ends at 0.
    /// </summary>
    public static tc_reply Initialize(int maxDevices)
    {
        ThreadControl instance_temp = null;

        if (GetInstance(ref instance_temp) != tc_reply.TC_NO_ERROR)
            return tc_reply.TC_ERR_INSTANCE_FAIL;

        if (!Monitor.TryEnter(instance_temp.globalLock, TC_INIT_TIMEOUT_MS))
            return tc_reply.TC_ERR_INIT_TIMEOUT;

        if (maxDevices >= 1 && maxDevices <= MAX_DEVICES)
        {
            int opened;

            if (initialized)
                DeInitialize();
            initialized = true;

            opened = 0;
            //  Initialize function pointer references starting at 1 (0 is special)

            for (int c = 1; c <= maxDevices; c++)
            {
                // Local_OpenInstance is called while globalLock is held, so a concurrent
                // Initialize or DeInitialize times out instead of interleaving with it.
                if (instance.Local_OpenInstance(c) == tc_reply.TC_NO_ERROR)
                {
                    if (c <= MAX_DEVICES)
                        instance_temp.dev_index = c;

                    ++opened;
                    global_max_devices = c;
                }
            }

            // dev_index 0 is the SEL_ALL_DEVICES value. If no device opened at all, initialized is
            // cleared so later calls report that the DLL is uninitialized.
            if (opened > 0)
                instance_temp.dev_index = SEL_ALL_DEVICES;
            else
                initialized = false;

            //   Release lock

            Monitor.Exit(instance_temp.globalLock);

            return tc_reply.TC_NO_ERROR;
        }

        //  Release lock
        Monitor.Exit(instance_temp.globalLock);

        return tc_reply.TC_ERR_INVALID_MAX_DEVICES;
    }

    // DeInitialize() - Do not call the DLL when uninitialized! Closes all opened devices.

    public static tc_reply DeInitialize()
    {
        if (instance == null)
            return tc_reply.TC_NO_ERROR;

        if (!Monitor.TryEnter(instance.globalLock, TC_INIT_TIMEOUT_MS))
            return tc_reply.TC_ERR_DEINIT_TIMEOUT;

        if (initialized)
        {
            //  Close all devices
            for (int c = 1; c <= global_max_devices; c++)
                instance.Local_CloseInstance(c);
        }
        initialized = false;

        //   Release lock

        Monitor.Exit(instance.globalLock);

        return tc_reply.TC_NO_ERROR;
    }

    //  Get the global maximum number of devices that are initialized

    public unsafe tc_reply GetMaxDevices(int* maxDevices)
    {
        *maxDevices = 0;

        if (!initialized)
            return tc_reply.TC_ERR_UNINITLIALIZED;

        *maxDevices = global_max_devices;
        return tc_reply.TC_NO_ERROR;
    }

    //  Graceful cancel thread - Set flag globally

    public tc_reply SetGracefulCancelFlag([MarshalAs(UnmanagedType.U1)] bool   value)
    {
        if (!Monitor.TryEnter(this.cancelLock, TC_REQUEST_LOCK_TIMEOUT_MS))
            return tc_reply.TC_ERR_LOCK_TIMEOUT;

        this.cancel_flag = value;

        Monitor.Exit(this.cancelLock);

        return tc_reply.TC_NO_ERROR;
    }

    public unsafe tc_reply GetGracefulCancelFlag(bool* value)
    {
        if (!Monitor.TryEnter(this.cancelLock, TC_REQUEST_LOCK_TIMEOUT_MS))
            return tc_reply.TC_ERR_LOCK_TIMEOUT;

        *value = this.cancel_flag;

        Monitor.Exit(this.cancelLock);

        return tc_reply.TC_NO_ERROR;
    }

    //  Global lock management

    [return: MarshalAs(UnmanagedType.U1)]
    public bool GlobalTryLockAcquire(int milliseconds)
    {
        return Monitor.TryEnter(this.globalLock, milliseconds);
    }

    public void GlobalLockRelease()
    {
        Monitor.Exit(this.globalLock);
    }

    //  Cancel lock management (can call wherever to cancel a command spawned by another thread in another location)

    [return: MarshalAs(UnmanagedType.U1)]
    public bool CancelTryLockAcquire(int milliseconds)
    {
        return Monitor.TryEnter(this.cancelLock, milliseconds);
    }

    public void CancelLockRelease()
    {
        Monitor.Exit(this.cancelLock);
    }


    //  Function to retrieve a reference to the lock

    public tc_reply GetLockRef(int index, ref object retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            retVal = this.locks[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to create a new lock

    public tc_reply CreateNewLockObject(int index)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            this.locks[index] = new Object();
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to access the stops (exits thread)

    public unsafe tc_reply GetStop(int index, bool* retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            *retVal = this.stops[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    public tc_reply SetStop(int index, [MarshalAs(UnmanagedType.U1)]  bool val)
    {   
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            this.stops[index] = val;
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to access the requests, can setup a line of threads waiting their turn using a request word

    public unsafe tc_reply GetRequest(int index, bool* retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            *retVal = this.requests[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    public tc_reply SetRequest(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            this.requests[index] = val;
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to expose the internal thread exit status in case thread was shut down gracefully - appropriate cleanup is hard to do by just exiting the thread.

    public unsafe tc_reply GetExitStatus(int index, bool* retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            *retVal = this.exitStatus[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    public tc_reply SetExitStatus(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            this.exitStatus[index] = val;
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to access the function call storage

    public tc_reply GetFuncData(int index, ref FuncCall retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            retVal = this.funcData[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Open and close device functions

    public unsafe tc_reply GetEnabled(int index, bool* retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            *retVal = this.enabled[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    public tc_reply SetEnabled(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            this.enabled[index] = val;
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    public unsafe tc_reply GetInit(int index, bool* retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            *retVal = this.init[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    public tc_reply SetInit(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            this.init[index] = val;
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to set a thread

    public tc_reply SetThread(int index, Thread tr)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            if (tr == null)
                return tc_reply.TC_ERR_NULL_THREAD;

            this.threads[index] = tr;
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to access the thread

    public tc_reply GetThread(int index, ref Thread retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            retVal = this.threads[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to access the cached print string result

    public unsafe tc_reply GetPrintStringResult(int index, bool* retVal)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            *retVal = this.printStringResult[index];
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    public tc_reply SetPrintStringResult(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index--;
        if (index >= 0 && index < MAX_DEVICES)
        {
            this.printStringResult[index] = val;
            return tc_reply.TC_NO_ERROR;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  Function to access dev_index

    public int GetDeviceIndex()
    {
        return this.dev_index;
    }

    /// <summary>
    /// Accepts 0..MAX_DEVICES, which unlike the array accessors includes 0. -1 is the value before
    /// initialization.
    /// </summary>
    public tc_reply SetDevIndex(int index)
    {
        if (index >= 0 && index <= MAX_DEVICES)
        {
            this.dev_index = index;
            return tc_reply.TC_NO_ERROR;
        }
        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    //  FreeMembers

    public void FreeMembers()
    {
        if (initialized)
        {
            for (int c = 0; c < MAX_DEVICES; c++)
            {
                if (this.locks[c] is IDisposable)
                    ((IDisposable)this.locks[c]).Dispose();
                this.locks[c] = null;

                if (this.funcData[c] is IDisposable)
                    ((IDisposable)this.funcData[c]).Dispose();
                this.funcData[c] = null;
            }
            //  Reset DLL state
            initialized = false;
            this.dev_index = -1;
            if (instance == this)
                instance = null;
        }
    }

    // Private functions

    // Open

    protected unsafe tc_reply Local_OpenInstance(int index) 
    {
        if (index > 0 && index <= MAX_DEVICES)
        {
            if (!initialized)
                return tc_reply.TC_ERR_UNINITLIALIZED;

            //  Check enabled state. If a device is already open, do nothing. The init state must also agree.

            bool is_enabled = false;
            bool is_init = false;
            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                is_enabled = instance.enabled[index - 1];

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                is_init = instance.init[index - 1];

            // An open is attempted only when both enabled and init are false. A half-set state
            // falls through to TC_ERR_ALREADY_IN_STATE.
            if (!is_enabled && !is_init)
            {
                //  Set key objects

                object lockobj = null;

                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    lockobj = instance.locks[index - 1];

                //  Lock the device

                int timeout = TC_OPEN_LOCK_TIMEOUT_MS;

                // If the device lock is busy for longer than TC_OPEN_LOCK_TIMEOUT_MS, no thread is
                // created and no state changes.
                if (!Monitor.TryEnter(lockobj, timeout))
                    return tc_reply.TC_ERR_LOCK_FAILURE_OPEN;

                //  Create new thread

                Thread new_thread = new Thread(new ParameterizedThreadStart(ThreadProc));

                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES && new_thread != null)
                    instance.threads[index - 1] = new_thread;
                // Stop and exit status are cleared before Start, so the new worker never sees
                // flags left over from a previous thread on this index.
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.stops[index - 1] = false;
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.exitStatus[index - 1] = false;

                new_thread.Start(index);

                //  Fill the function call storage of the instance

                FuncCall data_obj = null;
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    data_obj = instance.funcData[index - 1];

                data_obj.funcId         = 1;
                data_obj.param1         = null;
                data_obj.param2         = null;
                data_obj.param3         = null;
                data_obj.param4         = null;
                data_obj.param5         = null;
                data_obj.result         = tc_reply.TC_REPLY_DEFAULT;

                //  Put the request to run.

                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.requests[index - 1] = true;

                //  Request pulse

                Monitor.Pulse(lockobj);

                //  Exit lock. The target thread is free to run.

                Monitor.Exit(lockobj);

                //  Monitor request to clear. Timeout

                DateTime start = DateTime.Now;
                bool pending = false;

                // Polls every 10 ms and treats a cleared request flag as the worker's answer. The
                // limit only applies while the request is still pending. The loop always sleeps at
                // least once before it reads a cleared flag as done.
                for (;;)
                {
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        pending = instance.requests[index - 1];

                    if ((DateTime.Now - start).TotalSeconds >= TC_OPEN_THREAD_SETUP_TIMEOUT_S && pending)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                    if (!pending)
                        break;
                }

                //  Try to determine if the thread crashed
                if (pending)
                {
                    // The request was never picked up within TC_OPEN_THREAD_SETUP_TIMEOUT_S
                    // seconds. The worker is treated as hung: it is aborted and replaced through a
                    // close-then-open sequence on a fresh thread.
                    return Local_ForcedReopenInstance(index);   // Force a prior close - if a thread doesn't initialize, we know it's probably a zombie and needs to be retired.
                }
                else
                {
                    //  Grab lock again
                    if (!Monitor.TryEnter(lockobj, timeout))
                        return tc_reply.TC_ERR_LOCK_FAILURE_OPEN;

                    //  Check return reply

                    tc_reply retVal = data_obj.result;

                    // Open reports success as TC_NO_ERROR. Only in that case are init and enabled
                    // both set; together they block a second open of the same index.
                    if (retVal == tc_reply.TC_NO_ERROR)
                    {
                        //  Set state
                        if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                            instance.init[index - 1] = true;

                        if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                            instance.enabled[index - 1] = true;
                    }
                    else
                    {
                        //  Set stop
                        if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                            instance.stops[index - 1] = true;

                        //  Pulse again
                        Monitor.Pulse(lockobj);
                    }

                    //  Release lock

                    Monitor.Exit(lockobj);

                    return retVal;
                }
            }
            return tc_reply.TC_ERR_ALREADY_IN_STATE;
        }

        return tc_reply.TC_ERR_INVALID_INDEX;
    }

    // Close

    protected unsafe tc_reply Local_CloseInstance(int index)
    {
        if (index > 0 && index <= MAX_DEVICES)
        {
            //  Check enabled state. If a device exists and was properly opened, then it can be closed

            bool is_init = false;

            // Only an index whose open completed, with init true, is sent a close. Others return a
            // warning and nothing changes.
            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                is_init = instance.init[index - 1];

            if (is_init)
            {
                object lockobj = null;

                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    lockobj = instance.locks[index - 1];

                int timeout = TC_CLOSE_SETUP_TIMEOUT_S * 1000;

                if (!Monitor.TryEnter(lockobj, timeout))
                    return tc_reply.TC_ERR_LOCK_FAILURE_CLOSE;

                //  Fill the function call storage of the instance

                FuncCall data_obj = null;

                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    data_obj = instance.funcData[index - 1];

                data_obj.funcId = 2;
                data_obj.param1 = null;
                data_obj.param2 = null;
                data_obj.param3 = null;
                data_obj.param4 = null;
                data_obj.param5 = null;
                data_obj.result = tc_reply.TC_REPLY_DEFAULT;

                //  Put the request to run. (Stop must go through as true)

                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.requests[index - 1] = true;
                // Stop is raised together with the close request, so after funcId 2 the worker is
                // expected to end its thread rather than wait for more work.
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.stops[index - 1] = true;

                //  Request a pulse

                Monitor.Pulse(lockobj);

                //  Release lock. Target thread is free to start running by acquiring lock.

                Monitor.Exit(lockobj);

                //  Wait for the request to finish, the thread to exit and the exit status to be set, or raise a timeout.

                DateTime start = DateTime.Now;
                Thread thread = null;
                bool pending = true;
                bool thread_alive = true;
                bool exit_status = true;
                bool timed_out = false;

                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    thread = instance.threads[index - 1];

                for (;;)
                {
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        pending = instance.requests[index - 1];

                    thread_alive = thread.IsAlive;

                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        exit_status = instance.exitStatus[index - 1];

                    // The close succeeds only when three things hold together: the request flag is
                    // cleared, the worker thread has ended, and the exit status was set to true.
                    // If any of them is still missing after 60 seconds, the wait stops and the
                    // forced reset below runs.
                    if ((DateTime.Now - start).TotalSeconds >= 60 && (pending || thread_alive || !exit_status))
                    {
                        timed_out = true;
                        break;
                    }
                    Thread.Sleep(10);
                    if (!pending && !thread_alive && exit_status)
                        break;
                }

                // A thread that did not finish closing may still own the old lock. The lock is
                // therefore replaced, and every flag for this index is reset, so the next open
                // starts from a clean state.
                if (timed_out)
                {
                    //  Thread did not stop in time: abort it and reset the device state

                    thread.Abort();

                    if (lockobj is IDisposable)
                        ((IDisposable)lockobj).Dispose();

                    instance.CreateNewLockObject(index);

                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.requests[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.stops[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.enabled[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.init[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.exitStatus[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.printStringResult[index - 1] = false;

                    return tc_reply.TC_FATAL_CANT_CLOSE;
                }

                //  Need to re-acquire lock

                if (!Monitor.TryEnter(lockobj, timeout))
                    return tc_reply.TC_ERR_LOCK_FAILURE_CLOSE;

                //  Check return reply

                tc_reply retVal = data_obj.result;

                // Close reports success as TC_REPLY_RECEIVED, not TC_NO_ERROR. With any other
                // reply the device keeps its init and enabled state and stays open.
                if (retVal == tc_reply.TC_REPLY_RECEIVED)
                {
                    //  Close device (soft)
                    //     Reset all local values

                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.stops[index - 1] = false;

                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.enabled[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.init[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.exitStatus[index - 1] = false;
                    if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                        instance.printStringResult[index - 1] = false;
                }
                // The lock was re-acquired above, so it is released on both the success path and
                // the other-reply path.
                Monitor.Exit(lockobj);     //We need an exit either way
                return retVal;
            }
            else
            {
                //  Thread never initialized or was forced closed elsewhere
                return tc_reply.TC_WRN_NO_INIT_FOUND;
            }
        }
        return tc_reply.TC_ERR_INVALID_INDEX;
    }


    // Forced Close

    protected unsafe tc_reply Local_ForcedReopenInstance(int index)
    {
        if (index > 0 && index <= MAX_DEVICES)
        {
            //  Abort thread directly, don't attempt to stop gracefully

            Thread thread = null;

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                thread = instance.threads[index - 1];

            if (thread == null)
                return tc_reply.TC_ERR_FORCED_CLOSE_THREAD_NULL;

            thread.Abort();

            DateTime start = DateTime.Now;

            if (thread.IsAlive)
            {
                //  Wait either for thread termination or timeout
                for (;;)
                {
                        if ((DateTime.Now - start).TotalSeconds >= TC_REOPEN_THREAD_DIE_TIMEOUT_S)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                    if (!thread.IsAlive)
                        break;
                }
            }

            //  Pre-emptive close

            instance.CreateNewLockObject(index);

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                instance.requests[index - 1] = false;
            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                instance.stops[index - 1] = false;
            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                instance.enabled[index - 1] = false;
            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                instance.init[index - 1] = false;
            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                instance.exitStatus[index - 1] = false;

            //  Set key objects

            object lockobj = null;

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                lockobj = instance.locks[index - 1];

            //  Lock the device

            if (!Monitor.TryEnter(lockobj, TC_OPEN_THREAD_SETUP_TIMEOUT_S * 1000))
                return tc_reply.TC_ERR_LOCK_FAILURE_REOPEN;

            //  Create new thread

            Thread new_thread = new Thread(new ParameterizedThreadStart(ThreadProc));

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES && new_thread != null)
                instance.threads[index - 1] = new_thread;

            new_thread.Start(index);

            //  Access FuncCall, take care of close now

            FuncCall data_obj = null;

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                data_obj = instance.funcData[index - 1];

            // Closing first means the new worker starts from a closed device, even if the hung
            // thread had left it open.
            data_obj.funcId         = 2;       //Close instance in case it's already in service and somebody else has it open 
            data_obj.param1         = null;
            data_obj.param2         = null;
            data_obj.param3         = null;
            data_obj.param4         = null;
            data_obj.param5         = null;
            data_obj.result         = tc_reply.TC_REPLY_DEFAULT;

            //  Put the request to run.

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                instance.requests[index - 1] = true;

            //  Request pulse

            Monitor.Pulse(lockobj);

            //  Exit lock. The target thread is free to run.

            Monitor.Exit(lockobj);

            //  Monitor request to clear. Timeout

            start = DateTime.Now;
            bool pending = false;

            for (;;)
            {
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    pending = instance.requests[index - 1];

                if ((DateTime.Now - start).TotalSeconds >= TC_OPEN_THREAD_SETUP_TIMEOUT_S && pending)
                {
                    break;
                }
                Thread.Sleep(10);
                if (!pending)
                    break;
            }

            // The new worker did not answer the close, so the reopen is not attempted.
            if (pending)
                return tc_reply.TC_ERR_RESPONSE_FAILURE;

            //  Grab lock again
            if (!Monitor.TryEnter(lockobj, TC_OPEN_LOCK_TIMEOUT_MS))
                return tc_reply.TC_ERR_LOCK_FAILURE_REOPEN;

            //  Now Reopen the device

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                data_obj = instance.funcData[index - 1];

            data_obj.funcId         = 1;
            data_obj.param1         = null;
            data_obj.param2         = null;
            data_obj.param3         = null;
            data_obj.param4         = null;
            data_obj.param5         = null;
            data_obj.result         = tc_reply.TC_REPLY_DEFAULT;

            //  Put the request to run.

            if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                instance.requests[index - 1] = true;

            //  Request pulse

            Monitor.Pulse(lockobj);

            //  Exit lock. The target thread is free to run.

            Monitor.Exit(lockobj);

            //  Monitor request to clear. Timeout

            start = DateTime.Now;
            pending = false;

            for (;;)
            {
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    pending = instance.requests[index - 1];

                if ((DateTime.Now - start).TotalSeconds >= TC_OPEN_THREAD_SETUP_TIMEOUT_S && pending)
                {
                    break;
                }
                Thread.Sleep(10);
                if (!pending)
                    break;
            }

            //  Check return reply

            tc_reply retVal = data_obj.result;

            // The reopen request was never picked up. The reply read above is still the default
            // value and is not returned.
            if (pending)
                return tc_reply.TC_ERR_FORCED_CLOSE_REPLY_FAILED;

            //  Grab lock again
            if (!Monitor.TryEnter(lockobj, TC_OPEN_LOCK_TIMEOUT_MS))
                return tc_reply.TC_ERR_LOCK_FAILURE_REOPEN;

            if (retVal == tc_reply.TC_NO_ERROR)
            {
                //  Set state
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.init[index - 1] = true;
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.enabled[index - 1] = true;
            }
            else
            {
                //  Set stop
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    instance.stops[index - 1] = true;

                //  Pulse again
                thread = null;
                // On a failed reopen, the new worker is stopped, aborted and pulsed. The index is
                // left with init and enabled false.
                if (instance != null && index - 1 >= 0 && index - 1 <= MAX_DEVICES)
                    thread = instance.threads[index - 1];

                if (thread != null)
                    thread.Abort(); 

                Monitor.Pulse(lockobj);
            }

            //  Release lock

            Monitor.Exit(lockobj);

            return retVal;

        }
        return tc_reply.TC_ERR_INVALID_INDEX;
    }

}

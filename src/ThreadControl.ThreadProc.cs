using System.Threading;

public partial class ThreadControl
{
    // Worker of one device (index is 1-based). It holds the device's lock except while it waits for
    // a pulse, answers a pending request, clears it as the answer, and ends once stop is raised.

    private void ThreadProc(object index)
    {
        int i = (int)index - 1;
        object lockobj = instance.locks[i];

        lock (lockobj)
        {
            for (;;)
            {
                if (instance.requests[i])
                {
                    FuncCall data_obj = instance.funcData[i];

                    if (data_obj.funcId == 1)
                        data_obj.result = tc_reply.TC_NO_ERROR;         //  Open
                    else if (data_obj.funcId == 2)
                        data_obj.result = tc_reply.TC_REPLY_RECEIVED;   //  Close

                    instance.requests[i] = false;
                }

                if (instance.stops[i])
                {
                    instance.exitStatus[i] = true;
                    return;
                }

                Monitor.Wait(lockobj);
            }
        }
    }
}

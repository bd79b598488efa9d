/*
 * Runs a user function over a stream of numbered items on up to nWorker threads, but hands the
 * results on strictly in id order. Feed accepts an item only if its id follows the last accepted
 * one. Items that arrive early wait in a sorted pending list. Each accepted item's output step is
 * chained onto one shared continuation task, so downstream parts see ids in sequence whichever
 * worker finishes first. ShutDown sets a stop id. When the output step for that id runs, or if it
 * already has, completion fires: handlers run, the stop id is passed to downstream parts and Wait
 * callers are released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaDor
{
    /// <summary>
    /// A Generic Part of Processing Method which emits just one output (different than IPipelineIn which might take multiple input parameter).
    /// Once Created, it cannot be modified
    /// </summary>
    /// <typeparam name="Tin">Type of Income Parameter</typeparam>
    /// <typeparam name="Tout">Type of Outcome Parameter</typeparam>
    public class PipelinePart<Tin, Tout> : IPipelineIn<Tin>, IPipelineOut<Tout>
    {
        /// <summary>
        /// Limits concurrent Processor calls to nWorker. Feed takes a slot before anything else, so
        /// callers block while every worker is busy.
        /// </summary>
        private Semaphore semaphore = null!;

        private Func<Tin, long, Tout> Processor { get; set; } = null!;

        /// <summary>
        /// Who is monitoring subsequent process. 
        /// They stay with this guy and will be notified when process is completed
        /// </summary>
        private List<IPipelineIn<Tout>> SubsequentProcesses = new();

        /// <summary>
        /// Both counters hold the last id, not a count. With the default start of -1, once ids 0, 1
        /// and 2 have been accepted, ItemsReceived reads 2. Interlocked.Read keeps the 64-bit read
        /// whole on 32-bit platforms.
        /// </summary>
        public long ItemsReceived => Interlocked.Read(ref receiveCounter);
        public long ItemsSent => Interlocked.Read(ref  completedCounter);

        /// <summary>
        /// Id of the last item accepted for processing. Feed moves it forward only by a
        /// compare-and-swap from id-1 to id, and that swap is what enforces arrival order.
        /// </summary>
        private long receiveCounter = -1L;
        /// <summary>
        /// Id of the last item whose output step has run. It goes up by one per output step, in id
        /// order, because those steps are chained.
        /// </summary>
        private long completedCounter = -1L;
        private long stopID = -1L;  //-1 means not set

        /// <summary>
        /// make exchange (exchangeThreadManagmenet and complete update and thread release) to be done in sequence because in writepass safe if exchange is done out of order
        /// </summary>
        private Task exchangeTask = Task.CompletedTask;

        /// <summary>
        /// Items that arrived ahead of their turn, keyed by id. An output step takes the entry for
        /// receiveCounter + 1 and feeds it in. A duplicate id makes SortedList.Add throw
        /// ArgumentException.
        /// </summary>
        private SortedList<long, Tin> pendingList = new();

        private volatile int completExcutedOnce = 0;
        /// <summary>
        /// Set once completion has run; Wait and WaitAllSubsequent block on it until then.
        /// </summary>
        private  ManualResetEventSlim releaseOnComplete = new(false, 0);
        /// <summary>
        /// Serialises reading and replacing exchangeTask, so two concurrent Feed calls cannot both
        /// continue from the same task and fork the chain. It is a mutable field because SpinLock
        /// is a struct, and a readonly field would be copied on each Enter.
        /// </summary>
        private SpinLock exchangeTaskLock = new();

        private Action? onShutDownCompleted;
        public event Action OnShutDownCompleted
        {
            add
            {
                onShutDownCompleted += value;
            }

            remove
            {
                if(onShutDownCompleted != null)
                onShutDownCompleted -= value;
            }
        }


        /// <summary>
        /// ensures that exchangetask is not being modified -> this way I can read but not write to exchange task
        /// But here comes a problem:
        /// When one is write blocking this, another cannot even read. reading will also be blocked
        /// </summary>
        private Task<Tout> ExchangeTask
        {
            get
            {
                lock (this)
                {
                    return (Task<Tout>)exchangeTask;
                }
            }
        }

        /// <summary>
        /// Generate a new PipelinePart from a processor method
        /// </summary>
        /// <param name="processor">processor method which takes income parameter and id as input and yield exporting parameter</param>
        /// <param name="initialId">Any value which you want the id to staty on, usually -1. USEFUL for in-part when you dont want to overlap data </param>
        /// <param name="nWorker">How many sub workers can work in parallel to processs data (usualy 1)</param>
        internal PipelinePart(Func<Tin, long, Tout> processor, int nWorker = 1, long initialID = -1L)
        {
            // Starting both counters at initialID means the first id accepted is initialID + 1.
            // PassTo relies on this to line a new part up with the ids its upstream will send
            // next.
            Processor = processor;
            receiveCounter = initialID;
            completedCounter = initialID;
            this.semaphore = new Semaphore(nWorker, nWorker);

        }


        /// <summary>
        /// Deliver sample to Part for Processing. Yet Part execuation is Guaranteed in Sequence, process of parts is in AND many STAGE
        /// </summary>
        /// <param name="data">Data to Be Processed</param>
        /// <param name="idCheck">Id of Data. ID start at 0. If value = id -1 means no data has been delivered yet</param>
        public void Feed(Tin data, long idCheck)
        {
            // The slot is held until the worker finishes, or released straight away if the item is
            // parked.
            semaphore.WaitOne();
            // Only the next id in sequence is accepted. With receiveCounter at 3, id 4 swaps it to
            // 4 and runs, while id 6 fails the swap and waits in pendingList until a later output
            // step finds it next in line.
            long excpectedID = idCheck - 1;
            //overriding Receive Counter
            bool parked = false;
            lock (pendingList)
            {
                if (Interlocked.CompareExchange(ref receiveCounter, idCheck, excpectedID) != excpectedID)
                {
                    pendingList.Add(idCheck, data);
                    parked = true;
                }
            }
            if (parked)
            {
                semaphore.Release();
                return;
            }

            // The work runs on the thread pool. The finally releases the worker slot whether
            // Processor returns or throws, and a throw faults workerTask.
            Task<Tout> workerTask = Task.Run(() =>
            {
                try
                {
                    return Processor.Invoke(data, idCheck);
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    semaphore.Release();
                }
            });

            bool flag = false;
            // ContinueWith without options runs after the previous step whatever that step's
            // outcome, so each accepted item's output step waits for the one before it. The lock
            // only guards building the chain, not the work inside it.
            exchangeTaskLock.Enter(ref flag);
            try
            {
                //Things to do in sequence
                //Anynomous function invoked in order
                exchangeTask = exchangeTask.ContinueWith((prevTask) =>
                {
                    // Blocks this step until this item's own worker is done. Workers for later ids
                    // may already have finished, but their steps queue behind this one.
                    Tout outDat;
                    try
                    {
                        outDat = workerTask.Result;
                    }
                    catch (AggregateException)
                    {
                        outDat = default!;
                    }
                    Interlocked.Increment(ref completedCounter);
                    // If ShutDown named this id as the last one, completion is started once the
                    // counter has moved on.
                    if (Interlocked.Read(ref stopID) == idCheck)
                    {
                        CompletedAction();
                    }
                        //Dequeue Pending list
                    long toRun;
                    bool found;
                    Tin pendingData;
                        lock (pendingList)
                    {
                        // Accepted ids are consecutive, so receiveCounter + 1 is the only pending
                        // id that can be fed next. Feed is re-entered here and takes a worker slot
                        // like any other caller.
                        toRun = Interlocked.Read(ref receiveCounter) + 1;
                        found = pendingList.TryGetValue(toRun, out pendingData);
                        if (found)
                        {
                            pendingList.Remove(toRun);
                        }
                    }
                    if (found)
                    {
                        Feed(pendingData, toRun);
                    }

                    // Each downstream part receives the output under the same id. An exception
                    // from one consumer is caught, after a break into an attached debugger, so the
                    // remaining consumers are still fed.
                    foreach (var subsequentPipe in SubsequentProcesses)
                    {
                        try
                        {
                            subsequentPipe.Feed(outDat, idCheck);
                        }
                        catch { if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break(); }
                    }
                    return outDat;

                });
            }
            finally
            {
                exchangeTaskLock.Exit();
            }
            
        }

        /// <summary>
        /// doing invokation of completed action in async, 
        /// so that no deadlock will occour when release on complete from other threads while waiting (which is highly possible if is now in same thread)
        /// 
        /// Here Assumes it does complete =>
        /// This function is only called once
        /// (Called ONLY For OUTPUT COMPLETION)
        /// </summary>
        private async void CompletedAction()
        {
            // The work runs on a pool thread, apart from the caller. The first call to pass the
            // counter check does three things in order: it runs the shutdown handlers and discards
            // their exceptions, passes stopID to each downstream part so all of them stop at the
            // same last id, and only then sets releaseOnComplete.
            await Task.Run(()=>
            {
                if (Interlocked.CompareExchange(ref completExcutedOnce, 1, 0) == 0)
                {
                    try
                    {
                        onShutDownCompleted?.Invoke();
                    }
                    catch (Exception) { }
                    foreach (var subsequentPart in SubsequentProcesses)
                    {
                        subsequentPart.ShutDown(stopID);
                    }
                    releaseOnComplete.Set();
                }
            });

        }

        /// <summary>
        /// InCase earlier parts ends before my previous task -> previous data will not update the correct completed  count
        /// So, the shutdown id will be updated in previous part as well
        /// </summary>
        /// <param name="stopid"></param>
        public void ShutDown(long stopid)
        {
            // A stop id of -1 means stop after whatever has been accepted so far, so
            // receiveCounter becomes the stop id. Any other value is used as given, which is how
            // an upstream part passes its own last id along.
            if (stopid == -1)
            {
                Interlocked.Exchange(ref stopID, receiveCounter);
            }
            else
            {
                Interlocked.Exchange(ref stopID, stopid);
            }

            // If the last output step ran before the stop id was set, no later step will see the
            // stop id, so completion starts here. Example: with completedCounter at 9, ShutDown(9)
            // completes now, while ShutDown(12) waits for the step for id 12.
            if (Interlocked.Read(ref stopID) == Interlocked.Read(ref completedCounter))
            {//all jobs are completed
                CompletedAction();
            }
            return;
        }
        public void Wait()
        {
            releaseOnComplete.Wait();
        }
        /// <summary>
        /// Waits on downstream parts depth-first before this part, so it returns only once the
        /// whole tree below has finished.
        /// </summary>
        public void WaitAllSubsequent()
        {
            foreach (var subsequentPipe in SubsequentProcesses)
            {
                subsequentPipe.WaitAllSubsequent();
            }
            releaseOnComplete.Wait();
        }
        public IPipelineOut<T> PassTo<T>(Func<Tout, long, T> func, int nWorker = 1)
        {
            // The new part's counters start at this part's completedCounter. If ids up to 4 have
            // already been passed on, the new part expects 5 as its first id.
            PipelinePart<Tout, T> toReturn = new PipelinePart<Tout, T>(func, nWorker, Interlocked.Read(ref completedCounter));
            SubsequentProcesses.Add(toReturn);
            return toReturn;
        }

        /// <summary>
        /// Attaches an existing consumer. Its counters must already expect the next id this part
        /// sends, or its items sit in its pending list.
        /// </summary>
        public void PassTo(IPipelineIn<Tout> subsequentProcess)
        {
            SubsequentProcesses.Add(subsequentProcess);
        }
    }
}

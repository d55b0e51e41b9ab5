using System;
using System.Collections.Generic;
using System.Linq;

namespace BreakStep {
  /// <summary>
  /// Round-robin scheduler: each Step advances one thread, and stCount keeps a per-state tally so
  /// the count properties don't rescan the list.
  /// </summary>
  class Scheduler {
    public List<Thread> ths= new List<Thread>();
    public bool autoUnload= true;
    Dictionary<Thread.State, int> stCount = new Dictionary<Thread.State, int>();
    public long[] cumSteps;

    public Scheduler() {
      // One slot per State value, indexed by the enum's integer value in Step.
      cumSteps= new long[Enum.GetValues(typeof(Thread.State)).Length];
      foreach(Thread.State s in Enum.GetValues(typeof(Thread.State)).Cast<Thread.State>()) {
        // Every state starts with a zero entry, so the count properties and the ++/-- updates
        // never hit a missing key.
        stCount[s]= 0;
      }
    }

    // load a new thread into the scheduler
    public Thread Load(string sourceCodeText, string sourceName, ISystem sys) {
      Thread th= new Thread(sourceCodeText,sourceName,sys,this);
      // This increment is overwritten by ReCountStates below, which rebuilds all counts from the
      // thread list.
      stCount[Thread.State.LOAD]++;
      ths.Add(th);
      ReCountStates();
      return th;
    }

    /// <summary>
    /// Index of the next thread to step; it may pass the end of the list and is wrapped in Step.
    /// </summary>
    int ith;

    // time of the next wake check, and whether any threads are sleeping
    public DateTime nextWake= DateTime.Now;
    public bool anySleeping;

    // get the count of threads in the LOADED or RUNNING state
    public int RunnableCount { get {
      return stCount[Thread.State.LOAD]+
             stCount[Thread.State.RUN];
    }}
    public int WaitingCount { get { return stCount[Thread.State.WAIT]; }}
    public int SuspCount  { get { return stCount[Thread.State.SUSP]; }}
    public int TermCount  { get { return stCount[Thread.State.TERM]; }}

    // kill the threads with the given sourceName
    public int Kill(string sourceName) {
      int cnt= 0;
      cnt+= mkst(sourceName, Thread.State.TERM);
      return cnt;
    }

    // suspend the threads with the given sourceName
    public int Suspend(string sourceName) {
      return mkst(sourceName, Thread.State.SUSP);
    }

    // resume the threads with the given sourceName
    public int Resume(string sourceName) {
      return mkst(sourceName, Thread.State.RUN);
    }

    /// <summary>
    /// Applies a state change to every thread with the given source name, recounts the states and
    /// returns how many matched; several threads may share a name.
    /// </summary>
    private int mkst(string sn, Thread.State st) {
      int cnt= 0;
      for(int i=0; i<ths.Count; i++) {
        if(ths[i].sourceName==sn) {
          // Suspend saves the current state in pst so Resume can restore it instead of forcing
          // RUN.
          if(st==Thread.State.SUSP) { ths[i].pst= ths[i].tst; ths[i].tst= st; }
          else if(st==Thread.State.RUN) { ths[i].tst=ths[i].pst; }
          else if(st==Thread.State.TERM) { 
            // detach watches from all globals before unloading the thread
            foreach(KeyValuePair<int, Thread.Watch> kvp in ths[i].watches) {
              // Clears each watched variable's back-link before the watch table is emptied, so
              // later changes to those variables no longer point at this thread.
              kvp.Value.v.w= null;
            }
            ths[i].watches.Clear();

            if(autoUnload) { 
              ths[i].Unload();
              // Steps the index back so the loop does not skip the element that slid into slot i.
              ths.RemoveAt(i); i--;
            } else {
              ths[i].tst = Thread.State.TERM;
            }
          }
          else { ths[i].tst= st; }
          cnt++;
        }
      }
      ReCountStates();
      return cnt;
    }

    // get the thread names of all the threads in the scheduler
    public void GetThreadNames(List<string> tns) {
      tns.Clear();
      foreach(Thread th in ths) {
        tns.Add(th.sourceName);
      }
    }
    // get a thread by name
    public Thread GetThread(string name) {
      return ths.Find(th => th.sourceName==name);
    }

    // unload all the terminated or errored out threads
    public int Unload() {
      int cnt= 0;
      for(int i=0; i<ths.Count; i++) {
        Thread.State st= ths[i].tst;
        if(st==Thread.State.TERM || st==Thread.State.ERR) {
          ths[i].Unload();
          // Steps the index back after removal so the next element is not skipped.
          ths.RemoveAt(i); i--;
          cnt++;
        }
      }
      ReCountStates();
      return cnt;
    }

    // count the number of threads in each state in the scheduler
    public void ReCountStates() {
      // The keys are copied first because assigning into the dictionary while enumerating its Keys
      // throws.
      List<Thread.State> count_keys= new List<Thread.State>();
      count_keys.AddRange(stCount.Keys);
      foreach(Thread.State k in count_keys) {
        stCount[k]= 0;
      }
      for(int i=0; i<ths.Count; i++) {
        stCount[ths[i].tst]++;
      }
    }

    // check if any threads in the scheduler are sleeping, and ready to be awakened
    public void CheckWake() {
      bool anyToWake= false;
      anySleeping= false;
      // A passed nextWake forces the loop to re-seed nextWake from the first still-sleeping
      // thread.
      if(nextWake<=DateTime.Now) {
        anyToWake= true;
      }
      for(int i=0; i<ths.Count; i++) {
        Thread th= ths[i];
        if(th.Status==Thread.State.WAIT && th.sleeping) {
          if(th.wakeTime<=DateTime.Now) {
            // The tally moves with the state change: decrement under the old state, increment
            // under the new one.
            stCount[th.tst]--;
            th.Status= Thread.State.RUN;
            stCount[th.tst]++;
            th.sleeping= false;
            anyToWake= true;
          } else {
            anySleeping= true;
          }
          if(anyToWake && th.sleeping && nextWake<=DateTime.Now) {
            // The first sleeping thread seen after a wake replaces a stale nextWake; the check
            // below then lowers it to the earliest wake time.
            nextWake= th.wakeTime;
          }
          if(th.sleeping && th.wakeTime<nextWake) {
            nextWake= th.wakeTime;
          }
        }
      }
    }
    public void CheckAllWatches() {
      for(int i=0; i<ths.Count; i++) {
        Thread th= ths[i];
        if(th.watches.Count>0) {
            foreach(KeyValuePair<int, Thread.Watch> kvp in th.watches) {
              Thread.Watch w= kvp.Value;
              if(w.prev!=w.v) {
                // TriggerWatch may change the thread state, so its count is taken out before the
                // call and added back after.
                stCount[th.tst]--;
                th.TriggerWatch(w);
                stCount[th.tst]++;
              }
            }
        }
      }
    }

    private void RefreshThreadState() {
      foreach(Thread.State s in Enum.GetValues(typeof(Thread.State)).Cast<Thread.State>()) {
        stCount[s]= 0;
      }
      foreach(Thread th in ths) {
        stCount[th.Status]++;
      }
    }

    // run one step of the thread scheduler
    public void Step() {
      // Wake checks run only while something sleeps and the earliest wake time has passed.
      if(anySleeping && nextWake<=DateTime.Now) {
        CheckWake();
      }
      if(ths.Count==0) {
        return;
      }
      // Removals can leave ith at or past the end; it wraps to the first thread.
      if(ith>=ths.Count) { ith= 0; }
      Thread th= ths[ith];
      // State before stepping; the counts at the end move one thread from this state to its new
      // state.
      Thread.State tst= th.tst;
      cumSteps[Convert.ToInt32(tst)]++;

      switch(tst) {
      case Thread.State.LOAD:
        th.step();
        break;
      case Thread.State.RUN:
        th.step();
        // a thread that went to sleep brings the next wake check forward to its wake time
        if(th.sleeping) {
          anySleeping= true;
          if(th.wakeTime<nextWake) { nextWake= th.wakeTime; }
        }
        try {
          // When a running thread errors and its top scope defines a host print function, the
          // error text is passed to it; any exception from this is swallowed.
          if(th.Status==Thread.State.ERR &&
            th.ts.Count>0 &&
            th.ss.Count>0 &&
            th.ss.Last().v.ContainsKey("print") &&
            th.ss.Last().v["print"].sy!=null) {
            Var fnPrint= th.ss.Last().v["print"];
            th.pushv(fnPrint);
            th.pushv(" E "+th.err.Message);
            fnPrint.sy.call_internal(fnPrint);
          }
        } catch {}
        if(autoUnload) {
          if(th.Status==Thread.State.TERM || th.Status==Thread.State.ERR) {
            ths[ith].Unload();
            // ith is stepped back so the increment below lands on the thread that slid into this
            // slot.
            ths.RemoveAt(ith); ith--;
          }
        }
        break;
      case Thread.State.ERR: 
        if(autoUnload) {
          ths[ith].Unload();
          // ith is stepped back so the increment below lands on the thread that slid into this
          // slot.
          ths.RemoveAt(ith); ith--;
        }
        break;
      case Thread.State.TERM: 
        if(autoUnload) {
          ths[ith].Unload();
          ths.RemoveAt(ith); ith--;
        }
        break;
      }

      // A thread removed above is no longer counted under its final state.
      stCount[tst]--;
      if(ith>=0 && ith<ths.Count && ths[ith]==th) { stCount[th.tst]++; }
      ith++;
    }
  }
}

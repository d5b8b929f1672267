using System;
using System.Threading.Tasks;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation {
  /// <summary> Parent class to singleton classes that need to guarantee the existence of the "true" singleton object prior to using it </summary>
  /// <remarks><para>Via a static Begin() method control the "availability" of the Singleton.</para></remarks>
  public abstract class WaitableSingleton<T> : ReloadableSingleton<T> where T : WaitableSingleton<T> {
    #region Construction and departure

    /// <summary> Contains actual constructor for the singleton </summary>
    protected abstract void _TrueConstructor();

    /// <summary>
    /// Registers a usage, then waits on a worker thread until the first reload, which runs
    /// _TrueConstructor.
    /// </summary>
    public static Task Begin() {
      return Task.Run(() => {
        Singleton<T>.AddSubsystemUsage();
        Singleton<T>.Instance.WaitUntilFirstReload();
      });
    }

    /// <summary>
    /// Must be paired with each Begin to release the usage it added.
    /// </summary>
    public static void Finish() {
      Singleton<T>.RemoveSubsystemUsage();
    }

    #endregion
    #region Override class mechanics from ReloadableObject

    protected override TimeSpan InitialReloadDelay {
      // 10 ms, so the first reload and the real construction follow almost immediately.
      get { return new TimeSpan(0, 0, 0, 0, 10); }
    }

    protected override void _InitializationPreload() {
      // Calls the post-load base step, not the pre-load one, before running the true constructor.
      base._InitializationPostload();
      _TrueConstructor();
    }

    /// <summary>
    /// Empty: the only reload work is the one-time construction above.
    /// </summary>
    protected override void _Reload(object state) {
    }
    #endregion
  }

  /// <summary> Class to object that need to guarantee the existence of the "true" constructed object prior to using it  </summary>
  /// <remarks><para>Via a static Create() method, control the "availability" of the Object.</para></remarks>
  public abstract class WaitableObject<T> : ReloadableObject  where T : WaitableObject<T>, new() {
    private object _initializationObject;

    #region Construction and departure

    /// <summary> Contains actual constructor for the true object </summary>
    protected abstract void _TrueConstructor(object initializationObject=null);
    #endregion
    /// <summary>
    /// Passes the argument through a thread-local slot because new() cannot take parameters; slot
    /// and constructor run on the same worker thread.
    /// </summary>
    public static Task<T> Create(object initializationObject=null){
      return Task.Run(() => {
        _SetInitializationObject(initializationObject);
        var rc = new T();
        rc.WaitUntilFirstReload();
        return rc;
      });
    } 

    /// <summary>
    /// One slot per concrete type, e.g. a type's full name plus "|INIT".
    /// </summary>
    private static string _InitializationObjectTLSSlot {get {return typeof(T).FullName+"|INIT";}}
    private static void _SetInitializationObject(object o){
      // Null is not stored, so a value left in the slot on this thread would be picked up instead.
      if (o==null){return;}
      var slotName = _InitializationObjectTLSSlot;
      Singleton<ThreadInstrumentation>.Instance.SetSlotData(slotName,o);
    }

    private static object _PickInitializationObject(){
      var slotName = _InitializationObjectTLSSlot;
      var rc = Singleton<ThreadInstrumentation>.Instance.GetSlotData(slotName);
      // Cleared on read so a later construction on a reused pool thread cannot see this argument.
      Singleton<ThreadInstrumentation>.Instance.ClearSlotData(slotName);
      return rc;
    }

    protected WaitableObject(){
      base._InitializationInsideConstructorBegin();
      // Read inside the constructor, on the thread that filled the slot in Create.
      _initializationObject = _PickInitializationObject();
      base._InitializationInsideConstructorComplete();
    }

    protected override TimeSpan InitialReloadDelay {
      get { return new TimeSpan(0, 0, 0, 0, 10); }
    }

    protected override void _InitializationPreload() {
      base._InitializationPostload();
      _TrueConstructor(_initializationObject);
    }

    protected override void _Reload(object state) {
    }
  }
}

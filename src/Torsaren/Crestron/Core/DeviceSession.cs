/*
 * Drives one networked device through connecting, authenticating and steady operation, and sends
 * every device request through one serialized queue. Connect either reuses the configured adapter
 * or probes the endpoint to choose one. It then authenticates through a policy check or
 * credentials and enters the online phase, which starts realtime telemetry, an initial refresh and
 * polling. Execute and the internal helpers enqueue operations, and ProcessNext sends one at a
 * time: it runs preparation and preflight reads first, applies the parsed result to the shared
 * CanonicalState, and may queue a readback whose outcome decides what the caller's callback
 * receives. All state is guarded by _sync, and each asynchronous callback captures a generation
 * counter, so replies and timers from an earlier connection, poll cycle or realtime session are
 * dropped.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.Crestron.Core {
  public sealed class DeviceSession : IDisposable {
    /// <summary>
    /// Set to true by Authenticate when the device's policy reply reports authentication as not
    /// enabled, and reset whenever _auth.Clear() runs, depending on how AuthContext clears it.
    /// </summary>
    public bool AuthenticationDisabled { get { return _auth.AuthenticationDisabled; } }
    /// <summary>
    /// Entry point for authentication once an adapter is known. Adapters that implement
    /// IAuthenticationPolicyAdapter first get a policy request. If it reports authentication
    /// enabled, or the adapter has no policy support, the credential login runs instead. Callers
    /// hold _sync; the reply callback takes it again itself.
    /// </summary>
    void Authenticate() {
      if (_disposed || !_connectRequested) return;
      var policy = _adapter as IAuthenticationPolicyAdapter;
      if (policy == null) { AuthenticateWithCredentials(); return; }
      // The captured generation lets the reply be ignored if Disconnect or Dispose bumped
      // _connectionGeneration while the request was outstanding.
      int generation = _connectionGeneration;
      _state.Connection = ConnectionPhase.Authenticating;
      _state.Authenticated = false;
      Publish();
      // While _requestActive is true, ProcessNext sends nothing and Connect returns early, so the
      // policy request cannot overlap a queued command.
      _requestActive = true;
      _transport.Send(policy.BuildAuthenticationPolicy(), delegate(TransportResponse response) {
        lock (_sync) {
          if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
          _requestActive = false;
          var result = policy.ParseAuthenticationPolicy(response, _auth);
          // A failed policy read is treated like a lost connection: auth data is cleared, the
          // error is projected into state, and the backoff reconnect is scheduled rather than
          // failing queued commands.
          if (!result.Success) {
            _auth.Clear(); _adapter.Apply(DeviceOperation.Authenticate, result, _state); Publish(); ScheduleReconnect(); return;
          }
          // The auth context is cleared on both remaining paths, so whatever
          // ParseAuthenticationPolicy stored in it is gone before the credential login or the
          // no-auth online phase begins.
          _auth.Clear();
          if (result.Data.Get("enabled").BooleanValue) { AuthenticateWithCredentials(); return; }
          // Authentication is off on the device, so the session goes online without sending
          // credentials. _state.Authenticated is still set false here, and only the flag on _auth
          // records the disabled case.
          _auth.AuthenticationDisabled = true;
          _adapter.Apply(DeviceOperation.Authenticate, result, _state);
          _state.Authenticated = false;
          // Resetting the attempt counter makes the next reconnect start again from the shortest
          // backoff delay.
          _reconnectAttempt = 0;
          EnterOnline();
        }
      });
    }
    /// <summary>
    /// Returns true when it has fully handled a failed response, and the caller then skips the
    /// normal Apply and error handling. Two cases qualify: a one-time alternate read of presets for
    /// the N5N6 family, and identity reads whose failure is recorded as "not available" instead of
    /// as an error. Successful results are never intercepted.
    /// </summary>
    bool TryCompatibilityRead(QueuedOperation item, TransportResponse response, AdapterResult result) {
      if (_adapter == null || result.Success) return false;
      // The "__n6_legacy_preset" flag marks the retried copy. The first failed attempt has no
      // flag, while the retry carries true, so a second failure falls through to normal handling
      // and the retry happens at most once.
      if (_adapter.Family == AdapterFamily.N5N6 && item.Operation == DeviceOperation.GetPresets && !item.Arguments.Get("__n6_legacy_preset").AsBoolean(false) && PresetFallbackEligible(response, result)) {
        // The arguments are rebuilt by parsing their text form and the flag is set on that new
        // object, so the flag is not written into the original argument value.
        item.Arguments = JsonValue.Parse(item.Arguments.ToString()).Set("__n6_legacy_preset", JsonValue.From(true));
        // Inserting at index 0 makes the retry the next request sent. _requestActive is already
        // false, so ProcessNext can send it at once.
        _queue.Insert(0, item); ProcessNext(); return true;
      }
      // Only API, parse and unsupported errors count as "feature missing"; timeouts, auth failures
      // and other errors continue to the normal connection and auth handling.
      if ((item.Operation == DeviceOperation.GetIdentityLinks || item.Operation == DeviceOperation.GetIdentitySerial) &&
        (result.Error == CanonicalError.ApiError || result.Error == CanonicalError.ParseError || result.Error == CanonicalError.Unsupported)) {
        var identity = _state.Qsys.Get("identity");
        // Creates the "identity" object under Qsys if it is absent or not an object, so the Set
        // calls below always have an object to write to.
        if (identity.Kind != JsonKind.Object) { identity = JsonValue.Object(); _state.Qsys.Set("identity", identity); }
        string prefix = item.Operation == DeviceOperation.GetIdentityLinks ? "mac" : "serial";
        // For example, a failed GetIdentityLinks writes mac_available = false and mac_error = the
        // result message; GetIdentitySerial writes the serial_ pair instead.
        identity.Set(prefix + "_available", JsonValue.From(false)).Set(prefix + "_error", JsonValue.From(result.Message));
        // Apply is not called on this path, so the revision bump is what tells StateChanged
        // listeners that the identity object changed.
        _state.Revision++; Publish();
        if (item.Callback != null) item.Callback(item.Operation, result);
        ProcessNext(); return true;
      }
      return false;
    }
    /// <summary>
    /// Decides whether a failed preset read should get the alternate retry. Transport-level
    /// failures and authentication failures never qualify. For example, a timed-out response or a
    /// 401 returns false. A 404, 405 or 501 returns true. A 200 whose body gave ParseError returns
    /// true, while a 500 with ApiError returns false.
    /// </summary>
    static bool PresetFallbackEligible(TransportResponse response, AdapterResult result) {
      if (response == null || response.TimedOut || response.TlsFailure ||
        !string.IsNullOrEmpty(response.ErrorMessage)) return false;
      if (result.Error == CanonicalError.AuthFailed || result.Error == CanonicalError.TokenExpired ||
        response.StatusCode == 401 || response.StatusCode == 403) return false;
      if (response.StatusCode == 404 || response.StatusCode == 405 || response.StatusCode == 501) return true;
      return response.StatusCode >= 200 && response.StatusCode < 300 &&
        (result.Error == CanonicalError.ParseError || result.Error == CanonicalError.ApiError);
    }
    /// <summary>
    /// After a GetDeviceInfo completes on the N50N60 family, queues an identity links read every
    /// time. It also queues an identity serial read when the info read failed or reported no serial
    /// number.
    /// </summary>
    void QueueIdentitySupplement(DeviceOperation operation, AdapterResult result) {
      if (operation != DeviceOperation.GetDeviceInfo ||
        _adapter == null || _adapter.Family != AdapterFamily.N50N60) return;
      QueueIdentityOperation(DeviceOperation.GetIdentityLinks);
      if (!result.Success || string.IsNullOrEmpty(QsysProjection.ReportedSerial(result.Data)))
        QueueIdentityOperation(DeviceOperation.GetIdentitySerial);
    }
    /// <summary>
    /// Adds a low-priority identity read with no callback directly to the queue, bypassing
    /// Execute's authentication check. The key "identity:" plus the operation name stops a second
    /// copy while one is still queued. It does not call ProcessNext; the completion path that
    /// called it does so later.
    /// </summary>
    void QueueIdentityOperation(DeviceOperation operation) {
      string key = "identity:" + operation;
      foreach (var queued in _queue) if (queued.CoalesceKey == key) return;
      _queue.Add(new QueuedOperation { Operation = operation, Arguments = JsonValue.Object(),
        Priority = QueuePriority.Low, CoalesceKey = key, Sequence = ++_sequence });
      SortQueue();
    }
    /// <summary>
    /// _requestActive allows one outstanding device request at a time, and _inFlight names the
    /// queued item it belongs to, so FailPending can report it. _connectionGeneration and
    /// _pollGeneration are bumped to invalidate pending callbacks and timers. _sequence gives each
    /// queued item a rising tie-break number. _pollTick counts poll rounds and decides which slower
    /// reads run on a given round.
    /// </summary>
    readonly object _sync=new object();readonly ITransport _transport;readonly IClock _clock;readonly List<QueuedOperation> _queue=new List<QueuedOperation>();readonly AuthContext _auth=new AuthContext();readonly CanonicalState _state=new CanonicalState();SessionConfiguration _configuration;IDeviceAdapter _adapter;bool _requestActive;bool _disposed;int _pollIntervalMilliseconds=5000;int _reconnectAttempt;bool _awaitingModeReady;int _modeReadyAttempt;bool _pollingEnabled;int _pollGeneration;int _pollTick;int _connectionGeneration;long _sequence;bool _connectRequested;QueuedOperation _inFlight;
    /// <summary>
    /// Panel ids registered through WatchMatrixPanel; each matrix refresh reads every id in this
    /// set.
    /// </summary>
    readonly System.Collections.Generic.HashSet<int> _matrixSubscriptions=new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// _realtimeGeneration is bumped by every start and stop, so payload, status and expiry
    /// callbacks from an earlier realtime session are dropped.
    /// </summary>
    bool _realtimeEnabled=true; bool _realtimeStarted; bool _realtimeConnected; int _realtimeGeneration;
    /// <summary>
    /// -1 means no telemetry has been received since the last clear; RealtimeFresh and the expiry
    /// timer both test for it.
    /// </summary>
    long _realtimeReceivedAt=-1; string _realtimeStatus="HTTP polling";
        /// <summary>
        /// A null transport is rejected immediately; a null clock falls back to SystemClock, so
        /// timers and Unix times always have a source.
        /// </summary>
        public DeviceSession(ITransport transport, IClock clock) { if (transport == null) throw new ArgumentNullException("transport"); _transport = transport; _clock = clock ?? new SystemClock(); }
    /// <summary>
    /// Raised synchronously from Publish, which every caller invokes while holding _sync, so
    /// handlers run inside the session lock.
    /// </summary>
    public event StateChangedHandler StateChanged;
    /// <summary>
    /// Returns the live state object that the session mutates under _sync, not a snapshot.
    /// </summary>
    public CanonicalState State { get { return _state; } }
    public SessionConfiguration Configuration { get { return _configuration; } }
    /// <summary>
    /// A different configuration is refused with SessionConflict while online or while a request is
    /// in flight; an equivalent one is accepted at any time and changes nothing. Auto clears the adapter, so the
    /// next Connect probes the device family.
    /// </summary>
    public CanonicalError Configure(SessionConfiguration configuration) { if (configuration == null || string.IsNullOrEmpty(configuration.Endpoint)) return CanonicalError.InvalidParameter; lock (_sync) { if (_configuration != null && _configuration.EquivalentTo(configuration)) return CanonicalError.None; if (_configuration != null && (_state.Connection == ConnectionPhase.Online || _requestActive)) return CanonicalError.SessionConflict; _configuration = configuration; _transport.Configure(configuration.Endpoint, configuration.UseHttps, configuration.AllowSelfSignedCertificate); _adapter = configuration.AdapterOverride == AdapterFamily.Auto ? null : AdapterFactory.Create(configuration.AdapterOverride); return CanonicalError.None; } }
    /// <summary>
    /// Starts a connection, and is also the target of the reconnect timer. It does nothing while a
    /// request is outstanding or the session is already online. Without an adapter it begins
    /// probing with ProbeU4, which picks the adapter family before authentication runs.
    /// </summary>
    public void Connect() { lock (_sync) { ThrowIfDisposed(); if (_configuration == null) { SetError(CanonicalError.InvalidParameter, "Session is not configured."); return; } if (_requestActive || _state.Connection == ConnectionPhase.Online) return; _connectRequested = true; _state.Connection = ConnectionPhase.Connecting; _pollingEnabled = true; _state.Error = CanonicalError.None; _state.ErrorMessage = string.Empty; Publish(); if (_adapter != null) Authenticate(); else ProbeU4(); } }
    /// <summary>
    /// _connectRequested is cleared and the generation bumped before anything else, so replies
    /// already on their way are ignored. Pending callbacks are failed last, after the Offline state
    /// has been published.
    /// </summary>
    public void Disconnect() { lock (_sync) { _connectRequested = false; _connectionGeneration++; StopRealtime(); _transport.Abort(); _auth.Clear(); _pollingEnabled = false; _pollGeneration++; _requestActive = false; _state.Authenticated = false; _state.Connection = ConnectionPhase.Offline; _state.Revision++; Publish(); FailPending(CanonicalError.Offline, "Session disconnected; pending commands cancelled."); } }
    /// <summary>
    /// Public way to queue a device operation. The callback may run synchronously inside this call,
    /// for example when the session is not authenticated, and it always runs while _sync is held.
    /// </summary>
    public void Execute(DeviceOperation operation, JsonValue arguments, QueuePriority priority, string coalesceKey, OperationCompletedHandler callback) {
      lock(_sync){ ThrowIfDisposed(); if(_adapter==null||!_auth.IsAuthenticated){if(callback!=null) callback(operation,Failure(CanonicalError.Offline,"Session is not authenticated."));return;}
        // Coalescing scans from the newest entry. When a queued item already has the same key, a
        // High request removes it and fails its callback with CommandRejected. Any other priority
        // discards the new request instead, and that request's callback is never invoked.
        if(!string.IsNullOrEmpty(coalesceKey)){for(int i=_queue.Count-1;i>=0;i--) if(string.Equals(_queue[i].CoalesceKey,coalesceKey,StringComparison.Ordinal)) { if(priority==QueuePriority.High){var old=_queue[i];_queue.RemoveAt(i);if(old.Callback!=null)old.Callback(old.Operation,Failure(CanonicalError.CommandRejected,"Superseded by a newer command."));} else return; }}
        // Null arguments become an empty object further down; any other non-object JSON value is
        // rejected with InvalidParameter.
        if(arguments!=null&&arguments.Kind!=JsonKind.Object){if(callback!=null)callback(operation,Failure(CanonicalError.InvalidParameter,"Arguments must be a JSON object."));return;}
        // The queue is re-sorted on each add. If a U4 token is close to expiry and nothing is
        // outstanding, the session re-authenticates first, and the new item waits in the queue
        // until the session is back online.
        _queue.Add(new QueuedOperation{Operation=operation,Arguments=arguments??JsonValue.Object(),Priority=priority,CoalesceKey=coalesceKey,Callback=callback,Sequence=++_sequence}); SortQueue(); if(ShouldRenewToken()&&!_requestActive){_auth.Clear();Authenticate();return;} ProcessNext(); }
    }
    /// <summary>
    /// Runs the initial or manual full refresh. A matrix, recorder or multiview capability picks
    /// that family's refresh. Otherwise the basic device reads run, and the work-mode read chains
    /// into PollQsys on success, so mode-dependent reads use the freshly read mode.
    /// </summary>
    public void RefreshCore(){ lock(_sync){
      if(_state.Capabilities.Supports("Matrix"))RefreshMatrix(QueuePriority.Normal,true);
      else if(_state.Capabilities.Supports("RecorderChannels"))RefreshRecorder(QueuePriority.Normal,true);
      else if(_state.Capabilities.Supports("Multiview"))RefreshMultiview(QueuePriority.Normal);
      else{ Execute(DeviceOperation.GetDeviceInfo,JsonValue.Object(),QueuePriority.Normal,"read:device",null); if(_adapter!=null&&_adapter.Family==AdapterFamily.N5N6) Execute(DeviceOperation.GetFirmware,JsonValue.Object(),QueuePriority.Normal,"read:firmware",null); Execute(DeviceOperation.GetHostname,JsonValue.Object(),QueuePriority.Normal,"read:hostname",null); Execute(DeviceOperation.GetWorkMode,JsonValue.Object(),QueuePriority.Normal,"read:mode",delegate(DeviceOperation op,AdapterResult result){ if(result.Success)PollQsys(QueuePriority.Low);}); }}}
    /// <summary>
    /// Does nothing without an adapter or authentication; otherwise runs the same reads as the
    /// polled refresh at Normal priority.
    /// </summary>
    public void RefreshQsys(){ lock(_sync){ if(_adapter==null||!_auth.IsAuthenticated) return; PollQsys(QueuePriority.Normal); }}
    /// <summary>
    /// Queues the reads for the device's current profile, and only one branch runs. The encode
    /// branch depends on _state.Mode being Encode and is filtered by QsysOperations.Supports for
    /// the adapter family. The decode branch covers both Decode and DecoderOnly.
    /// </summary>
    void PollQsys(QueuePriority priority){
      if(_state.Capabilities.Supports("Matrix"))RefreshMatrix(priority,true);
      else if(_state.Capabilities.Supports("RecorderChannels"))RefreshRecorder(priority,true);
      else if(_state.Capabilities.Supports("Multiview"))RefreshMultiview(priority);
      else if(_state.Capabilities.Supports("SingleWindowDock")){foreach(var op in new[]{DeviceOperation.GetDecoderStatus,DeviceOperation.GetPresets,DeviceOperation.GetOutputs,DeviceOperation.GetFourKOwner,DeviceOperation.GetDeviceRuntime})Execute(op,JsonValue.Object(),priority,"dock:"+op,null);return;}
      else if(_state.Mode==WorkMode.Encode&&_state.Capabilities.Supports("Encode")){ DeviceOperation[] encOps={DeviceOperation.GetEncodingMode,DeviceOperation.GetEncoderCapture,DeviceOperation.GetNdiHbConfig,DeviceOperation.GetNdiHxConfig,DeviceOperation.GetNdiHbEncoder,DeviceOperation.GetNdiHxEncoder,DeviceOperation.GetNdiHbStatus,DeviceOperation.GetNdiHxStatus,DeviceOperation.GetInputAudio,DeviceOperation.GetEncodingModes,DeviceOperation.GetVideoInputs,DeviceOperation.GetAudioInputs}; for(int i=0;i<encOps.Length;i++) if(QsysOperations.Supports(_adapter.Family,encOps[i])) Execute(encOps[i],JsonValue.Object(),priority,"qsys:"+(int)encOps[i],null); if(_state.Capabilities.Supports("StreamManagement")){Execute(DeviceOperation.GetNetEncoder,JsonValue.Object(),priority,"qsys:63",null);Execute(DeviceOperation.GetAudioEncoders,JsonValue.Object(),priority,"qsys:67",null);Execute(DeviceOperation.GetStreams,JsonValue.Object(),priority,"qsys:25",null);} }
      else if(_state.Mode==WorkMode.Decode||_state.Mode==WorkMode.DecoderOnly){ DeviceOperation[] decOps={DeviceOperation.GetPresets,DeviceOperation.GetOutputs,DeviceOperation.GetOutputResolutions,DeviceOperation.GetOutputAudio,DeviceOperation.GetOutputSummary}; for(int i=0;i<decOps.Length;i++) Execute(decOps[i],JsonValue.Object(),priority,"qsys:"+(int)decOps[i],null); if(_state.Capabilities.Supports("FourKOwner"))Execute(DeviceOperation.GetFourKOwner,JsonValue.Object(),priority,"qsys:23",null); }
      // Matrix, recorder and multiview devices stop here, and the dock branch already returned
      // after including its own runtime read. Every other path, including an unknown mode, ends
      // with the runtime read below.
      if(_state.Capabilities.Supports("Matrix")||_state.Capabilities.Supports("RecorderChannels")||_state.Capabilities.Supports("Multiview"))return;
      Execute(DeviceOperation.GetDeviceRuntime,JsonValue.Object(),priority,"qsys:79",null); }
    /// <summary>
    /// First probe of an unconfigured family. A successful reply whose JSON body has a numeric
    /// "code" selects U4Adapter; any other reply, including a failure, moves on to the N50N60
    /// probe.
    /// </summary>
    void ProbeU4() { int generation=_connectionGeneration; var request=new ApiRequest{Method="GET",Path="/api/v1/auth/get-auth-enabled"}; _requestActive=true; _transport.Send(request,delegate(TransportResponse response){ lock(_sync){ if(_disposed||!_connectRequested||generation!=_connectionGeneration)return; _requestActive=false; if(LooksLikeU4(response)){_adapter=new U4Adapter();Authenticate();} else ProbeN50N60(); }}); }
    /// <summary>
    /// Second probe. A successful body with result "ok" selects N50N60Adapter; anything else,
    /// including a failed or empty response, selects N5N6Adapter, so probing always ends by
    /// authenticating with some adapter.
    /// </summary>
    void ProbeN50N60() { int generation=_connectionGeneration; var request=new ApiRequest{Method="GET",Path="/api/systemctrl/users/auth_info_get"}; _requestActive=true; _transport.Send(request,delegate(TransportResponse response){ lock(_sync){ if(_disposed||!_connectRequested||generation!=_connectionGeneration)return; _requestActive=false; if(LooksLikeResultEnvelope(response))_adapter=new N50N60Adapter(); else _adapter=new N5N6Adapter(); Authenticate(); }}); }
    /// <summary>
    /// Credential login. Null username and password become empty strings, and a missing language
    /// becomes "en". A Build exception sets InvalidParameter and stops without a reconnect. On
    /// success, an N5N6 session that is waiting after a mode change checks mode readiness before
    /// going online. AuthFailed moves to the AuthFailed phase and fails every pending command
    /// without reconnecting; other errors move to Offline and schedule a reconnect.
    /// </summary>
    void AuthenticateWithCredentials() { if(_disposed||!_connectRequested)return; int generation=_connectionGeneration; _state.Connection=ConnectionPhase.Authenticating;_state.Adapter=_adapter.Family;_state.Revision++;Publish(); JsonValue arguments=JsonValue.Object().Set("username",JsonValue.From(_configuration.Username??string.Empty)).Set("password",JsonValue.From(_configuration.Password??string.Empty)).Set("language",JsonValue.From(string.IsNullOrEmpty(_configuration.Language)?"en":_configuration.Language)); ApiRequest request; try{request=_adapter.Build(DeviceOperation.Authenticate,arguments,_auth);}catch(Exception ex){SetError(CanonicalError.InvalidParameter,ex.Message);return;} _requestActive=true; _transport.Send(request,delegate(TransportResponse response){ lock(_sync){ if(_disposed||!_connectRequested||generation!=_connectionGeneration)return; _requestActive=false; var result=_adapter.Parse(DeviceOperation.Authenticate,response,_auth); _adapter.Apply(DeviceOperation.Authenticate,result,_state); if(result.Success){ _reconnectAttempt=0;_state.Authenticated=true;if(_awaitingModeReady&&_adapter.Family==AdapterFamily.N5N6){CheckModeReady();return;}EnterOnline();} else {StopRealtime();_state.Connection=result.Error==CanonicalError.AuthFailed?ConnectionPhase.AuthFailed:ConnectionPhase.Offline;_state.Authenticated=false;Publish();if(result.Error!=CanonicalError.AuthFailed){ScheduleReconnect();return;}FailPending(CanonicalError.AuthFailed,"Reauthentication failed; pending commands cancelled.");} }}); }
    /// <summary>
    /// Single dispatch point for the queue. It sends nothing while a request is outstanding, the
    /// queue is empty, or the session is not online and authenticated. A U4 token close to expiry
    /// triggers re-authentication first, and the queue resumes when the session is online again.
    /// </summary>
    void ProcessNext() { if(_requestActive||_queue.Count==0||_disposed||!_auth.IsAuthenticated||_state.Connection!=ConnectionPhase.Online)return; if(ShouldRenewToken()){_auth.Clear();Authenticate();return;}
    // The head item is removed before any preparation step, so each branch below either sends it,
    // reinserts it, or completes its callback.
    var item=_queue[0];_queue.RemoveAt(0);
    // Each Prepare step returns true when it has taken over the item. It runs checking reads first
    // and reinserts the item later with Prepared set, so the item passes these checks only once.
    if(!item.Prepared && _state.Capabilities.Supports("Matrix") && PrepareMatrix(item)) return;
    if(!item.Prepared && _state.Capabilities.Supports("RecorderChannels") && PrepareRecorder(item)) return;
    if(!item.Prepared && _state.Capabilities.Supports("Multiview") && PrepareMultiview(item)) return;
    if(!item.Prepared && item.Operation==DeviceOperation.SetFourKOwner&&_state.Capabilities.Supports("FourKOwner")){PrepareFourK(item);return;}
    // A preflight read refreshes related state before the command is built. Execute dispatches the
    // read at once. On success the command goes back to the head, and the ProcessNext that follows
    // the read's completion sends it; on failure the command's callback receives the read's
    // failure.
    DeviceOperation? preflight=PreflightFor(item.Operation); if(!item.Prepared&&preflight.HasValue){item.Prepared=true;Execute(preflight.Value,item.Arguments,QueuePriority.High,null,delegate(DeviceOperation dependencyOperation,AdapterResult dependencyResult){ if(!dependencyResult.Success){if(item.Callback!=null)item.Callback(item.Operation,dependencyResult);return;} _queue.Insert(0,item);});return;}
    // A NotSupportedException from Build becomes Unsupported and any other exception becomes
    // InvalidParameter. In both cases the callback fires and ProcessNext moves straight on to the
    // next item.
    ApiRequest request; try{request=_adapter.Build(item.Operation,item.Arguments,_auth);}catch(NotSupportedException){var result=Failure(CanonicalError.Unsupported,item.Operation+" is unsupported by "+_adapter.Family+".");if(item.Callback!=null)item.Callback(item.Operation,result);ProcessNext();return;}catch(Exception ex){var result=Failure(CanonicalError.InvalidParameter,ex.Message);if(item.Callback!=null)item.Callback(item.Operation,result);ProcessNext();return;}
    // The generation captured here lets a reply from before a disconnect be ignored. _inFlight
    // lets FailPending report this item if the session is torn down mid-request.
    _requestActive=true;int generation=_connectionGeneration;_inFlight=item;
    _transport.Send(request,delegate(TransportResponse response){ lock(_sync){ if(_disposed||!_connectRequested||generation!=_connectionGeneration)return;_inFlight=null;_requestActive=false; var result=_adapter.Parse(item.Operation,response,_auth);
  if(TryCompatibilityRead(item,response,result)) return;
      // The result is applied to state before any callback, so readback checks in VerifyExpected
      // can read _state values that the same response has just updated.
      _adapter.Apply(item.Operation,result,_state); QueueIdentitySupplement(item.Operation,result); Publish();
      // Network-level errors report to the callback and reconnect, and queued items stay in place
      // for after the reconnect. Auth errors allow one retry per item: the item is reinserted,
      // matrix and recorder checks are reset to run again, and the session re-authenticates. A
      // second auth failure moves to the AuthFailed phase and fails the whole queue.
      if(!result.Success&&(result.Error==CanonicalError.Offline||result.Error==CanonicalError.NetworkTimeout||result.Error==CanonicalError.TlsError)){ if(item.Callback!=null)item.Callback(item.Operation,result);_auth.Clear();_state.Authenticated=false;_state.Connection=ConnectionPhase.Reconnecting;Publish();ScheduleReconnect();return;} if(!result.Success&&(result.Error==CanonicalError.AuthFailed||result.Error==CanonicalError.TokenExpired)){if(item.Attempts<1){item.Attempts++;if(_state.Capabilities.Supports("RecorderChannels")||_state.Capabilities.Supports("Matrix"))item.Prepared=false;_queue.Insert(0,item);}else{ _auth.Clear();_state.Authenticated=false;_state.Connection=ConnectionPhase.AuthFailed;Publish();if(item.Callback!=null)item.Callback(item.Operation,result);FailPending(CanonicalError.AuthFailed,"Device rejected the renewed session; reconnect after checking authentication.");return;}_auth.Clear();_state.Authenticated=false;Authenticate();return;}
      // With a readback mapping and a callback, success is reported only after the readback
      // matches. Under DeferredReadback a non-matching successful read is retried every 500 ms,
      // for at most 90 attempts and within 45 seconds. A 4K owner change also needs a fresh
      // outputs read that passes FourKPhysicalSafe. A failed readback reports VerificationFailed
      // without retrying.
      var verify=VerificationFor(item.Operation); if(result.Success&&verify.HasValue){int verificationAttempts=0;long verificationDeadline=_clock.UnixSeconds+45;OperationCompletedHandler verificationCallback=null;if(item.Callback!=null)verificationCallback=delegate(DeviceOperation ignored,AdapterResult verification){if(verification.Success&&VerifyExpected(item,verification.Data)){if(item.Operation==DeviceOperation.SetFourKOwner){Execute(DeviceOperation.GetOutputs,JsonValue.Object(),QueuePriority.Normal,null,delegate(DeviceOperation ignoredOutput,AdapterResult physical){if(physical.Success&&FourKPhysicalSafe(item.Arguments))item.Callback(item.Operation,result);else item.Callback(item.Operation,Failure(CanonicalError.VerificationFailed,"4K owner changed but physical output limits could not be confirmed."));});return;}item.Callback(item.Operation,result);return;}if(verification.Success && _state.Capabilities.Supports("DeferredReadback") && _clock.UnixSeconds<verificationDeadline && verificationAttempts++ <90){RetryVerification(item,verify.Value,verificationCallback);return;}item.Callback(item.Operation,Failure(CanonicalError.VerificationFailed,"Command readback did not match the requested state."));};
 // The readback reuses the command's arguments so the verifier can address the same object; it is
 // queued even when the command has no callback, and then only refreshes state.
 var verificationOperation=new QueuedOperation{Operation=verify.Value,Arguments=item.Arguments,Priority=QueuePriority.Normal,CoalesceKey="verify:"+item.Operation,Callback=verificationCallback,Sequence=++_sequence};
 // Family devices read back immediately from the head; others queue the readback at Normal
 // priority. Next, a successful restart-causing command drops auth and reconnects; an N5N6
 // SetWorkMode also arms the mode-ready wait, and dock devices wait at least 10 s before
 // reconnecting.
 if(_state.Capabilities.Supports("Matrix")||_state.Capabilities.Supports("Multiview")||_state.Capabilities.Supports("SingleWindowDock")||_state.Capabilities.Supports("RecorderChannels"))_queue.Insert(0,verificationOperation);
 else{_queue.Add(verificationOperation);SortQueue();}} else if(item.Callback!=null)item.Callback(item.Operation,result);if(result.Success&& CausesRestart(item.Operation)){if(item.Operation==DeviceOperation.SetWorkMode&&_adapter.Family==AdapterFamily.N5N6){_awaitingModeReady=true;_modeReadyAttempt=0;}_auth.Clear();_state.Connection=ConnectionPhase.Reconnecting;_state.Authenticated=false;Publish();ScheduleReconnect(_state.Capabilities.Supports("SingleWindowDock")?10000:0);return;} ProcessNext(); } }); }
    /// <summary>
    /// Backoff steps through 1, 2, 5 and 10 seconds by attempt count and then stays at 10. For
    /// example, attempt 0 waits 1000 ms and attempt 6 waits 10000 ms; a minimumDelay of 10000 on
    /// attempt 0 gives 10000. The timer calls Connect only if the session is still wanted under the
    /// same generation.
    /// </summary>
    void ScheduleReconnect(int minimumDelay=0) { if(_disposed||!_connectRequested)return; StopRealtime(); int generation=_connectionGeneration;int[] delays={1000,2000,5000,10000};int index=_reconnectAttempt<delays.Length?_reconnectAttempt:delays.Length-1;int delay=Math.Max(minimumDelay,delays[index]);_reconnectAttempt++;_state.Connection=ConnectionPhase.Reconnecting;_clock.Schedule(delay,delegate{lock(_sync){if(!_disposed&&_connectRequested&&generation==_connectionGeneration)Connect();}}); }
    /// <summary>
    /// If the adapter cannot build a mode-ready request, the wait is dropped and the session is
    /// marked Online and refreshed directly, instead of passing through EnterOnline.
    /// </summary>
    void CheckModeReady() { if(_disposed||!_connectRequested)return; int generation=_connectionGeneration; ApiRequest request; try{request=_adapter.Build(DeviceOperation.GetModeReady,JsonValue.Object(),_auth);}catch{_awaitingModeReady=false;_state.Connection=ConnectionPhase.Online;Publish();RefreshCore();return;} _state.Connection=ConnectionPhase.Reconnecting;Publish();_requestActive=true;
 // Polls once a second until the reply's status equals "ready", ignoring case, then applies it and
 // goes online. After 90 non-ready replies, roughly 90 seconds plus request time, the session goes
 // Offline with VerificationFailed and no reconnect is scheduled.
 _transport.Send(request,delegate(TransportResponse response){lock(_sync){if(_disposed||!_connectRequested||generation!=_connectionGeneration)return;_requestActive=false;var result=_adapter.Parse(DeviceOperation.GetModeReady,response,_auth);string status=result.Success?result.Data.Get("status").AsString(string.Empty):string.Empty;if(result.Success && string.Equals(status,"ready",StringComparison.OrdinalIgnoreCase)){_awaitingModeReady=false;_modeReadyAttempt=0;_adapter.Apply(DeviceOperation.GetModeReady,result,_state);EnterOnline();return;}_modeReadyAttempt++;if(_modeReadyAttempt>=90){_awaitingModeReady=false;_state.Connection=ConnectionPhase.Offline;SetError(CanonicalError.VerificationFailed,"Mode service did not become ready within 90 seconds.");return;}_clock.Schedule(1000,delegate{lock(_sync){if(!_disposed&&_connectRequested&&generation==_connectionGeneration)CheckModeReady();}});}}); }
    /// <summary>
    /// Clamps the requested seconds: 0 becomes 5, 1 becomes 2, anything above 60 becomes 60, and
    /// values from 2 to 60 stay. For example, 90 gives a 60000 ms interval. The running timer is
    /// replaced only while polling is enabled and the session is online.
    /// </summary>
    public void SetPollingInterval(ushort seconds) { lock(_sync){ int clamped=seconds==0?5:seconds<2?2:seconds>60?60:seconds;_pollIntervalMilliseconds=clamped*1000;if(_pollingEnabled&&_state.Connection==ConnectionPhase.Online)RestartPolling(); } }
    /// <summary>
    /// Realtime is started before the first refresh, and polling is restarted last, so the first
    /// poll comes one full interval after the initial reads.
    /// </summary>
    void EnterOnline() { _state.Connection=ConnectionPhase.Online; StartRealtime(); Publish(); RefreshCore(); RestartPolling(); }
    /// <summary>
    /// Bumping the generation orphans any previously scheduled poll timer, and resetting the tick
    /// restarts the slow-read cadence.
    /// </summary>
    void RestartPolling(){ _pollGeneration++;_pollTick=0; if(!_pollingEnabled||_disposed)return; SchedulePoll(_pollGeneration,_pollIntervalMilliseconds); }
    /// <summary>
    /// Each poll timer reschedules itself. _pollTick rises only on rounds where the session is
    /// online and authenticated, and the tick decides which slower reads join the round.
    /// </summary>
    void SchedulePoll(int generation,int delay){ _clock.Schedule(delay,delegate{lock(_sync){ if(_disposed||!_pollingEnabled||generation!=_pollGeneration)return; if(_state.Connection==ConnectionPhase.Online&&_auth.IsAuthenticated){ _pollTick++;
        // Matrix devices get the extended reads every sixth round; with the default 5 s interval,
        // that is every 30 seconds.
        if(_state.Capabilities.Supports("Matrix")){RefreshMatrix(QueuePriority.Low,_pollTick%6==0);SchedulePoll(generation,_pollIntervalMilliseconds);return;}
        if(_state.Capabilities.Supports("RecorderChannels")){RefreshRecorder(QueuePriority.Low,_pollTick%6==0);SchedulePoll(generation,_pollIntervalMilliseconds);return;}
        // Canvas reads run every round, and the full multiview refresh every third round.
        if(_state.Capabilities.Supports("Multiview")){PollCanvases(QueuePriority.Low);if(_pollTick%3==0)RefreshMultiview(QueuePriority.Low);SchedulePoll(generation,_pollIntervalMilliseconds);return;}
        // Dock devices read status, outputs and runtime every round, presets and the 4K owner
        // every third round, and device info and hostname every tenth round.
        if(_state.Capabilities.Supports("SingleWindowDock")){ foreach(var op in new[]{DeviceOperation.GetDecoderStatus,DeviceOperation.GetOutputs,DeviceOperation.GetDeviceRuntime})Execute(op,JsonValue.Object(),QueuePriority.Low,"dock:"+op,null); if(_pollTick%3==0)foreach(var op in new[]{DeviceOperation.GetPresets,DeviceOperation.GetFourKOwner})Execute(op,JsonValue.Object(),QueuePriority.Low,"dock:"+op,null); if(_pollTick%10==0)foreach(var op in new[]{DeviceOperation.GetDeviceInfo,DeviceOperation.GetHostname})Execute(op,JsonValue.Object(),QueuePriority.Low,"dock:"+op,null); SchedulePoll(generation,_pollIntervalMilliseconds);return;}
        // The generic path reads work mode and one status read each round, the profile reads every
        // third round, and device and system info every twelfth round. With 5 s polling these are
        // every 15 and 60 seconds. While not online, the timer keeps running at 10 s without
        // queuing reads.
        Execute(DeviceOperation.GetWorkMode,JsonValue.Object(),QueuePriority.Low,"poll:mode",null); if(_state.Mode==WorkMode.Encode)Execute(DeviceOperation.GetEncoderStatus,JsonValue.Object(),QueuePriority.Low,"poll:encoder",null); else Execute(DeviceOperation.GetDecoderStatus,JsonValue.Object(),QueuePriority.Low,"poll:decoder",null); if(_pollTick%3==0){PollQsys(QueuePriority.Low);if(_state.Capabilities.Supports("Preset"))Execute(DeviceOperation.GetPresets,JsonValue.Object(),QueuePriority.Low,"poll:presets",null); if(_state.Capabilities.Supports("Output"))Execute(DeviceOperation.GetOutputs,JsonValue.Object(),QueuePriority.Low,"poll:outputs",null); if(_state.Capabilities.Supports("Tally"))Execute(DeviceOperation.GetTally,JsonValue.Object(),QueuePriority.Low,"poll:tally",null); if(_state.Capabilities.Supports("Recording"))Execute(DeviceOperation.GetRecordState,JsonValue.Object(),QueuePriority.Low,"poll:record",null);} if(_pollTick%12==0){Execute(DeviceOperation.GetDeviceInfo,JsonValue.Object(),QueuePriority.Low,"poll:device",null);if(_adapter.Family==AdapterFamily.N5N6)Execute(DeviceOperation.GetFirmware,JsonValue.Object(),QueuePriority.Low,"poll:firmware",null);if(_state.Capabilities.Supports("NetworkRead"))Execute(DeviceOperation.GetNetwork,JsonValue.Object(),QueuePriority.Low,"poll:network",null);Execute(DeviceOperation.GetSystemState,JsonValue.Object(),QueuePriority.Low,"poll:system",null);} } SchedulePoll(generation,_state.Connection==ConnectionPhase.Online?_pollIntervalMilliseconds:10000); }}); }
    /// <summary>
    /// Only U4 sessions with a known expiry renew. For example, with the clock at 1000 and expiry
    /// at 1050, 1050 &lt;= 1060 holds and the token is renewed early.
    /// </summary>
    bool ShouldRenewToken() { return _adapter!=null&&_adapter.Family==AdapterFamily.U4&&_auth.ExpiresAtUnixSeconds>0&&_auth.ExpiresAtUnixSeconds<=_clock.UnixSeconds+60; }
    /// <summary>
    /// Null means the command completes from its own response without a readback. Family
    /// capabilities take precedence over the two operation tables.
    /// </summary>
    DeviceOperation? VerificationFor(DeviceOperation operation) {
      // Once a family capability matches, its result is returned even when it is null, so the
      // operation tables below never apply to matrix, recorder or multiview devices.
      if(_state.Capabilities.Supports("Matrix"))return MatrixVerification(operation);
      if(_state.Capabilities.Supports("RecorderChannels"))return RecorderVerification(operation);
      // On multiview devices, window edits are verified from the canvas, and preview list edits
      // from the preset list.
      if(_state.Capabilities.Supports("Multiview"))return operation==DeviceOperation.SelectSource||operation==DeviceOperation.SelectPreview||operation==DeviceOperation.SelectLayout||operation==DeviceOperation.ClearWindow?(DeviceOperation?)DeviceOperation.GetCanvas:operation==DeviceOperation.AddPreview||operation==DeviceOperation.RemovePreview?(DeviceOperation?)DeviceOperation.GetPresets:null;
      switch(operation){
        case DeviceOperation.SetEncodingMode: return DeviceOperation.GetEncodingMode;
        case DeviceOperation.SetNdiHbConfig: return DeviceOperation.GetNdiHbConfig;
        case DeviceOperation.SetNdiHxConfig: return DeviceOperation.GetNdiHxConfig;
        case DeviceOperation.SetNdiHbEncoder: return DeviceOperation.GetNdiHbEncoder;
        case DeviceOperation.SetNdiHxEncoder: return DeviceOperation.GetNdiHxEncoder;
        case DeviceOperation.SetNetEncoder: return DeviceOperation.GetNetEncoder;
        case DeviceOperation.SetInputAudio: return DeviceOperation.GetInputAudio;
        case DeviceOperation.SetAudioEncoder: return DeviceOperation.GetAudioEncoders;
        case DeviceOperation.SetVideoInput: return DeviceOperation.GetEncoderCapture;
        case DeviceOperation.SetHostname: return DeviceOperation.GetHostname;
        case DeviceOperation.SetOutputResolution: return DeviceOperation.GetOutputSummary;
        case DeviceOperation.SetOutputAudio: return DeviceOperation.GetOutputAudio;
        case DeviceOperation.SetOutputGain: return DeviceOperation.GetDecoderStatus; }
      switch(operation){
        case DeviceOperation.SetWorkMode: return DeviceOperation.GetWorkMode;
        // Source selection and preset recall are both confirmed from the decoder status read.
        case DeviceOperation.SelectSource:case DeviceOperation.RecallPreset: return DeviceOperation.GetDecoderStatus;
        case DeviceOperation.SavePreset:case DeviceOperation.DeletePreset: return DeviceOperation.GetPresets;
        case DeviceOperation.SetOutput: return DeviceOperation.GetOutputs;
        case DeviceOperation.SetFourKOwner: return DeviceOperation.GetFourKOwner;
        case DeviceOperation.SetNetwork: return DeviceOperation.GetNetwork;
        case DeviceOperation.SetTally: return DeviceOperation.GetTally;
        case DeviceOperation.SetRecordConfig:case DeviceOperation.StartRecord:case DeviceOperation.StopRecord: return DeviceOperation.GetRecordState;
        case DeviceOperation.SetMaintenance: return DeviceOperation.GetMaintenance;
        case DeviceOperation.EnableStream: return DeviceOperation.GetStreams;
        default: return null; } }
    /// <summary>
    /// Matrix and recorder devices return no preflight because their Prepare steps already perform
    /// the checking reads.
    /// </summary>
    DeviceOperation? PreflightFor(DeviceOperation operation) {
      if(_state.Capabilities.Supports("Matrix")||_state.Capabilities.Supports("RecorderChannels"))return null;
      // For SetOutput the dock capability is tested before the adapter family, so a dock device
      // reads outputs regardless of its family.
      if(operation==DeviceOperation.SetOutput&&_state.Capabilities.Supports("SingleWindowDock"))return DeviceOperation.GetOutputs;
      if(operation==DeviceOperation.SetOutput&&_adapter.Family==AdapterFamily.N50N60)return DeviceOperation.GetOutputAudio;
      if(operation==DeviceOperation.SetOutput&&_adapter.Family==AdapterFamily.N5N6)return DeviceOperation.GetOutputs;
      // Each remaining setter first reads the matching getter, so state holds current values
      // before the set request is built.
      switch(operation){case DeviceOperation.RecallPreset:return DeviceOperation.GetPresets;case DeviceOperation.SetNdiHbConfig:return DeviceOperation.GetNdiHbConfig;case DeviceOperation.SetNdiHxConfig:return DeviceOperation.GetNdiHxConfig;case DeviceOperation.SetNdiHbEncoder:return DeviceOperation.GetNdiHbEncoder;case DeviceOperation.SetNdiHxEncoder:return DeviceOperation.GetNdiHxEncoder;case DeviceOperation.SetNetEncoder:return DeviceOperation.GetNetEncoder;case DeviceOperation.SetInputAudio:return DeviceOperation.GetInputAudio;case DeviceOperation.SetAudioEncoder:return DeviceOperation.GetAudioEncoders;case DeviceOperation.SetOutputResolution:return DeviceOperation.GetOutputSummary;case DeviceOperation.SetOutputAudio:return DeviceOperation.GetOutputAudio;default:return null;} }
    /// <summary>
    /// These commands make the device restart or re-address itself. After a successful one,
    /// ProcessNext drops authentication and reconnects instead of sending the next item.
    /// </summary>
    static bool CausesRestart(DeviceOperation operation) { return operation==DeviceOperation.SetWorkMode||operation==DeviceOperation.SetFourKOwner||operation==DeviceOperation.SetNetwork||operation==DeviceOperation.Reboot||operation==DeviceOperation.FactoryReset; }
    /// <summary>
    /// Compares a readback with the command that caused it. Many checks read _state rather than the
    /// readback itself; this works because Apply runs on the verification result before its
    /// callback calls this method.
    /// </summary>
    bool VerifyExpected(QueuedOperation source, JsonValue readback) {
      if(_state.Capabilities.Supports("Matrix"))return CubeX1Adapter.Verify(source.Operation,source.Arguments,readback);
      if(_state.Capabilities.Supports("RecorderChannels"))return CubeR1Adapter.Verify(source.Operation,source.Arguments,readback);
      if(_state.Capabilities.Supports("Multiview"))return D350Adapter.Verify(source.Operation,source.Arguments,readback);
      // This depends on enum order: every operation declared at or after GetEncodingMode is
      // verified by QsysOperations, so a new enum member placed there is routed there too.
      if(source.Operation>=DeviceOperation.GetEncodingMode)return QsysOperations.Verify(source.Operation,source.Arguments,readback,_state);
      // The expected mode is matched by substring. For example, "encoder" expects Encode, and
      // "decode" accepts Decode or DecoderOnly; a value containing neither "enc" nor "dec" fails.
      if(source.Operation==DeviceOperation.SetWorkMode){ string expected=source.Arguments.Get("mode").AsString(string.Empty); if(expected.IndexOf("enc",StringComparison.OrdinalIgnoreCase)>=0)return _state.Mode==WorkMode.Encode; if(expected.IndexOf("dec",StringComparison.OrdinalIgnoreCase)>=0)return _state.Mode==WorkMode.Decode||_state.Mode==WorkMode.DecoderOnly; return false; }
      // A recalled preset that is known in state is judged by its Current flag. Otherwise the
      // readback's preset_id must equal a non-negative requested id.
      if(source.Operation==DeviceOperation.RecallPreset){int id=source.Arguments.Get("id").AsInt(-1);for(int i=0;i<_state.Presets.Count;i++)if(_state.Presets[i].Id==id)return _state.Presets[i].Current;return readback.Get("preset_id").AsInt(-1)==id && id>=0;}
      // "pgm" and "pvw" take precedence over "program" and "preview", and an absent value is not
      // checked. A value counts as on when it is a nonzero number or true, so pgm = 1 expects
      // Tally.Program to be true.
      if(source.Operation==DeviceOperation.SetTally){JsonValue program=source.Arguments.Get("pgm").Kind==JsonKind.Null?source.Arguments.Get("program"):source.Arguments.Get("pgm");JsonValue preview=source.Arguments.Get("pvw").Kind==JsonKind.Null?source.Arguments.Get("preview"):source.Arguments.Get("pvw");return (program.Kind==JsonKind.Null||_state.Tally.Program==(program.AsInt(0)!=0||program.AsBoolean(false)))&&(preview.Kind==JsonKind.Null||_state.Tally.Preview==(preview.AsInt(0)!=0||preview.AsBoolean(false)));}
      // The target comes from "interface", falling back to "output_id", and is compared with
      // FourKOutputId ignoring case; an empty target fails.
      if(source.Operation==DeviceOperation.SetFourKOwner){string target=source.Arguments.Get("interface").AsString(source.Arguments.Get("output_id").AsString(string.Empty));return !string.IsNullOrEmpty(target)&&string.Equals(target,_state.FourKOutputId,StringComparison.OrdinalIgnoreCase);}
      // The source id is taken from stream_id, then source_id, then id, and compared with an exact
      // ordinal match.
      if(source.Operation==DeviceOperation.SelectSource){string id=source.Arguments.Get("stream_id").AsString(source.Arguments.Get("source_id").AsString(source.Arguments.Get("id").AsString(null)));return !string.IsNullOrEmpty(id)&&id==_state.Decoder.SourceId;}
      if(source.Operation==DeviceOperation.StartRecord)return _state.Record.Recording;
      if(source.Operation==DeviceOperation.StopRecord)return !_state.Record.Recording;
      // The requested stream is matched by building an {id, enable} pair from stream_id and
      // stream_enable and looking for it in the readback.
      if(source.Operation==DeviceOperation.EnableStream){var expected=JsonValue.Object().Set("id",source.Arguments.Get("stream_id")).Set("enable",source.Arguments.Get("stream_enable"));return QsysOperations.Contains(readback,expected);}
      // Checks the tab labelled "SDI" on model "N5" and "HDMI" otherwise, skipping tabs marked
      // unsupported or hidden. The sample rate is scaled down by 1000, so 48000 is compared as 48.
      // The first matching tab decides, and a command with none of the listed keys fails.
      if(source.Operation==DeviceOperation.SetOutput&&_adapter.Family==AdapterFamily.N5N6){string label=_state.Device.Model=="N5"?"SDI":"HDMI";var expected=JsonValue.Object();foreach(var key in new[]{"enable","channels","volume","mute","samplerate"})if(source.Arguments.Get(key).Kind!=JsonKind.Null)expected.Set(key,source.Arguments.Get(key));if(expected.ObjectValue.Count==0)return false;if(expected.Get("samplerate").Kind!=JsonKind.Null)expected.Set("samplerate",JsonValue.From(expected.Get("samplerate").AsInt(0)/1000.0));foreach(var tab in readback.ArrayValue)if(tab.Get("label").AsString(tab.Get("mode").AsString(tab.Get("type").AsString("")))==label&&tab.Get("support").AsBoolean(true)&&tab.Get("visible").AsBoolean(true))return QsysOperations.Contains(tab,expected);return false;}
      // The expected object always has an id, so Count > 1 requires at least one setting to
      // compare. A resolution of "auto" in any letter case is compared as lowercase "auto".
      if(source.Operation==DeviceOperation.SetOutput&&_state.Capabilities.Supports("SingleWindowDock")){var expected=JsonValue.Object().Set("id",JsonValue.From(source.Arguments.Get("id").AsString(source.Arguments.Get("interface").AsString(null))));foreach(var key in new[]{"resolution","audio_enable","color_sampling"})if(source.Arguments.Get(key).Kind!=JsonKind.Null)expected.Set(key,source.Arguments.Get(key));if(expected.Get("resolution").AsString("").Equals("auto",StringComparison.OrdinalIgnoreCase))expected.Set("resolution",JsonValue.From("auto"));return expected.ObjectValue.Count>1 && QsysOperations.Contains(readback,expected);}
      // A delete is confirmed by the preset id no longer being present in state; a negative or
      // missing id fails.
      if(source.Operation==DeviceOperation.DeletePreset){int id=source.Arguments.Get("id").AsInt(-1);if(id<0)return false;for(int i=0;i<_state.Presets.Count;i++)if(_state.Presets[i].Id==id)return false;return true;}
      // A preset list wrapped in "position" is compared as the list itself.
      if(source.Operation==DeviceOperation.SavePreset&&readback.Get("position").Kind==JsonKind.Array)return ContainsExpected(readback.Get("position"),source.Arguments);
      // Default check: every field in the command's arguments must be contained in the readback,
      // as judged by QsysOperations.Contains.
      return ContainsExpected(readback,source.Arguments); }
    /// <summary>
    /// A null on either side fails the comparison instead of reaching QsysOperations.Contains.
    /// </summary>
    static bool ContainsExpected(JsonValue actual, JsonValue expected) {
      if(actual==null||expected==null)return false;
      return QsysOperations.Contains(actual,expected);
    }
    /// <summary>
    /// Any unsuccessful, empty or unparseable response counts as "not U4", so a JSON parse
    /// exception never escapes the probe.
    /// </summary>
    static bool LooksLikeU4(TransportResponse response) { if(response==null||!response.Success||string.IsNullOrEmpty(response.Body))return false; try{return JsonValue.Parse(response.Body).Get("code").Kind==JsonKind.Number;}catch{return false;} }
    static bool LooksLikeResultEnvelope(TransportResponse response){ if(response==null||!response.Success||string.IsNullOrEmpty(response.Body))return false; try{return string.Equals(JsonValue.Parse(response.Body).Get("result").AsString(null),"ok",StringComparison.OrdinalIgnoreCase);}catch{return false;} }
    /// <summary>
    /// Orders by numeric priority value, then by sequence number, which keeps equal-priority items
    /// first in, first out even though List.Sort is not stable. An item inserted at index 0 keeps
    /// its place only until the next sort, which moves it back by priority and sequence.
    /// </summary>
    void SortQueue() { _queue.Sort(delegate(QueuedOperation x,QueuedOperation y){ int value=((int)x.Priority).CompareTo((int)y.Priority);return value==0?x.Sequence.CompareTo(y.Sequence):value;}); }
    void SetError(CanonicalError error,string message) { _state.Error=error;_state.ErrorMessage=message??string.Empty;_state.Revision++;Publish(); }
    /// <summary>
    /// The queue is copied and cleared before any callback runs, so callbacks that enqueue new work
    /// are not failed in this pass. The in-flight item is reported first.
    /// </summary>
    void FailPending(CanonicalError error,string message) { QueuedOperation inFlight=_inFlight;_inFlight=null;var pending=_queue.ToArray();_queue.Clear();var failure=Failure(error,message);if(inFlight!=null&&inFlight.Callback!=null)inFlight.Callback(inFlight.Operation,failure);for(int i=0;i<pending.Length;i++)if(pending[i].Callback!=null)pending[i].Callback(pending[i].Operation,failure); }
    void Publish() { var handler=StateChanged;if(handler!=null)handler(_state); }
    /// <summary>
    /// Data is a JSON null value rather than a C# null, so callers can call Get on a failed
    /// result's data.
    /// </summary>
    static AdapterResult Failure(CanonicalError error,string message){return new AdapterResult{Success=false,Error=error,Message=message??string.Empty,Data=JsonValue.Null()};}
    void ThrowIfDisposed() { if(_disposed)throw new ObjectDisposedException("DeviceSession"); }
    /// <summary>
    /// Calling it again does nothing. Connection intent and generations are cleared before the
    /// transport is aborted and disposed, so late replies are ignored, and pending callbacks then
    /// receive Offline.
    /// </summary>
    public void Dispose() { lock(_sync){if(_disposed)return;_disposed=true;StopRealtime();_connectRequested=false;_connectionGeneration++;_pollingEnabled=false;_pollGeneration++;_auth.Clear();_transport.Abort();_transport.Dispose();FailPending(CanonicalError.Offline,"Session disposed; pending commands cancelled.");} }
    /// <summary>
    /// Ids outside 1 to 65535 are silently ignored, and duplicates collapse in the set; the set
    /// only grows here.
    /// </summary>
    public void WatchMatrixPanel(int id){lock(_sync){if(id>0&&id<=65535)_matrixSubscriptions.Add(id);}}
    /// <summary>
    /// Each watched panel gets its own coalesce key, so one panel's pending read never replaces
    /// another's. The extended reads run only when requested.
    /// </summary>
    void RefreshMatrix(QueuePriority priority,bool extended){ foreach(int id in _matrixSubscriptions)Execute(DeviceOperation.GetMatrixPanel,JsonValue.Object().Set("panel_id",JsonValue.From(id)),priority,"matrix:panel:"+id,null); foreach(var op in new[]{DeviceOperation.GetSystemState,DeviceOperation.GetSources,DeviceOperation.GetPreparePull})Execute(op,JsonValue.Object(),priority,"matrix:"+op,null); if(extended)foreach(var op in new[]{DeviceOperation.GetMatrixPanels,DeviceOperation.GetDeviceInfo,DeviceOperation.GetHostname,DeviceOperation.GetRedundancy})Execute(op,JsonValue.Object(),priority,"matrix:"+op,null); }
    static DeviceOperation? MatrixVerification(DeviceOperation op){ if(op==DeviceOperation.SetPreparePull)return DeviceOperation.GetPreparePull; if(op==DeviceOperation.MatrixRoute||op==DeviceOperation.MatrixLock||op==DeviceOperation.MatrixPresetAdd||op==DeviceOperation.MatrixPresetSaveAs||op==DeviceOperation.MatrixPresetRecall||op==DeviceOperation.MatrixPresetDelete)return DeviceOperation.GetMatrixPanel; return null; }
    /// <summary>
    /// Checks a matrix command against a fresh read of its panel before sending it. An unreadable
    /// panel_id fails the command at once. Otherwise a High panel read, which has no coalesce key,
    /// is inserted at the head, and the command returns to the queue only if every check passes.
    /// </summary>
    bool PrepareMatrix(QueuedOperation item){
      // Only MatrixRoute through MatrixPresetDelete get the panel check.
      if(item.Operation<DeviceOperation.MatrixRoute||item.Operation>DeviceOperation.MatrixPresetDelete)return false;
      int panel; try{panel=CubeX1Adapter.Id(item.Arguments,"panel_id");}catch(Exception ex){if(item.Callback!=null)item.Callback(item.Operation,Failure(CanonicalError.InvalidParameter,ex.Message));ProcessNext();return true;} item.Prepared=true;
      _queue.Insert(0,new QueuedOperation{Operation=DeviceOperation.GetMatrixPanel,Arguments=JsonValue.Object().Set("panel_id",JsonValue.From(panel)),Priority=QueuePriority.High,Sequence=++_sequence,Callback=delegate(DeviceOperation op,AdapterResult read){
        if(!read.Success){if(item.Callback!=null)item.Callback(item.Operation,read);return;}
        var panels=read.Data; string reject=null;
        // Later checks assign reject without testing it first, so when several checks fail, the
        // message of the last one is reported.
        if(panels.Get("id").AsInt(0)!=panel)reject="Returned panel does not match request.";
        // Routing and locking need the output row in the panel. Routing also refuses a locked
        // output, an output with a rotation list (r_id), and an input id absent from the panel.
        if(item.Operation==DeviceOperation.MatrixRoute||item.Operation==DeviceOperation.MatrixLock){var row=CubeX1Adapter.Row(panels.Get("panel_outputs"),item.Arguments.Get("output_id").AsInt(0));if(row.Kind==JsonKind.Null)reject="Output ID is not in this panel.";if(item.Operation==DeviceOperation.MatrixRoute){if(row.Get("lock").AsBoolean(false))reject="Output is locked.";if(row.Get("r_id").Kind!=JsonKind.Null)reject="Stop the output rotation list before routing.";if(item.Arguments.Get("input_id").Kind!=JsonKind.Null&&CubeX1Adapter.Row(panels.Get("panel_inputs"),item.Arguments.Get("input_id").AsInt(0)).Kind==JsonKind.Null)reject="Input ID is not in this panel.";}}
        else if(item.Operation!=DeviceOperation.MatrixPresetAdd && CubeX1Adapter.Row(panels.Get("panel_templates"),item.Arguments.Get("preset_id").AsInt(0)).Kind==JsonKind.Null)reject="Preset ID is not in this panel.";
        // Add and Save As refuse a name already used by any preset in the panel, compared exactly.
        if(item.Operation==DeviceOperation.MatrixPresetAdd||item.Operation==DeviceOperation.MatrixPresetSaveAs)foreach(var preset in panels.Get("panel_templates").ArrayValue)if(preset.Get("name").AsString("")==item.Arguments.Get("name").AsString(null))reject="Preset name already exists.";
        // Save and Save As also require the referenced preset row to have its "start" flag set;
        // otherwise the command fails with InvalidParameter.
        if(reject!=null){if(item.Callback!=null)item.Callback(item.Operation,Failure(CanonicalError.InvalidParameter,reject));}
        else{ if((item.Operation==DeviceOperation.MatrixPresetSave||item.Operation==DeviceOperation.MatrixPresetSaveAs)&&!CubeX1Adapter.Row(panels.Get("panel_templates"),item.Arguments.Get("preset_id").AsInt(0)).Get("start").AsBoolean(false)){if(item.Callback!=null)item.Callback(item.Operation,Failure(CanonicalError.InvalidParameter,"Save and Save As require the active preset ID."));return;} _queue.Insert(0,item);}
      }});
      // Sends the panel read just inserted at the head.
      ProcessNext();return true;
    }
    /// <summary>
    /// Canvases are read only after a successful outputs read, because PollCanvases issues one
    /// canvas read for each output present in state.
    /// </summary>
    void RefreshMultiview(QueuePriority priority){ foreach(var op in new[]{DeviceOperation.GetDeviceInfo,DeviceOperation.GetSources,DeviceOperation.GetPresets,DeviceOperation.GetLayouts})Execute(op,JsonValue.Object(),priority,"multiview:"+op,null); Execute(DeviceOperation.GetOutputs,JsonValue.Object(),priority,"multiview:outputs",delegate(DeviceOperation op,AdapterResult r){if(r.Success)PollCanvases(priority);}); }
    void PollCanvases(QueuePriority priority){ foreach(var output in _state.Outputs)Execute(DeviceOperation.GetCanvas,JsonValue.Object().Set("output_id",JsonValue.From(output.Id)),priority,"canvas:"+output.Id,null); }
    /// <summary>
    /// Source and preview selection first read the target canvas, and the command is reinserted
    /// when that read succeeds. Previews also check that the preset entry behind preview_id still
    /// has a stream_id and that any stream_id given matches it; the check writes that stream_id
    /// into the command's arguments.
    /// </summary>
    bool PrepareMultiview(QueuedOperation item){
      if(item.Operation!=DeviceOperation.SelectSource&&item.Operation!=DeviceOperation.SelectPreview)return false; item.Prepared=true;
      OperationCompletedHandler readCanvas=delegate(DeviceOperation op,AdapterResult r){if(!r.Success){if(item.Callback!=null)item.Callback(item.Operation,r);}else _queue.Insert(0,item);};
      if(item.Operation==DeviceOperation.SelectPreview){Execute(DeviceOperation.GetPresets,JsonValue.Object(),QueuePriority.High,null,delegate(DeviceOperation op,AdapterResult r){if(!r.Success){if(item.Callback!=null)item.Callback(item.Operation,r);return;}string expected=D350Adapter.Find(r.Data.Get("position"),"id",item.Arguments.Get("preview_id").AsString("")).Get("stream_id").AsString("");string id=item.Arguments.Get("stream_id").AsString(expected);if(expected.Length==0||id!=expected){if(item.Callback!=null)item.Callback(item.Operation,Failure(CanonicalError.InvalidParameter,"Preview entry changed or is empty; refresh and select again."));return;}item.Arguments.Set("stream_id",JsonValue.From(expected));Execute(DeviceOperation.GetCanvas,item.Arguments,QueuePriority.High,null,readCanvas);});}
      else Execute(DeviceOperation.GetCanvas,item.Arguments,QueuePriority.High,null,readCanvas);
      return true;
    }
    /// <summary>
    /// Normalizes the interface to uppercase and accepts only HDMI or DP. If the freshly read owner
    /// already equals the target, the callback gets the successful owner read and no change is
    /// sent; otherwise the other output is checked first.
    /// </summary>
    void PrepareFourK(QueuedOperation item){string target=item.Arguments.Get("interface").AsString(string.Empty).ToUpperInvariant();if(target!="HDMI"&&target!="DP"){if(item.Callback!=null)item.Callback(item.Operation,Failure(CanonicalError.InvalidParameter,"4K interface must be HDMI or DP."));ProcessNext();return;}item.Arguments.Set("interface",JsonValue.From(target));Execute(DeviceOperation.GetFourKOwner,JsonValue.Object(),QueuePriority.High,null,delegate(DeviceOperation ignored,AdapterResult owner){if(!owner.Success){if(item.Callback!=null)item.Callback(item.Operation,owner);return;}if(_state.FourKOutputId==target){if(item.Callback!=null)item.Callback(item.Operation,owner);return;}PrepareFourKOutputs(item,target);});}
    /// <summary>
    /// The other physical output must already be within 1920x1080 at 60 fps or below. If it is not,
    /// it is first reset to "auto". If the outputs read, that output's state entry or the reset
    /// fails, the change is cancelled with VerificationFailed.
    /// </summary>
    void PrepareFourKOutputs(QueuedOperation item,string target){string other=target=="HDMI"?"DP":"HDMI";Execute(DeviceOperation.GetOutputs,JsonValue.Object(),QueuePriority.High,null,delegate(DeviceOperation ignored,AdapterResult read){var output=FindOutput(other);if(!read.Success||output==null){if(item.Callback!=null)item.Callback(item.Operation,Failure(CanonicalError.VerificationFailed,"Other physical output could not be read; 4K change cancelled."));return;}if(WithinNonFourK(output.ConfiguredResolution)){item.Prepared=true;_queue.Insert(0,item);return;}JsonValue reset=JsonValue.Object().Set("id",JsonValue.From(other)).Set("output_id",JsonValue.From("1")).Set("resolution",JsonValue.From("auto"));Execute(DeviceOperation.SetOutput,reset,QueuePriority.High,null,delegate(DeviceOperation resetOp,AdapterResult updated){if(!updated.Success){if(item.Callback!=null)item.Callback(item.Operation,Failure(CanonicalError.VerificationFailed,"Other output Auto readback failed; 4K change cancelled."));return;}item.Prepared=true;_queue.Insert(0,item);});});}
    OutputInfo FindOutput(string id){for(int i=0;i<_state.Outputs.Count;i++)if(string.Equals(_state.Outputs[i].Id,id,StringComparison.OrdinalIgnoreCase))return _state.Outputs[i];return null;}
    /// <summary>
    /// After the change, the other output's configured resolution must be "auto" or within limits,
    /// and its actual resolution must be empty or within limits. A missing output entry fails.
    /// </summary>
    bool FourKPhysicalSafe(JsonValue arguments){string target=arguments.Get("interface").AsString(string.Empty).ToUpperInvariant();OutputInfo other=FindOutput(target=="HDMI"?"DP":"HDMI");if(other==null)return false;return (string.Equals(other.ConfiguredResolution,"auto",StringComparison.OrdinalIgnoreCase)||WithinNonFourK(other.ConfiguredResolution))&&(string.IsNullOrEmpty(other.ActualResolution)||WithinNonFourK(other.ActualResolution));}
    static bool WithinNonFourK(string value){if(string.Equals(value,"auto",StringComparison.OrdinalIgnoreCase))return true;System.Text.RegularExpressions.Match match=System.Text.RegularExpressions.Regex.Match(value??string.Empty,@"^(\d+)x(\d+)[pi@](\d+(?:\.\d+)?)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);if(!match.Success)return false;double width,height,fps;return double.TryParse(match.Groups[1].Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out width)&&double.TryParse(match.Groups[2].Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out height)&&double.TryParse(match.Groups[3].Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out fps)&&width>0&&height>0&&fps>0&&width<=1920&&height<=1080&&fps<=60;}

    /// <summary>
    /// Fresh requires a live realtime session, the Online phase, at least one received payload, and
    /// a payload age from zero up to FreshnessSeconds; a clock that reads earlier than the receipt
    /// time counts as not fresh.
    /// </summary>
    public bool RealtimeFresh{get{lock(_sync)return _realtimeStarted&&_state.Connection==ConnectionPhase.Online&&_realtimeReceivedAt>=0&&_clock.UnixSeconds>=_realtimeReceivedAt&&_clock.UnixSeconds-_realtimeReceivedAt<=RealtimeCodecProjection.FreshnessSeconds;}}
    public string RealtimeStatus{get{lock(_sync)return _realtimeStatus;}}
    /// <summary>
    /// Any nonzero value enables realtime. Disabling stops it at once, and enabling starts it only
    /// while online; otherwise EnterOnline starts it later.
    /// </summary>
    public void SetRealtimeEnabled(ushort enabled){lock(_sync){_realtimeEnabled=enabled!=0;if(!_realtimeEnabled)StopRealtime();else if(_state.Connection==ConnectionPhase.Online)StartRealtime();Publish();}}
    /// <summary>
    /// Runs only for the N50N60 family, on a transport that implements IRealtimeTransport, and only
    /// when authenticated. Payloads are ignored until the status callback reports connected. If
    /// starting throws, the session falls back to polling and tries again after 10 s, provided the
    /// same realtime generation is still current.
    /// </summary>
    void StartRealtime(){ var realtime=_transport as IRealtimeTransport; if(!_realtimeEnabled||_realtimeStarted||realtime==null||_adapter==null||_adapter.Family!=AdapterFamily.N50N60||!_auth.IsAuthenticated)return; _realtimeStarted=true;_realtimeConnected=false;int generation=++_realtimeGeneration;_realtimeStatus="Connecting codec WebSocket"; try{ realtime.StartRealtime(delegate(string payload){lock(_sync){if(_disposed||!_realtimeStarted||!_realtimeConnected||generation!=_realtimeGeneration||!_state.Authenticated||_state.Connection!=ConnectionPhase.Online)return;JsonValue normalized;if(!RealtimeCodecProjection.TryNormalize(payload,_clock.UnixSeconds,out normalized))return;_state.Qsys.Set("codecRuntime",normalized);_realtimeReceivedAt=_clock.UnixSeconds;_realtimeStatus="Live codec WebSocket";_state.Revision++;Publish();}},delegate(bool connected,string status){lock(_sync){if(_disposed||!_realtimeStarted||generation!=_realtimeGeneration)return;_realtimeConnected=connected;_realtimeStatus=connected?"Codec WebSocket connected; waiting for telemetry":"HTTP polling (codec WebSocket unavailable)";if(!connected)ClearRealtime();Publish();}});ScheduleRealtimeExpiry(generation);}catch{_realtimeStarted=false;_realtimeConnected=false;ClearRealtime();_realtimeStatus="HTTP polling (codec WebSocket unavailable)";try{realtime.StopRealtime();}catch{}_clock.Schedule(10000,delegate{lock(_sync){if(!_disposed&&_realtimeEnabled&&generation==_realtimeGeneration&&_state.Connection==ConnectionPhase.Online)StartRealtime();}});} }
    /// <summary>
    /// Bumping the generation makes payload, status, expiry and retry callbacks from the stopped
    /// session return without effect. Exceptions from the transport's stop are swallowed.
    /// </summary>
    void StopRealtime(){_realtimeStarted=false;_realtimeConnected=false;_realtimeGeneration++;var realtime=_transport as IRealtimeTransport;if(realtime!=null){try{realtime.StopRealtime();}catch{}}ClearRealtime();_realtimeStatus=_realtimeEnabled?"HTTP polling":"HTTP polling (codec WebSocket disabled)";}
    /// <summary>
    /// Clearing the receipt time and the codecRuntime entry keeps stale telemetry from being shown
    /// after a stop or disconnect.
    /// </summary>
    void ClearRealtime(){ _realtimeReceivedAt=-1;if(_state.Qsys!=null)_state.Qsys.Set("codecRuntime",JsonValue.Null()); }
    /// <summary>
    /// Checks every 15 s while the session lasts. Data that has gone stale is cleared once, and the
    /// timer keeps running until the generation changes.
    /// </summary>
    void ScheduleRealtimeExpiry(int generation){ _clock.Schedule(15000,delegate{lock(_sync){ if(_disposed||!_realtimeStarted||generation!=_realtimeGeneration)return; if(_realtimeReceivedAt>=0&&!RealtimeFresh){ClearRealtime();_realtimeStatus="HTTP polling (codec telemetry stale)";Publish();} ScheduleRealtimeExpiry(generation);}}); }
    /// <summary>
    /// The record state, channel and storage reads run on every call; the extended set of device
    /// and recorder configuration reads runs only when requested.
    /// </summary>
    void RefreshRecorder(QueuePriority priority,bool extended){ foreach(var op in new[]{DeviceOperation.GetRecordState,DeviceOperation.GetRecordChannels,DeviceOperation.GetRecordStorage})Execute(op,JsonValue.Object(),priority,"recorder:"+op,null); if(extended)foreach(var op in new[]{DeviceOperation.GetDeviceInfo,DeviceOperation.GetHostname,DeviceOperation.GetSources,DeviceOperation.GetSystemState,DeviceOperation.GetRecordMode,DeviceOperation.GetRecordSettings})Execute(op,JsonValue.Object(),priority,"recorder:"+op,null); }
    /// <summary>
    /// Recorder commands that have a readback are exactly the ones that PrepareRecorder checks.
    /// </summary>
    static DeviceOperation? RecorderVerification(DeviceOperation op){ if(op==DeviceOperation.StartRecord||op==DeviceOperation.StopRecord)return DeviceOperation.GetRecordState; if(op==DeviceOperation.StartChannelRecord||op==DeviceOperation.StopChannelRecord||op==DeviceOperation.SelectSource||op==DeviceOperation.SelectLayout||op==DeviceOperation.ClearWindow||op==DeviceOperation.RenameRecordChannel)return DeviceOperation.GetRecordChannels; return null; }
    /// <summary>
    /// StopRecord skips the checks and goes straight back to the head. The other recorder commands
    /// read the record state, then the channels, and return to the queue only if every check
    /// passes.
    /// </summary>
    bool PrepareRecorder(QueuedOperation item){ if(RecorderVerification(item.Operation)==null)return false; item.Prepared=true;if(item.Operation==DeviceOperation.StopRecord){_queue.Insert(0,item);ProcessNext();return true;}
      // A saving device is rejected with DeviceBusy, and configuration changes are rejected while
      // recording or while any channel records. Per-channel commands need the "position" channel
      // to exist, and starting a channel needs a source on it. StartRecord needs at least one
      // channel with a source; missing channels and sources are rejected with InvalidParameter.
      QueueRecorderRead(item,DeviceOperation.GetRecordState,delegate{if(_state.Recorder.Saving){RejectRecorder(item,"Device is saving; wait until saving completes.");return;}bool config=item.Operation==DeviceOperation.SelectLayout||item.Operation==DeviceOperation.SelectSource||item.Operation==DeviceOperation.ClearWindow||item.Operation==DeviceOperation.RenameRecordChannel;if(config&&_state.Record.Recording){RejectRecorder(item,"Stop recording before changing channel configuration.");return;}QueueRecorderRead(item,DeviceOperation.GetRecordChannels,delegate{bool anyRecording=false;foreach(JsonValue channel in _state.Recorder.Channels.ArrayValue)if(CubeR1Adapter.Bit(channel.Get("isRecording")))anyRecording=true;if(config&&anyRecording){RejectRecorder(item,"A channel is recording; stop it before changing configuration.");return;}if(item.Operation!=DeviceOperation.SelectLayout&&item.Operation!=DeviceOperation.StartRecord){int position=item.Arguments.Get("position").AsInt(-1);JsonValue channel=CubeR1Adapter.Channel(_state.Recorder.Channels,position);if(channel.Kind==JsonKind.Null){RejectRecorder(item,"Channel does not exist in the current layout.",CanonicalError.InvalidParameter);return;}if(item.Operation==DeviceOperation.StartChannelRecord&&string.IsNullOrEmpty(channel.Get("stream_id").AsString(""))){RejectRecorder(item,"Assign a source before starting this channel.",CanonicalError.InvalidParameter);return;}}if(item.Operation==DeviceOperation.StartRecord){bool any=false;foreach(JsonValue channel in _state.Recorder.Channels.ArrayValue)if(!string.IsNullOrEmpty(channel.Get("stream_id").AsString("")))any=true;if(!any){RejectRecorder(item,"Assign at least one source before starting recording.",CanonicalError.InvalidParameter);return;}}_queue.Insert(0,item);});});return true; }
    /// <summary>
    /// Inserts a High read at the head and dispatches it. The continuation runs only on success; a
    /// failed read hands its result to the owning command's callback.
    /// </summary>
    void QueueRecorderRead(QueuedOperation owner,DeviceOperation read,System.Action next){_queue.Insert(0,new QueuedOperation{Operation=read,Arguments=JsonValue.Object(),Priority=QueuePriority.High,Sequence=++_sequence,Callback=delegate(DeviceOperation ignored,AdapterResult r){if(r.Success)next();else if(owner.Callback!=null)owner.Callback(owner.Operation,r);}});ProcessNext();}
    /// <summary>
    /// Recorder checks that fail for a busy state default to DeviceBusy.
    /// </summary>
    void RejectRecorder(QueuedOperation item,string message){RejectRecorder(item,message,CanonicalError.DeviceBusy);}
    void RejectRecorder(QueuedOperation item,string message,CanonicalError error){if(item.Callback!=null)item.Callback(item.Operation,Failure(error,message));}
    /// <summary>
    /// Keeps _requestActive set during the 500 ms wait so no other item is sent in between, and
    /// marks the original command as in flight so FailPending reports it if the session is torn
    /// down. The readback then goes to the head.
    /// </summary>
    void RetryVerification(QueuedOperation original,DeviceOperation read,OperationCompletedHandler callback){int generation=_connectionGeneration;_requestActive=true;_inFlight=original;_clock.Schedule(500,delegate{ lock(_sync){ if(_disposed||!_connectRequested||generation!=_connectionGeneration)return;_requestActive=false;_inFlight=null;_queue.Insert(0,new QueuedOperation{Operation=read,Arguments=original.Arguments,Priority=QueuePriority.High,Sequence=++_sequence,Callback=callback});ProcessNext(); }}); }
  }
}

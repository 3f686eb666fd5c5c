// Replacement for the Integrator's UC.Common library: the line's calls, kept under the driver's handle for each (MyTapiId).
// The pipe's thread and TAPI's threads use it at once, so every access takes the lock.
using System.Collections.Generic;
using System.Linq;
using UC.Common.Extensibility.Pipes.DTO;

namespace UC.Common.Extensibility.Pipes {
    public class SimpleTapiCalls {
        [System.Flags]
        public enum CallChange { None = 0, LINECALLINFO = 1, LINECALLSTATUS = 2, State = 4 }

        public class Call {
            public int MyTapiId { get; set; }
            public int SystemTapiId { get; set; }
            public CallDto Dto { get; set; }
            public CallState LastCallState { get; set; }
            public CallChange Changes { get; set; }
        }

        public class UpdateResult {
            public List<Call> Added { get; } = new List<Call>();
            public List<Call> Updated { get; } = new List<Call>();
            public List<Call> Removed { get; } = new List<Call>();
        }

        private readonly Dictionary<int, Call> _calls = new Dictionary<int, Call>();
        private readonly object _lock = new object();
        private int _lastId;

        public int PendingCallId { get; set; } = int.MinValue;
        public int PendingSystemId { get; set; } = int.MinValue;

        public Call this[int id] {
            get {
                lock (_lock) {
                    return _calls.TryGetValue(id, out var call) ? call : null;
                }
            }
        }

        // Takes the Integrator's whole list of calls and tells which are new, changed or gone.
        public UpdateResult Update(List<CallDto> calls) {
            lock (_lock) {
                var result = new UpdateResult();
                var gone = _calls.Values.ToDictionary(call => call.Dto.Id);
                foreach (var dto in calls) {
                    if (gone.TryGetValue(dto.Id, out var call)) {
                        gone.Remove(dto.Id);
                        call.Changes = Compare(call.Dto, dto);
                        call.LastCallState = call.Dto.CallState;
                        call.Dto = dto;
                        if (call.Changes != CallChange.None) {
                            result.Updated.Add(call);
                        }
                    } else if (PendingSystemId != int.MinValue && dto.Direction == CallDirection.OUTBOUND) {
                        call = new Call {
                            MyTapiId = PendingCallId, SystemTapiId = PendingSystemId, Dto = dto, LastCallState = CallState.NONE,
                            Changes = CallChange.LINECALLINFO | CallChange.LINECALLSTATUS | CallChange.State
                        };
                        PendingCallId = int.MinValue;
                        PendingSystemId = int.MinValue;
                        _calls[call.MyTapiId] = call;
                        result.Updated.Add(call);
                    } else {
                        result.Added.Add(new Call { MyTapiId = ++_lastId, Dto = dto, LastCallState = CallState.NONE });
                    }
                }
                foreach (var call in gone.Values) {
                    _calls.Remove(call.MyTapiId);
                    result.Removed.Add(call);
                }
                return result;
            }
        }

        private static CallChange Compare(CallDto old, CallDto now) {
            var changes = CallChange.None;
            if (old.CallerTel != now.CallerTel || old.CallerName != now.CallerName || old.CalledTel != now.CalledTel || old.CalledName != now.CalledName) {
                changes |= CallChange.LINECALLINFO;
            }
            if (old.CallActions != now.CallActions) {
                changes |= CallChange.LINECALLSTATUS;
            }
            if (old.CallState != now.CallState) {
                changes |= CallChange.State;
            }
            return changes;
        }

        // Stores a call under its MyTapiId, once TAPI has given it its own handle.
        public void Update(Call call) {
            lock (_lock) {
                _calls[call.MyTapiId] = call;
            }
        }

        public void Remove(int id) {
            lock (_lock) {
                _calls.Remove(id);
            }
        }

        // The driver's handle for a call that TAPI is placing, kept until the Integrator reports that call.
        public int GetPendingId() {
            lock (_lock) {
                PendingCallId = ++_lastId;
                return PendingCallId;
            }
        }

        // The call that TAPI is placing, before the Integrator reports it.
        public Call GetPendingCall(int pendingCallId, int pendingSystemId) {
            return new Call {
                MyTapiId = pendingCallId, SystemTapiId = pendingSystemId, LastCallState = CallState.NONE,
                Dto = new CallDto { Direction = CallDirection.OUTBOUND }
            };
        }
    }
}

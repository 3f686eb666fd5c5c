// Replacement for the Integrator's UC.Common library: the messages of the Integrator's pipe.
// Each message is one JSON object a line: {"Command": NAME, "Payload": {...}}.
using System;
using System.Collections.Generic;

namespace UC.Common.Extensibility.Pipes.DTO {
    public enum CallState {
        NONE, RINGING, RINGING_ACK, DIALING_INITIATED, DIALING, ALERTING_INITIATED, CONNECT_PENDING, CONNECTED,
        HOLD, HOLD_PENDING_TRANSFER, CONFERENCED, BUSY, DISCONNECTED
    }

    public enum CallDirection { UNKNOWN, INBOUND, OUTBOUND }

    [Flags]
    public enum CallAction {
        NONE = 0, ANSWER = 1, ACCEPT = 2, HANGUP = 4, HOLD = 8, UNHOLD = 16, DEFLECT = 32, DTMF = 64,
        TRANSFER_BLIND = 128, TRANSFER_CONSULT = 256, TRANSFER_COMPLETE = 512
    }

    public class CallDto {
        public string Id { get; set; }
        public string CallerTel { get; set; }
        public string CallerName { get; set; }
        public string CalledTel { get; set; }
        public string CalledName { get; set; }
        public CallDirection Direction { get; set; }
        public CallState CallState { get; set; }
        public CallAction CallActions { get; set; }
    }

    // The Integrator's every call, sent after each change.
    public class CallsResponseDto {
        public const string Name = "Calls";
        public string Command { get; set; } = Name;
        public CallsPayload Payload { get; set; } = new CallsPayload();

        public class CallsPayload {
            public List<CallDto> Calls { get; set; } = new List<CallDto>();
        }
    }

    // The Integrator's answer to MakeCall when it places calls through its own UI.
    public class MakeCallThroughUiDto {
        public const string Name = "MakeCallThroughUi";
        public string Command { get; set; } = Name;
        public UrlPayload Payload { get; set; } = new UrlPayload();

        public class UrlPayload {
            public string Url { get; set; }
        }
    }

    // What the driver asks of the Integrator: Answer, Hangup, Hold, Unhold, Deflect, TransferBlind, TransferComplete, MakeCall.
    public class RequestDto {
        public string Command { get; set; }
        public RequestPayload Payload { get; set; } = new RequestPayload();

        public class RequestPayload {
            public string CallId { get; set; }
            public string Number { get; set; }
        }
    }
}

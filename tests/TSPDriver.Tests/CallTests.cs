using UcFullDriver;
using Xunit;
using static UcFullDriver.Tapi.CallState;
using static UcFullDriver.Tapi.LineCallbackMessage;

namespace TSPDriver.Tests {
    public unsafe class CallTests : TapiHost {
        private const int PlacedCall = 200; // TAPI's handle for a call it places

        public CallTests() {
            Init();
            Open();
        }

        private int CallState(Tapi.CallState state, int htCall, int after = -1) => Event(LINE_CALLSTATE, htCall, state, after);

        // Rings a call in from number, which the driver then holds as hdCall, and answers it.
        private void Answered(string number, int hdCall) {
            FarEnd($"ring {number}");
            CallState(LINECALLSTATE_OFFERING, TapiHandleBase + hdCall);
            Assert.Equal(0, TspDriver.TSPI_lineAnswer(1, (uint*)hdCall, null, 0));
            CallState(LINECALLSTATE_CONNECTED, TapiHandleBase + hdCall);
        }

        [Fact]
        public void CallRingingAtTheIntegratorIsOfferedWithItsCallerId() {
            FarEnd("ring 5551234 Alice Smith");
            var newCall = Event(LINE_NEWCALL, TapiHandleBase + 1, 1);
            Assert.True(newCall < CallState(LINECALLSTATE_OFFERING, TapiHandleBase + 1));
            Event(LINE_CALLINFO, TapiHandleBase + 1, Tapi.CallInfoState.LINECALLINFOSTATE_CALLERID
                                                     | Tapi.CallInfoState.LINECALLINFOSTATE_CALLEDID | Tapi.CallInfoState.LINECALLINFOSTATE_ORIGIN);
            Assert.Equal(0, Fill<Tapi.LINECALLINFO>(p => TspDriver.TSPI_lineGetCallInfo((uint*)1, (void*)p), out var info, out var bytes));
            Assert.Equal(("5551234", "Alice Smith", "201"), (Text(bytes, info.dwCallerIDOffset, info.dwCallerIDSize),
                Text(bytes, info.dwCallerIDNameOffset, info.dwCallerIDNameSize), Text(bytes, info.dwCalledIDOffset, info.dwCalledIDSize)));
            Assert.Equal(0, Fill<Tapi.LINECALLSTATUS>(p => TspDriver.TSPI_lineGetCallStatus((uint*)1, (void*)p), out var status, out _));
            Assert.Equal((LINECALLSTATE_OFFERING, Tapi.CallFeature.LINECALLFEATURE_ANSWER | Tapi.CallFeature.LINECALLFEATURE_DROP | Tapi.CallFeature.LINECALLFEATURE_REDIRECT),
                ((Tapi.CallState)status.dwCallState, (Tapi.CallFeature)status.dwCallFeatures));
        }

        [Fact]
        public void AnsweredCallDropsToIdleAndIsForgotten() {
            Answered("5551234", 1);
            Assert.Contains((1u, 0), Completions);
            Assert.Equal(0, TspDriver.TSPI_lineDrop(2, (uint*)1, null, 0));
            CallState(LINECALLSTATE_IDLE, TapiHandleBase + 1, CallState(LINECALLSTATE_DISCONNECTED, TapiHandleBase + 1));
            Assert.Equal(0, TspDriver.TSPI_lineCloseCall((uint*)1));
            Assert.Equal((int)Tapi.TapiError.LINEERR_INVALCALLHANDLE, TspDriver.TSPI_lineDrop(3, (uint*)1, null, 0));
        }

        [Fact]
        public void CallIsHeldAndTakenBack() {
            Answered("5551234", 1);
            Assert.Equal(0, TspDriver.TSPI_lineHold(2, (uint*)1));
            var held = CallState(LINECALLSTATE_ONHOLD, TapiHandleBase + 1);
            Assert.Equal(0, TspDriver.TSPI_lineUnhold(3, (uint*)1));
            CallState(LINECALLSTATE_CONNECTED, TapiHandleBase + 1, held);
        }

        [Fact]
        public void CallsAreRedirectedAndTransferredAway() {
            FarEnd("ring 5550001");
            CallState(LINECALLSTATE_OFFERING, TapiHandleBase + 1);
            Assert.Equal(0, TspDriver.TSPI_lineRedirect(1, (uint*)1, "300", 0));
            CallState(LINECALLSTATE_IDLE, TapiHandleBase + 1);
            Answered("5550002", 2);
            Assert.Equal(0, TspDriver.TSPI_lineBlindTransfer(2, (uint*)2, "300", 0));
            CallState(LINECALLSTATE_IDLE, TapiHandleBase + 2);
            Answered("5550003", 3);
            Assert.Equal(0, TspDriver.TSPI_lineSetupTransfer(3, (uint*)3, null, null, null));
            TspDriver.TSPI_lineHold(4, (uint*)3);
            CallState(LINECALLSTATE_ONHOLD, TapiHandleBase + 3);
            Assert.Equal((0, 4), MakeCall("300", PlacedCall));
            FarEnd("answer 300");
            CallState(LINECALLSTATE_CONNECTED, PlacedCall);
            Assert.Equal(0, TspDriver.TSPI_lineCompleteTransfer(5, (uint*)3, (uint*)4, null, 0));
            CallState(LINECALLSTATE_IDLE, TapiHandleBase + 3);
            CallState(LINECALLSTATE_IDLE, PlacedCall);
        }

        [Fact]
        public void PlacedCallBecomesTheCallTapiHoldsAndConnectsWhenAnswered() {
            Assert.Equal((0, 1), MakeCall("T5550001", PlacedCall));
            var dialing = CallState(LINECALLSTATE_DIALING, PlacedCall, CallState(LINECALLSTATE_DIALTONE, PlacedCall));
            Assert.Equal(0, Fill<Tapi.LINECALLINFO>(p => TspDriver.TSPI_lineGetCallInfo((uint*)1, (void*)p), out var info, out var bytes));
            Assert.Equal("5550001", Text(bytes, info.dwCalledIDOffset, info.dwCalledIDSize));
            FarEnd("answer 5550001");
            CallState(LINECALLSTATE_CONNECTED, PlacedCall, CallState(LINECALLSTATE_RINGBACK, PlacedCall, dialing));
            Assert.False(AnyEvent(LINE_NEWCALL));
            Assert.Equal((0, 2), MakeCall(null, PlacedCall + 1)); // no address: TAPI asks for dial tone
            CallState(LINECALLSTATE_DIALTONE, PlacedCall + 1);
        }
    }

    public unsafe class CallThroughUiTests : TapiHost {
        public CallThroughUiTests() {
            Configure("{\"MakeCallUrl\": \"https://crm.example/dial?number={0}\"}");
            Init();
            Open();
        }

        [Fact]
        public void IntegratorThatPlacesCallsItselfGetsItsUrlOpenedByTheDriversUiDll() {
            Assert.Equal(0, MakeCall("5550001", 200).Result);
            Assert.Equal($"{typeof(TspDriver).Assembly.Location} https://crm.example/dial?number=5550001", DialogParams);
        }

        [Fact]
        public void CallBeingPlacedBlocksAnotherAndGoesIdleWhenItNeverAppears() {
            Assert.Equal(0, MakeCall("5550001", 200).Result);
            Assert.Equal((int)Tapi.TapiError.LINEERR_INUSE, MakeCall("5550002", 201).Result);
            Event(LINE_CALLSTATE, 200, LINECALLSTATE_IDLE);
            Assert.Equal(0, MakeCall("5550002", 201).Result);
        }
    }
}
